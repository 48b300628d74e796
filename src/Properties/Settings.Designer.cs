using System.Configuration;

// The user-scoped settings, in the form the settings designer writes.
namespace CryptNSendAddin.Properties {

    public sealed partial class Settings : ApplicationSettingsBase {

        private static Settings defaultInstance = ((Settings)(ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string UserName {
            get { return ((string)(this["UserName"])); }
            set { this["UserName"] = value; }
        }

        // Helper.ProtectString's output, never the plain password.
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Password {
            get { return ((string)(this["Password"])); }
            set { this["Password"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool SkipEncryptedConfirmation {
            get { return ((bool)(this["SkipEncryptedConfirmation"])); }
            set { this["SkipEncryptedConfirmation"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool SkipPlainConfirmation {
            get { return ((bool)(this["SkipPlainConfirmation"])); }
            set { this["SkipPlainConfirmation"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SmtpServer {
            get { return ((string)(this["SmtpServer"])); }
            set { this["SmtpServer"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("587")]
        public int SmtpPort {
            get { return ((int)(this["SmtpPort"])); }
            set { this["SmtpPort"] = value; }
        }
    }
}
