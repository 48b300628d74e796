/*
 * An Outlook COM add-in that puts send, configure and about buttons on the mail compose ribbon and
 * sends the open message through a configured SMTP account instead of Outlook's own send. A ribbon
 * click asks for confirmation unless the settings skip it, then starts a 100 ms timer whose tick
 * stops the timer and runs the send on a later pass of the message loop. The send first makes sure
 * a user name and password are stored and shows a modal progress dialog. On success it removes the
 * draft and files a local copy of the message in Sent Items. Outlook's ordinary sends pass through
 * ItemSend, which may ask the user to cancel or to switch to the add-in's send. Helper shows error
 * boxes and protects strings per user with DPAPI, ImageHelper turns images into ribbon pictures,
 * and CryptNSend builds both the SMTP message and the local copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Windows.Forms;
using Extensibility;
using System.Runtime.InteropServices;
using stdole;
using Office = Microsoft.Office.Core;
using System.IO;
using System.Net.Mail;
using CryptNSendAddin.Properties;
using System.Reflection;
using System.Security.Cryptography;

namespace CryptNSendAddin
{
    [ComVisible(true)]
    [GuidAttribute("D53E1640-813D-4DAD-B4E9-92B92A0038F6"),
    ProgId("CryptNSendAddin.Connect")]
    public partial class Connect : IDTExtensibility2, Office.IRibbonExtensibility
    {
        #region Constructor
        /// <summary>
        /// Read by Helper and ImageHelper as the caption of the message boxes they show.
        /// </summary>
        public static string AddinName { get { return _strAddinName; } }
        #endregion

        #region IDTExtensibility2 Members

        /// <summary>
        /// Called by Outlook when the add-in loads: it stores the Application and the add-in
        /// instance, subscribes to ItemSend and prepares the send timer without starting it. Any
        /// failure is reported in a message box.
        /// </summary>
        public void OnConnection(object application, Extensibility.ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            try
            {
                _objOutlook = (Outlook.Application)application;
                _objAddIn = addInInst;
                _objOutlook.ItemSend += new Outlook.ApplicationEvents_11_ItemSendEventHandler(objOutlook_ItemSend);

                // A Windows Forms timer raises Tick on the thread that runs the message loop, the
                // same thread as the ribbon callbacks, so the send runs there one interval after
                // Start.
                _timerSendEncrypted = new System.Windows.Forms.Timer();
                _timerSendEncrypted.Interval = 100;
                _timerSendEncrypted.Tick += new EventHandler(timerSendEncrypted_Tick);
            }
            catch (Exception ex)
            {
                Helper.ShowExceptionMessage(ex);
            }
        }

        public void OnAddInsUpdate(ref Array custom) {}
        public void OnStartupComplete(ref Array custom) {}
        public void OnBeginShutdown(ref Array custom) {}

        public void OnDisconnection(Extensibility.ext_DisconnectMode disconnectMode, ref Array custom)
        {
            try
            {
                // Releases every runtime reference this process holds to the Application object.
                Marshal.FinalReleaseComObject(_objOutlook);
            }
            catch (Exception ex)
            {
                Helper.ShowExceptionMessage(ex);
            }
        }

        #endregion

        #region Custom UI handling 

        /// <summary>
        /// Outlook asks once for each ribbon type. Only the mail compose window gets the XML stored
        /// in resources, and any other ID returns an empty string, which adds no custom UI.
        /// </summary>
        public string GetCustomUI(string strRibbonID)
        {
            string strRibbonXml = "";
            try
            {
                switch (strRibbonID)
                {
                    case "Microsoft.Outlook.Mail.Compose":
                        strRibbonXml = Resources.Outlook_Compose;
                        break;
                }
            }
            catch (Exception ex)
            {
                Helper.ShowExceptionMessage(ex);
            }
            return strRibbonXml;
        }

        public void Ribbon_OnLoad(Office.IRibbonUI piRibbonUI)
        {
            _objRibbonUI = piRibbonUI;
        }

        public void On_Outlook_Ribbon_Button_CryptNSend_Clicked(object objCtrl)
        {
            try
            {
                bool bStartTimer;
                // When the confirmation is skipped, the timer starts at once. ConfirmSendEncrypted
                // returns false both on cancel and on the Yes result, and in the Yes case
                // ShowConfirmationForm has already started the timer itself.
                if (!Settings.Default.SkipEncryptedConfirmation)
                    bStartTimer = ConfirmSendEncrypted();
                else
                    bStartTimer = true;

                if (bStartTimer)
                    _timerSendEncrypted.Start();
            }
            catch (Exception ex)
            {
                Helper.ShowExceptionMessage(ex);
            }
        }

        public void On_Outlook_Ribbon_Button_Configure_Clicked(object objCtrl)
        {
            try { ShowConfigForm(); }
            catch (Exception ex) { Helper.ShowExceptionMessage(ex); }
        }

        public void On_Outlook_Ribbon_Button_About_Clicked(object objCtrl)
        {
            try { ShowAboutForm(); }
            catch (Exception ex) { Helper.ShowExceptionMessage(ex); }
        }

        /// <summary>
        /// Only the send and configure buttons get an image. Any other control ID, or a failed
        /// conversion inside ImageHelper, returns null.
        /// </summary>
        public IPictureDisp On_Ribbon_Button_GetImage(Office.IRibbonControl objRibbonControl)
        {
            IPictureDisp objPicture = null;
            try
            {
                switch (objRibbonControl.Id)
                {
                    case "Outlook_Ribbon_Button_CryptNSend":
                        objPicture = ImageHelper.GetIPicture(Resources.CryptNSend);
                        break;

                    case "Outlook_Ribbon_Button_Configure":
                        objPicture = ImageHelper.GetIPicture(Resources.Configure);
                        break;
                }
            }
            catch (Exception ex)
            {
                Helper.ShowExceptionMessage(ex);
            }
            return objPicture;
        }
        #endregion

        #region Outlook event handling

        /// <summary>
        /// Runs when Outlook sends an item through its own send. Non-mail items pass untouched, and
        /// so does every item once SkipPlainConfirmation is set. A prompt appears when the sending
        /// account is missing or its SMTP address differs from the configured user name. Setting
        /// bCancel stops Outlook's send; this also happens when the user picks the add-in's send in
        /// the dialog, because that path returns false.
        /// </summary>
        private void objOutlook_ItemSend(object objItem, ref bool bCancel)
        {
            try
            {
                if (objItem is Outlook.MailItem && !Settings.Default.SkipPlainConfirmation)
                {
                    Outlook.MailItem objMailItem = (Outlook.MailItem)objItem;
                    Outlook.Account objSendUsingAccount = objMailItem.SendUsingAccount;

                    if (objSendUsingAccount == null || objSendUsingAccount.SmtpAddress != Settings.Default.UserName)
                    {
                        if (!ConfirmSendPlain())
                            bCancel = true;
                    }

                    // The account reference is released only when one was returned.
                    if (objSendUsingAccount != null)
                        Marshal.ReleaseComObject(objSendUsingAccount);
                    Marshal.ReleaseComObject(objMailItem);
                }
            }
            catch (Exception ex)
            {
                Helper.ShowExceptionMessage(ex);
            }
        }

        /// <summary>
        /// Stopping first makes each Start produce one send, even though the modal progress dialog
        /// keeps the message loop running past the next interval.
        /// </summary>
        private void timerSendEncrypted_Tick(object sender, EventArgs e)
        {
            try
            {
                _timerSendEncrypted.Stop();
                SendEncryptedMessage();
            }
            catch (Exception ex)
            {
                Helper.ShowExceptionMessage(ex);
            }
        }

        #endregion

        #region Actions

        protected void SendEncryptedMessage()
        {
            // Works on the item in the active inspector window; anything other than a mail item is
            // ignored.
            Outlook.Inspector objInspector = _objOutlook.ActiveInspector();
            object objItem = objInspector.CurrentItem;

            if (objItem is Outlook.MailItem)
            {
                bool bConfigured = false;

                // Repeats until both a user name and a password are stored. Each pass with a blank
                // value opens the configuration form. Cancelling it leaves bConfigured false,
                // while OK rechecks the settings, so saving with a field still blank shows the
                // form again.
                while (!bConfigured)
                {
                    string strUserName = Settings.Default.UserName;
                    string strPassword = Settings.Default.Password;

                    //check if store is configure, show config form if not
                    if (string.IsNullOrEmpty(strUserName) || string.IsNullOrEmpty(strPassword))
                    {
                        if (!ShowConfigForm())
                            break;
                    }
                    else
                        bConfigured = true;

                }
                
                // bConfigured is false here only when the configuration form was cancelled.
                if (bConfigured)
                {
                    Outlook.MailItem objMailItem = (Outlook.MailItem)objItem;
                    
                    //open progress form and start sending process
                    FormProgress formProgress = new FormProgress(objMailItem);
                    // Modal; the dialog receives the mail item, and its Succeeded and SentMailItem
                    // properties are read once it closes.
                    formProgress.ShowDialog();

                    //if succeeded, close the current item and delete outbox and sent message items
                    if (formProgress.Succeeded)
                    {
                        // Saves and closes the compose window before the draft is removed.
                        objMailItem.Close(Outlook.OlInspectorClose.olSave);

                        try
                        {
                            // The EntryID is read before the first Delete; the item is then
                            // fetched again by that ID and deleted a second time. Any exception in
                            // these steps is swallowed, so the copy below is still filed.
                            string strEntryID = objMailItem.EntryID;
                            objMailItem.Delete();
                            objMailItem = (Outlook.MailItem)_objOutlook.Session.GetItemFromID(strEntryID);
                            objMailItem.Delete();
                        }
                        catch { }
                        
                        // Releases this wrapper, then forces a collection and waits for
                        // finalizers, so that other runtime wrappers still holding the deleted
                        // item are released as well.
                        Marshal.FinalReleaseComObject(objMailItem);
                        GC.Collect();
                        GC.WaitForPendingFinalizers();

                        //save the new encrypted mail as sent item
                        Outlook.MAPIFolder objSentItemsFolder = _objOutlook.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderSentMail);
                        // The copy returned through the progress dialog is saved, moved to the
                        // default Sent Items folder, and its reference released.
                        formProgress.SentMailItem.Save();
                        formProgress.SentMailItem.Move(objSentItemsFolder);
                        Marshal.FinalReleaseComObject(formProgress.SentMailItem);
                    }
                    formProgress.Dispose();
                }
            }
        }

        /// <summary>
        /// Collects the SMTP address of each account in the profile for the form to offer. Returns
        /// true only when the form closes with OK.
        /// </summary>
        protected bool ShowConfigForm()
        {
            List<string> lstAccounts = new List<string>();
            foreach (Outlook.Account account in _objOutlook.Session.Accounts)
            {
                lstAccounts.Add(account.SmtpAddress);
            }

            using (FormConfiguration formConfig = new FormConfiguration(lstAccounts))
                if (formConfig.ShowDialog() == DialogResult.OK)
                    return true;
            return false;
        }

        protected void ShowAboutForm()
        {
            using (FormAbout formAbout = new FormAbout())
                formAbout.ShowDialog();
        }  

        /// <summary>
        /// The skip choice is saved only on OK; a cancel or the Yes result leaves the setting
        /// unchanged.
        /// </summary>
        protected bool ConfirmSendEncrypted()
        {
            bool bSkipSendingConfirmation;
            if (ShowConfirmationForm(ConfirmationMode.SendEncrypted, out bSkipSendingConfirmation))
            {
                Settings.Default.SkipEncryptedConfirmation = bSkipSendingConfirmation;
                Settings.Default.Save();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same rule as ConfirmSendEncrypted, for the plain-send prompt raised from ItemSend.
        /// </summary>
        protected bool ConfirmSendPlain()
        {
            bool bSkipSendingConfirmation;
            if (ShowConfirmationForm(ConfirmationMode.SendPlain, out bSkipSendingConfirmation))
            {
                Settings.Default.SkipPlainConfirmation = bSkipSendingConfirmation;
                Settings.Default.Save();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps the dialog result. OK means go ahead with the action the caller asked about, and
        /// returns true with the checkbox value. Yes asks for the add-in's send instead, so it
        /// starts the timer and returns false. Any other result returns false with bSkipMessage
        /// left false. Called from ItemSend, the Yes result cancels Outlook's send and replaces it
        /// with the timed one.
        /// </summary>
        protected bool ShowConfirmationForm(ConfirmationMode mode, out bool bSkipMessage)
        {
            bSkipMessage = false;

            using (FormConfirmation formConfirmation = new FormConfirmation(mode))
            {
                DialogResult result = formConfirmation.ShowDialog();

                if (result == DialogResult.OK)
                {
                    bSkipMessage = formConfirmation.SkipConfirmation; 
                    return true;
                }
                else if (result == DialogResult.Yes)//encrypt message
                {
                    bSkipMessage = formConfirmation.SkipConfirmation;
                    _timerSendEncrypted.Start();
                }
            }
            return false;
        }

        #endregion

        #region Local variables

        protected object _objAddIn;
        protected Office.IRibbonUI _objRibbonUI;
        protected Outlook.Application _objOutlook;

        /// <summary>
        /// Started by the ribbon click or by the Yes result, and stopped by its own tick.
        /// </summary>
        protected System.Windows.Forms.Timer _timerSendEncrypted;

        protected static string _strAddinName = "Crypt n Send Add-in";

        #endregion
    }

    public static class Helper
    {
        public static void ShowExceptionMessage(Exception ex)
        {
            // Shows only the exception's message text, not its type or stack.
            MessageBox.Show(ex.Message, Connect.AddinName, System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Encodes the text as UTF-16, protects it with DPAPI under the current Windows user with
        /// no extra entropy, and returns Base64, so only that same user account can read it back.
        /// Null or empty input gives an empty string instead of protected bytes.
        /// </summary>
        public static string ProtectString(string strPlainData)
        {
            if (!string.IsNullOrEmpty(strPlainData))
            {
                byte[] bEncryptedData = ProtectedData.Protect(Encoding.Unicode.GetBytes(strPlainData), null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(bEncryptedData);
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// Reverses ProtectString, and null or empty input returns an empty string. Text that is
        /// not Base64 throws FormatException, and data protected under another user throws
        /// CryptographicException; both reach the caller.
        /// </summary>
        public static string UnprotectString(string strEncryptedData)
        {
            if (!string.IsNullOrEmpty(strEncryptedData))
            {
                byte[] bDecryptedData = Convert.FromBase64String(strEncryptedData);
                bDecryptedData = ProtectedData.Unprotect(bDecryptedData, null, DataProtectionScope.CurrentUser);

                return Encoding.Unicode.GetString(bDecryptedData);
            }
            else
                return string.Empty;
        }
    }

    /// <summary>
    /// This helper class is used to access/(convert to IPicture) .NET Image from ribbon
    /// AxHost is actually used as an Image to IPicture converion helper
    /// You would need to add reference to System.Windows.Forms
    /// </summary>
    public class ImageHelper : AxHost
    {
        #region Constructor

        /// <summary>
        /// Private, so the class is only used through its static method; the null argument is the
        /// class ID passed to AxHost.
        /// </summary>
        private ImageHelper()
            : base(null)
        { }

        #endregion

        #region Static methods

        /// <summary>
        /// Static method used to get IPicture
        /// </summary>
        /// <param name="img">Image</param>
        public static stdole.IPictureDisp GetIPicture(System.Drawing.Image img)
        {
            stdole.IPictureDisp objPicture = null;
            try
            {
                // On failure a message box is shown and null is returned, which the ribbon
                // receives as no image.
                objPicture = (IPictureDisp)GetIPictureDispFromPicture(img);
            }
            catch (Exception e)
            {
                MessageBox.Show("Failed to load picture. Details:" + Environment.NewLine + Environment.NewLine + e.Message, Connect.AddinName);
            }
            return objPicture;
        }

        #endregion
    }

    public static class CryptNSend
    {
        /// <summary>
        /// Builds two things from the open mail item: an SMTP message sent over SSL with the given
        /// credentials, and a local Outlook item that mirrors it for Sent Items. The original is
        /// saved first so that its current content is stored. On success the local copy is
        /// returned. On failure the copy is deleted if it has already been fetched as a mail item,
        /// and the exception is rethrown.
        /// </summary>
        public static Outlook.MailItem SendEncryptedMessage(string strSmtpServer, int nPort, string strUserName, string strPassword, string strFrom, Outlook.MailItem mailitemOriginal)
        {
            Outlook.MailItem mailitemSent = null;
            try
            {
                mailitemOriginal.Save();

                OpaqueMail.Net.SmtpClient smtpClient = new OpaqueMail.Net.SmtpClient(strSmtpServer, nPort);
                smtpClient.Credentials = new System.Net.NetworkCredential(strUserName, strPassword);
                smtpClient.EnableSsl = true;
                
                // The copy starts as a post item, marked read, and becomes a mail note only after
                // its fields and attachments are filled in.
                Outlook.PostItem postitemEnc = (Outlook.PostItem)mailitemOriginal.Application.CreateItem(Outlook.OlItemType.olPostItem);
                postitemEnc.Subject = mailitemOriginal.Subject;
                postitemEnc.BodyFormat = mailitemOriginal.BodyFormat;
                postitemEnc.Importance = mailitemOriginal.Importance;
                postitemEnc.Categories = mailitemOriginal.Categories;
                postitemEnc.UnRead = false;

                Microsoft.Office.Interop.Outlook.OlBodyFormat mailitemBodyFormat = mailitemOriginal.BodyFormat;
                postitemEnc.BodyFormat = mailitemBodyFormat;
              
                if (mailitemBodyFormat == Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatHTML)
                {
                    postitemEnc.HTMLBody = mailitemOriginal.HTMLBody;
                }
                else
                {
                    postitemEnc.Body = mailitemOriginal.Body;
                }

                OpaqueMail.Net.MailMessage mailmsgEnc = new OpaqueMail.Net.MailMessage();
        
                mailmsgEnc.From = new OpaqueMail.MailAddress(strFrom);
                mailmsgEnc.Subject = mailitemOriginal.Subject;

                // Only To, CC and BCC recipients are carried over. Any other recipient type is
                // skipped. An Exchange user's Address is a directory name: its SMTP address is used.
                foreach (Outlook.Recipient recipient in mailitemOriginal.Recipients)
                {
                    Outlook.ExchangeUser exchangeUser = recipient.AddressEntry.GetExchangeUser();
                    OpaqueMail.MailAddress mailaddrRecipient = new OpaqueMail.MailAddress(exchangeUser != null ? exchangeUser.PrimarySmtpAddress : recipient.Address);
                    switch (recipient.Type)
                    {
                        case (int)Outlook.OlMailRecipientType.olTo:
                            mailmsgEnc.To.Add(mailaddrRecipient);
                            break;

                        case (int)Outlook.OlMailRecipientType.olCC:
                            mailmsgEnc.CC.Add(mailaddrRecipient);
                            break;

                        case (int)Outlook.OlMailRecipientType.olBCC:
                            mailmsgEnc.Bcc.Add(mailaddrRecipient);
                            break;
                    }  
                }

                //save the attachments client side and create the attachment list for the SMTP client
                string strTempDir = Path.GetTempPath();

                foreach (Outlook.Attachment attachmentOriginal in mailitemOriginal.Attachments)
                {
                    // Each attachment goes into the temp folder under its display name, with any
                    // character a file name can't hold replaced by "_", is added to both the
                    // outgoing message and the copy, and is deleted in the finally block. If one
                    // attachment fails, a message box is shown and the loop continues without it.
                    string strAttachmentPath = Path.Combine(strTempDir, string.Join("_", attachmentOriginal.DisplayName.Split(Path.GetInvalidFileNameChars())));

                    try
                    {
                        //save attachment localy and drop it in the mail
                        attachmentOriginal.SaveAsFile(strAttachmentPath);
                        OpaqueMail.Attachment maAttachment = new OpaqueMail.Attachment(strAttachmentPath);
                        mailmsgEnc.Attachments.Add(maAttachment);
                        postitemEnc.Attachments.Add(strAttachmentPath, attachmentOriginal.Type, Missing.Value, attachmentOriginal.DisplayName);
                        
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    finally
                    {
                        try
                        {   //lets clean up after ourselves, not to leave trash lingering in the temp folder
                            if (System.IO.File.Exists(strAttachmentPath))
                            {
                                System.IO.File.Delete(strAttachmentPath);
                            }
                        }
                        catch { }
                    }
                    }   

                // Setting MessageClass to IPM.Note and saving makes the store hand the item back
                // as a MailItem, which the cast after GetItemFromID relies on. The post item is
                // released before it is fetched again by its EntryID.
                postitemEnc.MessageClass = "IPM.Note";
                postitemEnc.Save();
                string strEntryID = postitemEnc.EntryID;
                System.Runtime.InteropServices.Marshal.ReleaseComObject(postitemEnc);
                
                mailitemSent = (Outlook.MailItem)mailitemOriginal.Session.GetItemFromID(strEntryID);

                //Do this in order to make sent item look just like it was sent with Outlook (the user sees this in his Sent folder)
                foreach (Outlook.Recipient recipient in mailitemOriginal.Recipients)
                {
                    mailitemSent.Recipients.Add(recipient.Name);
                }
                
                // Each property goes through SetItemProperty, which ignores failures, so a
                // property the store rejects is simply left unset. All five string properties
                // receive strFrom, so the sender name and the sender address both show that value.
                Outlook.PropertyAccessor pa = mailitemSent.PropertyAccessor;
                if (pa != null)
                {
                    SetItemProperty(pa, "http://schemas.microsoft.com/mapi/proptag/0x10800003", -1);

                    SetItemProperty(pa, "http://schemas.microsoft.com/mapi/proptag/0x0C1A001E", strFrom); //PR_SENDER_NAME 
                    SetItemProperty(pa, "http://schemas.microsoft.com/mapi/proptag/0x0042001E", strFrom); //PR_SENT_REPRESENTING_NAME 
                    SetItemProperty(pa, "http://schemas.microsoft.com/mapi/proptag/0x005A001E", strFrom); //PR_ORIGINAL_SENDER_NAME 
                    SetItemProperty(pa, "http://schemas.microsoft.com/mapi/proptag/0x0C1F001E", strFrom); //PR_SENDER_EMAIL_ADDRESS
                    SetItemProperty(pa, "http://schemas.microsoft.com/mapi/proptag/0x0065001E", strFrom); //PR_SENT_REPRESENTING_EMAIL_ADDRESS 

                    Marshal.ReleaseComObject(pa);
                }
                // Saved before the SMTP send, so a failed send still leaves a stored copy for the
                // catch block to delete.
                mailitemSent.Save();

                // The SMTP body comes from the original, not from the copy, and uses the same
                // format choice made for the copy.
                if (mailitemBodyFormat == Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatHTML)
                {
                    mailmsgEnc.IsBodyHtml = true;
                    mailmsgEnc.Body = mailitemOriginal.HTMLBody;
                }
                else
                {
                    mailmsgEnc.IsBodyHtml = false;
                    mailmsgEnc.Body = mailitemOriginal.Body;
                }

                // The copy is returned only if this send completes without throwing.
                smtpClient.Send(mailmsgEnc);
            }
            catch (Exception ex)
            {
                try
                {
                    if (mailitemSent != null)
                        mailitemSent.Delete();
                }
                catch { }
                // Rethrown to the caller once the copy has been removed.
                throw ex;
            }
        
            return mailitemSent;
        }

        /// <summary>
        /// This helps adding properties that are not private MAPI properties
        /// </summary>
        public static void SetItemProperty(Microsoft.Office.Interop.Outlook.PropertyAccessor pa, string strProperty, object objValue)
        {
            try
            {
                // Any error from the property accessor is discarded.
                pa.SetProperty(strProperty, objValue);
            }
            catch { }
        }
    }
}
