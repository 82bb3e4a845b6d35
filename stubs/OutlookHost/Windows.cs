// Stand-in for Outlook's two windows, plain WinForms: the explorer (folders, items, a preview of
// the selected item, New Email, Reply inline) and the inspector (To, Cc, Bcc, Subject, body,
// attachments, Send). Both carry Outlook's own Attach File and the loaded add-ins' ribbon; the
// explorer also carries their command bars.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.MSO;
using Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    /// <summary>A plain ribbon: Outlook's own tabs with the add-ins' tabs, groups and buttons merged in.</summary>
    public class Ribbon : TabControl
    {
        readonly List<(TabPage page, string context)> pages = new List<(TabPage, string)>();
        /// <summary>Tells whether a contextual tab (by its context) shows now.</summary>
        public Func<string, bool> ContextShown = c => false;
        /// <summary>Runs before any click, as a click first activates its window.</summary>
        public Action Clicking = () => { };

        public Ribbon() { Dock = DockStyle.Top; Height = 126; }

        /// <summary>Outlook's own tab, named by its idMso; gives the panel its groups go into.</summary>
        public FlowLayoutPanel Tab(string idMso, string caption, string context = null)
        {
            var page = new TabPage(caption) { Name = idMso };
            page.Controls.Add(new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false });
            pages.Add((page, context));
            return (FlowLayoutPanel)page.Controls[0];
        }

        /// <summary>A group: its controls in a row, its caption below, in a frame.</summary>
        public static Control Group(string caption, params Control[] controls)
        {
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, MinimumSize = new Size(0, 72) };
            row.Controls.AddRange(controls.Where(c => c != null).ToArray());
            var group = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, BorderStyle = BorderStyle.FixedSingle };
            group.Controls.Add(row);
            group.Controls.Add(new Label { Text = caption, AutoSize = true, ForeColor = SystemColors.GrayText, Anchor = AnchorStyles.None });
            return group;
        }

        public static Button Button(string caption, Image picture, bool large, Action click)
        {
            var b = new Button { Text = caption, AutoSize = true, FlatStyle = FlatStyle.Flat, MinimumSize = large ? new Size(64, 66) : new Size(0, 24) };
            b.FlatAppearance.BorderSize = 0;
            if (picture != null)
            {
                int side = large ? 32 : 16;
                b.Image = new Bitmap(picture, side, side);
                b.TextImageRelation = large ? TextImageRelation.ImageAboveText : TextImageRelation.ImageBeforeText;
            }
            b.Click += (s, e) => click();
            return b;
        }

        /// <summary>Adds the modules' tabs shown in this kind of window; a tab with IdMso goes into Outlook's own tab.</summary>
        public void AddModules(IEnumerable<ADXAddinModule> modules, ADXRibbons kind, object context)
        {
            foreach (var tab in modules.SelectMany(m => m.Components<ADXRibbonTab>()).Where(t => (t.Ribbons & kind) != 0))
            {
                string id = tab.IdMso ?? tab.Id;
                var page = pages.Select(p => p.page).FirstOrDefault(p => p.Name == id);
                var flow = page != null ? (FlowLayoutPanel)page.Controls[0] : Tab(id, tab.Caption, tab.Context);
                flow.Controls.AddRange(tab.Controls.Where(c => Shows(c, kind)).Select(c => Build(c, kind, context)).Where(c => c != null).ToArray());
            }
            ShowTabs();
        }

        static bool Shows(ADXControl c, ADXRibbons kind) => !(c is ADXRibbonControl r) || r.Ribbons == 0 || (r.Ribbons & kind) != 0;

        Control Build(ADXControl c, ADXRibbons kind, object context)
        {
            var children = c.Controls.Where(x => Shows(x, kind)).Select(x => Build(x, kind, context)).Where(x => x != null).ToArray();
            Control made;
            switch (c)
            {
                case ADXRibbonGroup g: made = Group(g.Caption, children); break;
                case ADXRibbonBox b:
                    made = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new System.Windows.Forms.Padding(0), FlowDirection = b.BoxStyle == ADXRibbonXBoxStyle.Vertical ? FlowDirection.TopDown : FlowDirection.LeftToRight };
                    made.Controls.AddRange(children);
                    break;
                case ADXRibbonSeparator _: made = new Label { BorderStyle = BorderStyle.Fixed3D, Size = new Size(2, 66) }; break;
                case ADXRibbonButton rb: made = Button(rb.Caption, rb.Picture, rb.Size == ADXRibbonXControlSize.Large, () => { Clicking(); rb.RaiseClick(context); }); break;
                // Any other add-in control, such as a drop-down, check box, split button, menu,
                // gallery, edit box or label, gets no host control in this stub and never shows,
                // whereas the Office ribbon draws each of these kinds.
                default: return null;
            }
            // Only Visible is kept in step with the add-in control. Its enabled state, screen tip
            // and any later change to its caption or picture have no effect on the host control in
            // this stub, while the Office ribbon updates these when an add-in invalidates the
            // control.
            Follow(this, c, v => made.Visible = v);
            return made;
        }

        /// <summary>Keeps a host control's Visible on its add-in control's, from now on.</summary>
        public static void Follow(Control owner, ADXControl c, Action<bool> setVisible)
        {
            setVisible(c.Visible);
            Action<ADXControl> changed = x => setVisible(x.Visible);
            c.Changed += changed;
            owner.Disposed += (s, e) => c.Changed -= changed;
        }

        /// <summary>Shows Outlook's and the add-ins' tabs, contextual ones only while their context is on.</summary>
        public void ShowTabs(string select = null)
        {
            var selected = SelectedTab;
            var shown = pages.Where(p => p.context == null || ContextShown(p.context)).OrderBy(p => p.context != null).Select(p => p.page).ToArray();
            if (shown.SequenceEqual(TabPages.Cast<TabPage>())) return;
            TabPages.Clear();
            TabPages.AddRange(shown);
            var pick = shown.FirstOrDefault(p => p.Name == select) ?? (shown.Contains(selected) ? selected : null);
            if (pick != null) SelectedTab = pick;
        }

        /// <summary>The add-ins' command bars as tool strips: buttons, and popups as drop-downs.</summary>
        public static ToolStrip CommandBars(IEnumerable<ADXAddinModule> modules)
        {
            // In this stub the add-ins' command bars become a tool strip across the top of the
            // explorer. In Outlook 2010 and later, such command bars are not shown as toolbars but
            // as groups on the ribbon's Add-ins tab.
            var strip = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
            foreach (var bar in modules.SelectMany(m => m.Components<ADXCommandBar>()))
                foreach (var c in bar.Controls) strip.Items.Add(Item(strip, c, false));
            return strip;
        }

        static ToolStripItem Item(ToolStrip strip, ADXControl c, bool inMenu)
        {
            ToolStripItem item;
            if (c is ADXCommandBarPopup popup)
            {
                var drop = inMenu ? new ToolStripMenuItem(popup.Caption) : (ToolStripDropDownItem)new ToolStripDropDownButton(popup.Caption);
                foreach (var x in popup.Controls) drop.DropDownItems.Add(Item(strip, x, true));
                item = drop;
            }
            else
            {
                var b = (ADXCommandBarButton)c;
                item = inMenu ? new ToolStripMenuItem(b.Caption, b.Picture) : (ToolStripItem)new ToolStripButton(b.Caption, b.Picture);
                if (!inMenu && b.Style == ADXMsoButtonStyle.adxMsoButtonIcon) item.DisplayStyle = ToolStripItemDisplayStyle.Image;
                item.ImageTransparentColor = b.ImageTransparentColor;
                item.ToolTipText = b.Caption ?? "";
                item.Click += (s, e) => b.RaiseClick();
            }
            Follow(strip, c, v => item.Visible = v);
            return item;
        }
    }

    /// <summary>One mail's headers, body and attachments: editable in a compose window, read-only otherwise.</summary>
    public class MailPanel : Panel
    {
        public readonly Mail Mail;

        public MailPanel(Mail mail, bool compose, params Button[] buttons)
        {
            Mail = mail;
            Dock = DockStyle.Fill;
            var fields = new Panel { Dock = DockStyle.Fill, TabIndex = 0 };
            var rows = compose
                ? new[] { Field("To", mail.To, v => mail.To = v), Field("Cc", mail.CC, v => mail.CC = v), Field("Bcc", mail.BCC, v => mail.BCC = v), Field("Subject", mail.Subject, v => mail.Subject = v) }
                : new[] { Field("From", mail.RecipientList.Line(OlMailRecipientType.olOriginator), null), Field("To", mail.To, null), Field("Cc", mail.CC, null), Field("Subject", mail.Subject, null) };
            for (int i = 0; i < rows.Length; i++) rows[i].TabIndex = i;
            fields.Controls.AddRange(rows.Reverse().ToArray());
            var side = new FlowLayoutPanel { TabIndex = 1, Dock = DockStyle.Left, Width = buttons.Length > 0 ? 84 : 0, FlowDirection = FlowDirection.TopDown };
            foreach (var b in buttons) b.Size = new Size(74, b.Text == "Send" ? 56 : 26);
            side.Controls.AddRange(buttons);
            var head = new Panel { Dock = DockStyle.Top, Height = rows.Length * 26 + 6, TabIndex = 0 };
            head.Controls.Add(fields);
            head.Controls.Add(side);

            var body = new TextBox { Name = "Body", TabIndex = 1, Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, ReadOnly = !compose, Text = mail.Body };
            if (compose) body.TextChanged += (s, e) => mail.Body = body.Text;
            var attachments = new ListBox { Name = "Attachments", TabIndex = 2, Dock = DockStyle.Bottom, Height = 60 };
            Action fill = () =>
            {
                attachments.Items.Clear();
                attachments.Items.AddRange(mail.AttachmentList.List.ToArray());
            };
            fill();
            mail.AttachmentList.Changed += fill;
            Disposed += (s, e) => mail.AttachmentList.Changed -= fill;
            if (compose)
                attachments.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete && attachments.SelectedIndex >= 0) mail.Attachments.Remove(attachments.SelectedIndex + 1); };
            Controls.Add(body);
            Controls.Add(new Label { Text = "Attachments:", Dock = DockStyle.Bottom, Height = 18 });
            Controls.Add(attachments);
            Controls.Add(head);
        }

        static Control Field(string label, string value, Action<string> set)
        {
            var row = new Panel { Dock = DockStyle.Top, Height = 26, Padding = new Padding(2) };
            var box = new TextBox { Name = label, Dock = DockStyle.Fill, Text = value ?? "", ReadOnly = set == null };
            if (set != null) box.TextChanged += (s, e) => set(box.Text);
            row.Controls.Add(box);
            row.Controls.Add(new Label { Text = label, Dock = DockStyle.Left, Width = 60, TextAlign = ContentAlignment.MiddleLeft });
            return row;
        }
    }

    /// <summary>Outlook's main window.</summary>
    public class ExplorerWindow : Form
    {
        public readonly OutlookApplication App;
        public readonly List<ADXAddinModule> Addins = new List<ADXAddinModule>();
        public readonly Ribbon Ribbon = new Ribbon();
        readonly TreeView folders = new TreeView { Dock = DockStyle.Left, Width = 170, HideSelection = false };
        readonly ListView items = new ListView { Dock = DockStyle.Left, Width = 430, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        readonly Panel reading = new Panel { Dock = DockStyle.Fill };

        public ExplorerWindow(OutlookApplication app)
        {
            App = app;
            app.Explorer.Window = this;
            Text = "Outlook";
            Size = new Size(1200, 760);
            // The message list has only these four columns and no received date, which Outlook's
            // default list view shows. Rows keep the folder's own order rather than being sorted
            // newest first as Outlook's default view does.
            foreach (var (c, w) in new[] { ("From", 120), ("To", 120), ("Subject", 150), ("Attachments", 30) }) items.Columns.Add(c, w);
            var home = Ribbon.Tab("TabMail", "Home");
            home.Controls.Add(Ribbon.Group("New", Ribbon.Button("New Email", null, true, () => ((Mail)app.CreateItem(OlItemType.olMailItem)).Display())));
            home.Controls.Add(Ribbon.Group("Respond", Ribbon.Button("Reply", null, true, Reply), Ribbon.Button("Delete", null, true, () => Selected?.Delete())));
            Ribbon.Tab("TabMessage", "Message", "Outlook.TabComposeTools").Controls.Add(Ribbon.Group("Include", Ribbon.Button("Attach File", null, true,
                () => AttachFile((Mail)app.Explorer.ActiveInlineResponse, ADXRibbons.msrOutlookExplorer, app.Explorer, this))));
            Ribbon.ContextShown = c => c == "Outlook.TabComposeTools" && app.Explorer.ActiveInlineResponse != null;
            Ribbon.ShowTabs();
            Controls.Add(reading);
            Controls.Add(items);
            Controls.Add(folders);
            Controls.Add(Ribbon);
            folders.AfterSelect += (s, e) => { app.Explorer.CurrentFolder = (Folder)e.Node.Tag; Text = e.Node.Text + " - Outlook"; ShowItems(); };
            items.SelectedIndexChanged += (s, e) => ShowReading();
            items.DoubleClick += (s, e) => Selected?.Display();
            app.FoldersChanged += ShowFolders;
            app.Explorer.InlineResponseChanged += () => { Ribbon.ShowTabs("TabMessage"); ShowReading(); };
            app.InspectorOpened += i => new InspectorWindow(i, this).Show();
            app.InspectorClosed += i => { var w = i.Window; i.Window = null; w?.Close(); };
            ShowFolders();
        }

        /// <summary>Shows the loaded add-ins' ribbon and command bars.</summary>
        public void AddAddins(IEnumerable<ADXAddinModule> modules)
        {
            Addins.AddRange(modules);
            Ribbon.AddModules(Addins, ADXRibbons.msrOutlookExplorer, App.Explorer);
            var bars = Ribbon.CommandBars(Addins);
            if (bars.Items.Count > 0) Controls.Add(bars);
            Ribbon.SendToBack();
        }

        Mail Selected => items.SelectedItems.Count > 0 ? (Mail)items.SelectedItems[0].Tag : null;

        void Reply()
        {
            if (Selected != null && App.Explorer.ActiveInlineResponse == null) App.Explorer.ReplyInline(Selected);
        }

        void ShowFolders()
        {
            var all = new List<TreeNode>();
            Func<Folder, TreeNode> node = null;
            node = f => { var n = new TreeNode(f.Name, f.Children.Select(node).ToArray()) { Tag = f }; all.Add(n); return n; };
            var roots = App.Root.Children.Select(node).ToArray();
            if (!all.Select(n => n.Tag).SequenceEqual(Nodes(folders.Nodes).Select(n => n.Tag)))
            {
                folders.Nodes.Clear();
                folders.Nodes.AddRange(roots);
                folders.ExpandAll();
                folders.SelectedNode = Nodes(folders.Nodes).FirstOrDefault(n => n.Tag == App.Explorer.CurrentFolder);
            }
            ShowItems();
        }

        static IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes) => nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(Nodes(n.Nodes)));

        void ShowItems()
        {
            var keep = Selected;
            items.BeginUpdate();
            items.Items.Clear();
            foreach (var m in ((Folder)App.Explorer.CurrentFolder).Mails)
            {
                var row = items.Items.Add(new ListViewItem(new[] { m.RecipientList.Line(OlMailRecipientType.olOriginator), m.To, m.Subject, m.AttachmentList.Count > 0 ? m.AttachmentList.Count.ToString() : "" }) { Tag = m });
                row.Selected = m == keep;
            }
            items.EndUpdate();
            ShowReading();
        }

        /// <summary>The reading pane: the inline response while one is open, else the selected item.</summary>
        void ShowReading()
        {
            var inline = (Mail)App.Explorer.ActiveInlineResponse;
            var mail = inline ?? Selected;
            var shown = reading.Controls.OfType<MailPanel>().FirstOrDefault();
            if (shown?.Mail == mail && shown != null) return;
            reading.Controls.Clear();
            shown?.Dispose();
            if (mail == null) return;
            if (inline == null) { reading.Controls.Add(new MailPanel(mail, false)); return; }
            var send = new Button { Text = "Send" };
            send.Click += (s, e) => inline.Send();
            var discard = new Button { Text = "Discard" };
            discard.Click += (s, e) => App.Explorer.CloseInlineResponse();
            reading.Controls.Add(new MailPanel(inline, true, send, discard));
        }

        /// <summary>
        /// Outlook's own Attach File: the add-ins' AttachFile commands for this kind of window come
        /// first; only when none cancels does Outlook pick files and attach them.
        /// </summary>
        public void AttachFile(Mail mail, ADXRibbons kind, object context, IWin32Window owner)
        {
            if (mail == null) return;
            bool cancel = false;
            foreach (var module in Addins) cancel |= module.RouteCommand("AttachFile", kind, context);
            if (cancel) return;
            using (var dialog = new OpenFileDialog { Multiselect = true, Title = "Insert File" })
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK) return;
                foreach (var file in dialog.FileNames)
                    try { mail.Attachments.Add(file); }
                    catch (Exception e) { MessageBox.Show(owner, e.Message, "Outlook", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }
    }

    /// <summary>The window of one item: a new mail to compose, or a received or sent one to read.</summary>
    public class InspectorWindow : Form
    {
        public readonly InspectorItem Inspector;
        public readonly Ribbon Ribbon = new Ribbon();

        public InspectorWindow(InspectorItem inspector, ExplorerWindow explorer)
        {
            var mail = inspector.Mail;
            var app = explorer.App;
            Inspector = inspector;
            inspector.Window = this;
            bool compose = !mail.Sent && !mail.RecipientList.List.Any(r => r.Type == (int)OlMailRecipientType.olOriginator);
            var kind = compose ? ADXRibbons.msrOutlookMailCompose : ADXRibbons.msrOutlookMailRead;
            Text = (mail.Subject == "" ? "Untitled" : mail.Subject) + (compose ? " - Message" : " - Message (Read)");
            StartPosition = FormStartPosition.Manual;
            Bounds = inspector.Bounds;
            Ribbon.Clicking = () => app.LastActiveInspector = inspector;
            var own = Ribbon.Tab(compose ? "TabNewMailMessage" : "TabReadMessage", "Message");
            own.Controls.Add(compose
                ? Ribbon.Group("Include", Ribbon.Button("Attach File", null, true, () => { Ribbon.Clicking(); explorer.AttachFile(mail, kind, inspector, this); }))
                : Ribbon.Group("Delete", Ribbon.Button("Delete", null, true, mail.Delete)));
            Ribbon.AddModules(explorer.Addins, kind, inspector);
            var send = new Button { Text = "Send" };
            send.Click += (s, e) => { Ribbon.Clicking(); mail.Send(); };
            Controls.Add(new MailPanel(mail, compose, compose ? new[] { send } : new Button[0]) { TabIndex = 0 });
            Controls.Add(Ribbon);
            Ribbon.TabIndex = 1;
            Activated += (s, e) => app.LastActiveInspector = inspector;
            LocationChanged += (s, e) => inspector.Bounds = Bounds;
            SizeChanged += (s, e) => inspector.Bounds = Bounds;
            Action activate = () => Activate();
            inspector.Activate += activate;
            FormClosed += (s, e) =>
            {
                inspector.Activate -= activate;
                if (inspector.Window == this) { inspector.Window = null; inspector.Close(); }
            };
        }
    }
}
