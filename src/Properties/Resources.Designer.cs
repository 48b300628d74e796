using System.Resources;

// The resources of Resources.resx, in the form the resource designer writes.
namespace CryptNSendAddin.Properties {

    internal class Resources {

        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new ResourceManager("CryptNSendAddin.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static string Outlook_Compose {
            get { return ResourceManager.GetString("Outlook_Compose"); }
        }

        internal static System.Drawing.Bitmap CryptNSend {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("CryptNSend"))); }
        }

        internal static System.Drawing.Bitmap Configure {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Configure"))); }
        }
    }
}
