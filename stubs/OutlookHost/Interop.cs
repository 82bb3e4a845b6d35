// Stand-in for Outlook's interop assembly (Microsoft.Office.Interop.Outlook), which cannot be had
// here: only the interfaces, enums and members that the add-in calls. The in-memory Outlook in
// Model.cs implements them.
using System.Collections;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// Only the mail kind is defined here. Outlook's OlItemType also has kinds for contacts,
    /// appointments and others, with olMailItem likewise 0.
    /// </summary>
    public enum OlItemType { olMailItem = 0 }
    public enum OlDefaultFolders { olFolderDeletedItems = 3, olFolderOutbox = 4, olFolderSentMail = 5, olFolderInbox = 6, olFolderDrafts = 16 }
    public enum OlBodyFormat { olFormatUnspecified = 0, olFormatPlain = 1, olFormatHTML = 2 }
    public enum OlAttachmentType { olByValue = 1, olByReference = 4, olEmbeddeditem = 5, olOLE = 6 }
    public enum OlUserPropertyType { olText = 1, olYesNo = 6 }
    public enum OlMailRecipientType { olOriginator = 0, olTo = 1, olCC = 2, olBCC = 3 }

    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);

    public interface _Application
    {
        object CreateItem(OlItemType ItemType);
        Explorer ActiveExplorer();
        Inspector ActiveInspector();
        NameSpace GetNamespace(string Type);
    }

    public interface Application : _Application
    {
        event ApplicationEvents_11_ItemSendEventHandler ItemSend;
    }

    public interface NameSpace
    {
        MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType);
        object GetItemFromID(string EntryIDItem, object EntryIDStore = null);
    }

    public interface MAPIFolder
    {
        string Name { get; }
        object Parent { get; }
        string StoreID { get; }
        Items Items { get; }
        Folders Folders { get; }
    }

    public interface Items : IEnumerable
    {
        int Count { get; }
        object this[object Index] { get; }
        object Add(object Type = null);
    }

    public interface Folders : IEnumerable
    {
        int Count { get; }
        MAPIFolder this[object Index] { get; }
        MAPIFolder Add(string Name, object Type = null);
    }

    public interface MailItem
    {
        Application Application { get; }
        object Parent { get; }
        string EntryID { get; }
        string Subject { get; set; }
        string To { get; set; }
        string Body { get; set; }
        string HTMLBody { get; set; }
        OlBodyFormat BodyFormat { get; set; }
        Attachments Attachments { get; }
        Recipients Recipients { get; }
        UserProperties UserProperties { get; }
        Inspector GetInspector { get; }
        void Display(object Modal = null);
        void Save();
        void Send();
        void Delete();
        object Copy();
    }

    public interface Attachments : IEnumerable
    {
        int Count { get; }
        Attachment this[object Index] { get; }
        Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null);
        void Remove(int Index);
    }

    /// <summary>
    /// Outlook's Attachment also has Size and Index. Here only the in-memory AttachmentItem in
    /// Model.cs has a Size.
    /// </summary>
    public interface Attachment
    {
        string FileName { get; }
        string DisplayName { get; }
        OlAttachmentType Type { get; }
        void SaveAsFile(string Path);
    }

    public interface Recipients : IEnumerable
    {
        int Count { get; }
        Recipient this[object Index] { get; }
        Recipient Add(string Name);
        void Remove(int Index);
    }

    public interface Recipient
    {
        string Name { get; }
        string Address { get; }
        int Type { get; set; }
        AddressEntry AddressEntry { get; }
    }

    public interface AddressEntry
    {
        string Type { get; }
        string Address { get; }
    }

    public interface UserProperties : IEnumerable
    {
        int Count { get; }
        UserProperty this[object Index] { get; }
        UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null);
        UserProperty Find(string Name, object Custom = null);
    }

    public interface UserProperty
    {
        string Name { get; }
        object Value { get; set; }
    }

    public interface Inspector
    {
        object CurrentItem { get; }
        int Top { get; }
        int Left { get; }
        int Width { get; }
        int Height { get; }
    }

    /// <summary>
    /// This Explorer has no ActiveInlineResponse, which Outlook's Explorer has from Outlook 2013.
    /// The in-memory explorer adds it on its own class.
    /// </summary>
    public interface Explorer
    {
        MAPIFolder CurrentFolder { get; }
    }
}
