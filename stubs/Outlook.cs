// Stand-in for Outlook, the add-in's host (Microsoft.Office.Interop.Outlook): a plain in-memory Outlook
// with the members that the add-in, the example host and the tests call, under the interop's names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using static Microsoft.Office.Interop.Outlook.OlDefaultFolders;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olMailItem = 0, olPostItem = 6 }
    public enum OlDefaultFolders { olFolderDeletedItems = 3, olFolderSentMail = 5, olFolderDrafts = 16 }
    public enum OlInspectorClose { olSave = 0, olDiscard = 1 }
    public enum OlBodyFormat { olFormatPlain = 1, olFormatHTML = 2 }
    public enum OlImportance { olImportanceNormal = 1 }
    public enum OlMailRecipientType { olTo = 1, olCC = 2, olBCC = 3 }
    public enum OlAttachmentType { olByValue = 1 }

    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);

    public class Application
    {
        // Mono has no COM: Marshal's releases answer 0 for this stand-in's objects, as before for others.
        static Application()
        {
            Harmony harmony = new Harmony("Microsoft.Office.Interop.Outlook");
            HarmonyMethod prefix = new HarmonyMethod(typeof(Application).GetMethod("ReleasePrefix", BindingFlags.NonPublic | BindingFlags.Static));
            harmony.Patch(typeof(Marshal).GetMethod("ReleaseComObject"), prefix);
            harmony.Patch(typeof(Marshal).GetMethod("FinalReleaseComObject"), prefix);
        }

        /// <summary>
        /// Marshal.ReleaseComObject and FinalReleaseComObject throw ArgumentException for an object
        /// that is not a COM object. For this assembly's objects the prefix returns false, which
        /// skips Marshal's method and leaves 0 as the answer. Any other argument, null included,
        /// goes on to Marshal.
        /// </summary>
        static bool ReleasePrefix(object[] __args, ref int __result)
        {
            __result = 0;
            return __args[0]?.GetType().Assembly != typeof(Application).Assembly;
        }

        public readonly NameSpace Session;
        public event ApplicationEvents_11_ItemSendEventHandler ItemSend;
        internal Inspector Inspector;

        public Application(params string[] accounts) { Session = new NameSpace(accounts); }

        public Inspector ActiveInspector() { return Inspector; }

        public object CreateItem(OlItemType ItemType)
        {
            ItemBase item = ItemType == OlItemType.olPostItem ? (ItemBase)new PostItem() : new MailItem();
            item.Application = this;
            return item;
        }

        internal bool ItemSendCancelled(MailItem item)
        {
            bool bCancel = false;
            ItemSend?.Invoke(item, ref bCancel);
            return bCancel;
        }
    }

    public class NameSpace
    {
        readonly Dictionary<OlDefaultFolders, MAPIFolder> _folders = new Dictionary<OlDefaultFolders, MAPIFolder>();

        public readonly Accounts Accounts = new Accounts();

        internal NameSpace(string[] accounts) { Accounts.AddRange(accounts.Select(a => new Account { SmtpAddress = a })); }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            return _folders.ContainsKey(FolderType) ? _folders[FolderType] : _folders[FolderType] = new MAPIFolder();
        }

        public object GetItemFromID(string EntryIDItem)
        {
            // An unknown ID makes First throw InvalidOperationException here, where Outlook raises
            // a COM error.
            ItemBase item = _folders.Values.SelectMany(f => f.Items).Cast<ItemBase>().First(i => i.EntryID == EntryIDItem);
            // A saved post item whose message class is IPM.Note comes back as a mail item.
            if (item is PostItem && item.MessageClass == "IPM.Note")
            {
                MailItem mail = new MailItem();
                foreach (FieldInfo field in typeof(ItemBase).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    field.SetValue(mail, field.GetValue(item));
                item.Folder.Items[item.Folder.Items.IndexOf(item)] = mail;
                item = mail;
            }
            return item;
        }
    }

    public class Accounts : List<Account> { }
    public class Account { public string SmtpAddress; }
    public class MAPIFolder { public readonly Items Items = new Items(); }
    public class Items : List<object> { }
    public class Inspector { public object CurrentItem; }

    // What mail and post items share. Save files an item that has no folder in Drafts; Delete moves it to
    // Deleted Items, and removes it for good when it is already there.
    public abstract class ItemBase
    {
        public Application Application;
        public string EntryID, Subject, Body, HTMLBody, Categories, MessageClass;
        public OlBodyFormat BodyFormat = OlBodyFormat.olFormatPlain;
        public OlImportance Importance = OlImportance.olImportanceNormal;
        public bool UnRead;
        public Attachments Attachments = new Attachments();
        internal MAPIFolder Folder;

        public NameSpace Session { get { return Application.Session; } }

        public void Save()
        {
            if (Folder == null)
                Move(Session.GetDefaultFolder(olFolderDrafts));
        }

        /// <summary>
        /// Move hands back this same object and keeps its EntryID, where Outlook returns the moved
        /// item, whose EntryID can differ.
        /// </summary>
        public object Move(MAPIFolder DestFldr)
        {
            EntryID = EntryID ?? Guid.NewGuid().ToString("N");
            Folder?.Items.Remove(this);
            Folder = DestFldr;
            Folder.Items.Add(this);
            return this;
        }

        public void Delete()
        {
            MAPIFolder deletedItems = Session.GetDefaultFolder(olFolderDeletedItems);
            if (Folder == deletedItems)
                Folder.Items.Remove(this);
            else
                Move(deletedItems);
        }
    }

    public class PostItem : ItemBase { }

    public class MailItem : ItemBase
    {
        public Account SendUsingAccount;
        public Recipients Recipients = new Recipients();
        public PropertyAccessor PropertyAccessor = new PropertyAccessor();

        public void Display() { Application.Inspector = new Inspector { CurrentItem = this }; }

        public void Close(OlInspectorClose SaveMode)
        {
            if (SaveMode == OlInspectorClose.olSave)
                Save();
            if (Application.Inspector?.CurrentItem == this)
                Application.Inspector = null;
        }

        // Outlook's own plain send: unless ItemSend cancels it, the mail is filed in Sent Items.
        public void Send()
        {
            if (Application.ItemSendCancelled(this))
                return;
            Move(Session.GetDefaultFolder(olFolderSentMail));
            Close(OlInspectorClose.olDiscard);
        }
    }

    public class Recipients : List<Recipient>
    {
        public Recipient Add(string Name)
        {
            Add(new Recipient { Name = Name, Address = Name, Type = (int)OlMailRecipientType.olTo });
            return this.Last();
        }
    }

    public class Recipient { public string Name, Address; public int Type; public AddressEntry AddressEntry = new AddressEntry(); }
    // An Exchange user's recipient has a directory name, not an SMTP address, as its Address.
    public class AddressEntry { public ExchangeUser GetExchangeUser() { return this as ExchangeUser; } }
    public class ExchangeUser : AddressEntry { public string PrimarySmtpAddress; }

    public class Attachments : List<Attachment>
    {
        /// <summary>
        /// Position is ignored here; Outlook uses it to place the attachment in a rich-text body.
        /// </summary>
        public void Add(object Source, object Type, object Position, object DisplayName)
        {
            Add(new Attachment { DisplayName = (string)DisplayName, Type = (OlAttachmentType)Type, Data = File.ReadAllBytes((string)Source) });
        }
    }

    public class Attachment
    {
        internal byte[] Data;
        public string DisplayName;
        public OlAttachmentType Type;

        public void SaveAsFile(string Path) { File.WriteAllBytes(Path, Data); }
    }

    public class PropertyAccessor : Dictionary<string, object>
    {
        /// <summary>
        /// Any schema name is stored as given, with no check, whereas Outlook rejects a name that
        /// does not identify a MAPI property.
        /// </summary>
        public void SetProperty(string SchemaName, object Value) { this[SchemaName] = Value; }
    }
}
