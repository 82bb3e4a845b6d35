// Stand-in for Outlook itself: a plain in-memory Outlook behind the interop interfaces. Folders
// (Inbox, Drafts, Outbox, Sent Items, Deleted Items), mail items with recipients, attachments kept
// as files, user properties, EntryID/StoreID, Copy, Save, Send (ItemSend raised first and honoured
// when cancelled), Delete and Display. The windows in Windows.cs show it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;

namespace OutlookHost
{
    public class OutlookApplication : Microsoft.Office.Interop.Outlook.Application, NameSpace
    {
        public const string StoreId = "OutlookHostStore";
        public readonly Folder Root;
        public readonly string DataFolder;
        public readonly List<InspectorItem> Inspectors = new List<InspectorItem>();
        public readonly ExplorerItem Explorer;
        public InspectorItem LastActiveInspector;

        public event ApplicationEvents_11_ItemSendEventHandler ItemSend;
        /// <summary>Raised when an inspector is to be shown (the windows show it) or closed.</summary>
        public event Action<InspectorItem> InspectorOpened, InspectorClosed;
        /// <summary>Raised when items move between folders, so the explorer refreshes.</summary>
        public event Action FoldersChanged;

        public OutlookApplication(string dataFolder = null)
        {
            // Attachments are kept as loose files in this folder, whereas Outlook keeps them
            // inside the mail store.
            DataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "OutlookHost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            Root = new Folder(this, "Mailbox", null);
            foreach (var name in new[] { "Inbox", "Drafts", "Outbox", "Sent Items", "Deleted Items" })
                Root.Children.Add(new Folder(this, name, Root));
            Explorer = new ExplorerItem(this);
        }

        public Folder Default(OlDefaultFolders f)
        {
            switch (f)
            {
                case OlDefaultFolders.olFolderDrafts: return Root.Child("Drafts");
                case OlDefaultFolders.olFolderOutbox: return Root.Child("Outbox");
                case OlDefaultFolders.olFolderSentMail: return Root.Child("Sent Items");
                case OlDefaultFolders.olFolderDeletedItems: return Root.Child("Deleted Items");
                default: return Root.Child("Inbox");
            }
        }

        /// <summary>
        /// ItemType is ignored, so every call gives a mail, unlike Outlook, which creates an item
        /// of the kind asked.
        /// </summary>
        public object CreateItem(OlItemType ItemType) => new Mail(this, Default(OlDefaultFolders.olFolderDrafts));
        public Explorer ActiveExplorer() => Explorer;
        public Inspector ActiveInspector() => LastActiveInspector != null && Inspectors.Contains(LastActiveInspector) ? LastActiveInspector : null;
        public NameSpace GetNamespace(string Type) => this;
        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) => Default(FolderType);

        public object GetItemFromID(string EntryIDItem, object EntryIDStore = null)
        {
            // A missing EntryID throws a plain System.Exception, where Outlook raises a
            // COMException. EntryIDStore is ignored.
            var found = AllFolders(Root).SelectMany(f => f.Mails).FirstOrDefault(m => m.EntryID == EntryIDItem);
            if (found == null) throw new System.Exception("The item could not be found: " + EntryIDItem);
            return found;
        }

        static IEnumerable<Folder> AllFolders(Folder f) => new[] { f }.Concat(f.Children.SelectMany(AllFolders));

        internal bool RaiseItemSend(Mail mail)
        {
            bool cancel = false;
            ItemSend?.Invoke(mail, ref cancel);
            return cancel;
        }

        internal void Opened(InspectorItem i) { Inspectors.Add(i); LastActiveInspector = i; InspectorOpened?.Invoke(i); }
        internal void Closed(InspectorItem i) { Inspectors.Remove(i); InspectorClosed?.Invoke(i); }
        internal void Changed() => FoldersChanged?.Invoke();

        /// <summary>Outlook's attachment limit: MaximumAttachmentSize (KB), 20 MB when missing, none when 0.</summary>
        public static long AttachmentLimitBytes()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\16.0\Outlook\Preferences"))
            {
                object v = key?.GetValue("MaximumAttachmentSize");
                long kb = v == null ? 20480 : Convert.ToInt64(v);
                return kb == 0 ? long.MaxValue : kb * 1024;
            }
        }
    }

    public class Folder : MAPIFolder, Items, Folders
    {
        readonly OutlookApplication app;
        public readonly List<Mail> Mails = new List<Mail>();
        public readonly List<Folder> Children = new List<Folder>();
        public string Name { get; }
        public object Parent { get; }
        public string StoreID => OutlookApplication.StoreId;
        public Items Items => this;
        public Folders Folders => this;

        public Folder(OutlookApplication app, string name, Folder parent) { this.app = app; Name = name; Parent = parent; }

        public Folder Child(string name) => Children.First(c => c.Name == name);
        int Items.Count => Mails.Count;
        object Items.this[object Index] => Mails[Convert.ToInt32(Index) - 1];
        object Items.Add(object Type) => new Mail(app, this);
        int Folders.Count => Children.Count;
        MAPIFolder Folders.this[object Index] => Index is string s ? Child(s) : Children[Convert.ToInt32(Index) - 1];
        MAPIFolder Folders.Add(string Name, object Type)
        {
            if (Children.Any(c => c.Name == Name)) throw new System.Exception("A folder named " + Name + " already exists.");
            var f = new Folder(app, Name, this);
            Children.Add(f);
            app.Changed();
            return f;
        }
        /// <summary>
        /// Enumeration runs over a copy of the list. Moving or deleting mails inside a foreach
        /// therefore skips none, unlike enumerating Outlook's live collection.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() => Mails.ToList().GetEnumerator();
        public override string ToString() => Name;
    }

    public class Mail : MailItem
    {
        readonly OutlookApplication app;
        internal Folder folder;
        string body = "", htmlBody = "<html><head></head><body></body></html>";
        InspectorItem inspector;
        public readonly RecipientList RecipientList = new RecipientList();
        public readonly AttachmentList AttachmentList;
        public readonly PropertyList PropertyList = new PropertyList();
        public bool Sent { get; private set; }

        public Mail(OutlookApplication app, Folder folder) { this.app = app; this.folder = folder; AttachmentList = new AttachmentList(app); }

        public Microsoft.Office.Interop.Outlook.Application Application => app;
        public object Parent => folder;
        public Folder Folder => folder;
        public string EntryID { get; private set; }
        public string Subject { get; set; } = "";
        public OlBodyFormat BodyFormat { get; set; } = OlBodyFormat.olFormatHTML;
        public Attachments Attachments => AttachmentList;
        public Recipients Recipients => RecipientList;
        public UserProperties UserProperties => PropertyList;
        public Inspector GetInspector => inspector ?? (inspector = new InspectorItem(app, this));
        public InspectorItem OpenInspector => inspector != null && app.Inspectors.Contains(inspector) ? inspector : null;

        public string To { get => RecipientList.Line(OlMailRecipientType.olTo); set => RecipientList.SetLine(OlMailRecipientType.olTo, value); }
        public string CC { get => RecipientList.Line(OlMailRecipientType.olCC); set => RecipientList.SetLine(OlMailRecipientType.olCC, value); }
        public string BCC { get => RecipientList.Line(OlMailRecipientType.olBCC); set => RecipientList.SetLine(OlMailRecipientType.olBCC, value); }

        public string Body
        {
            get => body;
            set
            {
                body = value ?? "";
                if (BodyFormat == OlBodyFormat.olFormatHTML)
                    htmlBody = "<html><head></head><body>" + WebUtility.HtmlEncode(body).Replace("\r\n", "<br>") + "</body></html>";
            }
        }

        public string HTMLBody
        {
            get => htmlBody;
            set
            {
                htmlBody = value ?? "";
                BodyFormat = OlBodyFormat.olFormatHTML;
                // Body is rebuilt by regular expressions, not by Outlook's own conversion. For
                // example, "<p>A &amp; B</p><p>C</p>" loses its tags, turns each </p> into a line
                // break and is decoded and trimmed, giving "A & B", a line break, then "C".
                string text = Regex.Replace(htmlBody, "<(head|style|script)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                text = Regex.Replace(text, "<br\\s*/?>|</p>|</tr>|</div>", "\r\n", RegexOptions.IgnoreCase);
                body = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", "")).Trim();
            }
        }

        public void Display(object Modal = null)
        {
            var i = (InspectorItem)GetInspector;
            if (app.Inspectors.Contains(i)) { app.LastActiveInspector = i; i.RaiseActivate(); }
            else app.Opened(i);
        }

        public void Save()
        {
            if (EntryID == null) EntryID = Guid.NewGuid().ToString("N").ToUpperInvariant();
            if (!folder.Mails.Contains(this)) { folder.Mails.Add(this); app.Changed(); }
        }

        /// <summary>
        /// Send moves the mail straight to Sent Items, while Outlook holds it in the Outbox until
        /// the transport has sent it. When an ItemSend handler cancels, the mail stays where it
        /// was, unsaved and still open.
        /// </summary>
        public void Send()
        {
            if (app.RaiseItemSend(this)) return;
            Save();
            MoveTo(app.Default(OlDefaultFolders.olFolderSentMail));
            Sent = true;
            Close();
            if (app.Explorer.ActiveInlineResponse == this) app.Explorer.CloseInlineResponse();
        }

        public void Delete()
        {
            Close();
            var deleted = app.Default(OlDefaultFolders.olFolderDeletedItems);
            if (folder == deleted) { folder.Mails.Remove(this); app.Changed(); }
            else MoveTo(deleted);
        }

        public object Copy()
        {
            var copy = new Mail(app, folder) { Subject = Subject, BodyFormat = BodyFormat, body = body, htmlBody = htmlBody };
            foreach (var r in RecipientList.List) copy.RecipientList.List.Add(new RecipientItem(r.Name, r.Address, r.Type));
            foreach (var a in AttachmentList.List) copy.AttachmentList.Add(a.StoredPath, a.Type, null, a.DisplayName, a.FileName);
            foreach (var p in PropertyList.List) copy.PropertyList.Add(p.Name, OlUserPropertyType.olText).Value = p.Value;
            copy.Save();
            return copy;
        }

        public void Close()
        {
            if (OpenInspector != null) app.Closed(inspector);
        }

        void MoveTo(Folder target)
        {
            folder.Mails.Remove(this);
            folder = target;
            folder.Mails.Add(this);
            app.Changed();
        }

        public override string ToString() => Subject;
    }

    public class RecipientItem : Recipient, AddressEntry
    {
        public RecipientItem(string name, string address, int type) { Name = name; Address = address; Type = type; }
        public string Name { get; }
        public string Address { get; }
        public int Type { get; set; }
        public AddressEntry AddressEntry => this;
        /// <summary>
        /// Every address reads as SMTP here, whereas Outlook gives EX for Exchange users.
        /// </summary>
        string AddressEntry.Type => "SMTP";
        public override string ToString() => string.IsNullOrEmpty(Name) || Name == Address ? Address : $"{Name} <{Address}>";

        /// <summary>"Name &lt;address&gt;", "'Name'&lt;address&gt;" or a bare address.</summary>
        public static RecipientItem Parse(string text, int type)
        {
            var m = Regex.Match(text.Trim(), "^(.*?)<([^>]+)>$");
            // A bare name becomes its own address; nothing is resolved against an address book as
            // Outlook does.
            if (!m.Success) return new RecipientItem(text.Trim(), text.Trim(), type);
            return new RecipientItem(m.Groups[1].Value.Trim().Trim('\'', '"'), m.Groups[2].Value.Trim(), type);
        }
    }

    public class RecipientList : Recipients
    {
        public readonly List<RecipientItem> List = new List<RecipientItem>();
        public int Count => List.Count;
        public Recipient this[object Index] => List[Convert.ToInt32(Index) - 1];
        public Recipient Add(string Name) { var r = RecipientItem.Parse(Name, (int)OlMailRecipientType.olTo); List.Add(r); return r; }
        public void Remove(int Index) => List.RemoveAt(Index - 1);
        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();

        internal string Line(OlMailRecipientType type) => string.Join("; ", List.Where(r => r.Type == (int)type));
        internal void SetLine(OlMailRecipientType type, string line)
        {
            List.RemoveAll(r => r.Type == (int)type);
            foreach (var part in (line ?? "").Split(';', ',').Where(p => p.Trim().Length > 0))
                List.Add(RecipientItem.Parse(part, (int)type));
        }
    }

    public class AttachmentItem : Attachment
    {
        public string FileName { get; internal set; }
        public string DisplayName { get; internal set; }
        public OlAttachmentType Type { get; internal set; }
        public string StoredPath { get; internal set; }
        public long Size => new FileInfo(StoredPath).Length;
        public void SaveAsFile(string Path) => File.Copy(StoredPath, Path, true);
        public override string ToString() => DisplayName;
    }

    public class AttachmentList : Attachments
    {
        readonly OutlookApplication app;
        public readonly List<AttachmentItem> List = new List<AttachmentItem>();
        public event Action Changed;
        public AttachmentList(OutlookApplication app) { this.app = app; }
        public int Count => List.Count;
        public Attachment this[object Index] => List[Convert.ToInt32(Index) - 1];
        public void Remove(int Index) { List.RemoveAt(Index - 1); Changed?.Invoke(); }
        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();

        public Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null) =>
            Add(Source, Type, Position, DisplayName, null);

        internal Attachment Add(object Source, object Type, object Position, object DisplayName, string fileName)
        {
            var type = Type is OlAttachmentType t ? t : OlAttachmentType.olByValue;
            string stored = Path.Combine(app.DataFolder, Guid.NewGuid().ToString("N"));
            if (Source is Mail mail)
            {
                // An attached mail is stored as its subject and body in plain text, so saving it
                // out gives no real .msg file as Outlook would. Only file sources are checked
                // against the size limit.
                File.WriteAllText(stored, mail.Subject + "\r\n\r\n" + mail.Body);
                type = OlAttachmentType.olEmbeddeditem;
                fileName = fileName ?? mail.Subject + ".msg";
            }
            else
            {
                string path = (string)Source;
                if (new FileInfo(path).Length > OutlookApplication.AttachmentLimitBytes())
                    throw new System.Exception("The file you're attaching is bigger than the server allows.");
                File.Copy(path, stored);
                fileName = fileName ?? Path.GetFileName(path);
            }
            var a = new AttachmentItem { FileName = fileName, DisplayName = DisplayName as string ?? fileName, Type = type, StoredPath = stored };
            List.Add(a);
            Changed?.Invoke();
            return a;
        }
    }

    public class PropertyItem : UserProperty
    {
        public string Name { get; internal set; }
        public object Value { get; set; }
    }

    public class PropertyList : UserProperties
    {
        public readonly List<PropertyItem> List = new List<PropertyItem>();
        public int Count => List.Count;
        public UserProperty this[object Index] => Index is string s ? Find(s) : List[Convert.ToInt32(Index) - 1];
        public UserProperty Find(string Name, object Custom = null) => List.FirstOrDefault(p => p.Name == Name);
        /// <summary>
        /// Type is ignored, and a name already present returns that same property. Outlook keeps
        /// each user property's declared type.
        /// </summary>
        public UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null)
        {
            var p = (PropertyItem)Find(Name);
            if (p == null) List.Add(p = new PropertyItem { Name = Name });
            return p;
        }
        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }

    /// <summary>An inspector: the window of one item. The window (Windows.cs) keeps Bounds and Window up to date.</summary>
    public class InspectorItem : Inspector, IWin32Window
    {
        readonly OutlookApplication app;
        public InspectorItem(OutlookApplication app, Mail mail) { this.app = app; Mail = mail; }
        public Mail Mail { get; }
        public object CurrentItem => Mail;
        public Rectangle Bounds = new Rectangle(120, 80, 820, 600);
        public Form Window;
        public event Action Activate;
        public int Top => Bounds.Top;
        public int Left => Bounds.Left;
        public int Width => Bounds.Width;
        public int Height => Bounds.Height;
        public IntPtr Handle => Window != null && !Window.IsDisposed ? Window.Handle : IntPtr.Zero;
        internal void RaiseActivate() => Activate?.Invoke();
        public void Close() => Mail.Close();
    }

    /// <summary>The explorer: the main window's state, with an inline response while one is open.</summary>
    public class ExplorerItem : Explorer, IWin32Window
    {
        readonly OutlookApplication app;
        public ExplorerItem(OutlookApplication app) { this.app = app; CurrentFolder = app.Default(OlDefaultFolders.olFolderInbox); }
        public MAPIFolder CurrentFolder { get; set; }
        public Form Window;
        public IntPtr Handle => Window != null && !Window.IsDisposed ? Window.Handle : IntPtr.Zero;
        /// <summary>Read late-bound by the add-in, as on Outlook 2013 and later.</summary>
        public MailItem ActiveInlineResponse { get; private set; }
        public event Action InlineResponseChanged;

        /// <summary>Reply inline: a new mail to the item's sender line, shown in the explorer.</summary>
        public Mail ReplyInline(Mail original)
        {
            var reply = (Mail)app.CreateItem(OlItemType.olMailItem);
            reply.Subject = "RE: " + original.Subject;
            foreach (var r in original.RecipientList.List.Where(r => r.Type == (int)OlMailRecipientType.olOriginator))
                reply.RecipientList.List.Add(new RecipientItem(r.Name, r.Address, (int)OlMailRecipientType.olTo));
            reply.Body = "\r\n\r\n-----Original Message-----\r\n" + original.Body;
            ActiveInlineResponse = reply;
            InlineResponseChanged?.Invoke();
            return reply;
        }

        public void CloseInlineResponse() { ActiveInlineResponse = null; InlineResponseChanged?.Invoke(); }
    }
}
