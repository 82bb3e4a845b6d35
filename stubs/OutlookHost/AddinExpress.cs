// Stand-in for Add-in Express (AddinExpress.MSO), which cannot be had here: the module base class,
// the ribbon, command-bar and Outlook-events components with the members the add-in sets, the
// registration of an add-in for Outlook to load, and the calls the host makes to connect a module,
// raise its events and route Outlook's own commands through its ribbon commands.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace AddinExpress.MSO
{
    public delegate void ADXEvents_EventHandler(object sender, EventArgs e);
    public delegate void ADXClick_EventHandler(object sender);
    public delegate void ADXRibbonOnAction_EventHandler(object sender, IRibbonControl control, bool pressed);
    public delegate void ADXRibbonCommand_EventHandler(object sender, IRibbonControl control, bool pressed, ADXCancelEventArgs e);
    public delegate void ADXOlItemSend_EventHandler(object sender, ADXOlItemSendEventArgs e);

    [Flags]
    public enum ADXRibbons { msrOutlookMailRead = 1, msrOutlookMailCompose = 2, msrOutlookExplorer = 4 }
    public enum ADXRibbonXControlSize { Regular, Large }
    public enum ADXRibbonXBoxStyle { Horizontal, Vertical }
    public enum ADXOfficeHostApp { ohaOutlook = 4 }
    public enum ADXMsoBarPosition { adxMsoBarLeft, adxMsoBarTop, adxMsoBarRight, adxMsoBarBottom }
    public enum ADXMsoButtonStyle { adxMsoButtonAutomatic, adxMsoButtonIcon, adxMsoButtonCaption, adxMsoButtonIconAndCaption }

    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
    }

    public class RibbonControlContext : IRibbonControl
    {
        public RibbonControlContext(string id, object context) { Id = id; Context = context; }
        public string Id { get; }
        public object Context { get; }
    }

    public class ADXCancelEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class ADXOlItemSendEventArgs : ADXCancelEventArgs
    {
        public ADXOlItemSendEventArgs(object item, bool cancel) { Item = item; Cancel = cancel; }
        public object Item { get; }
    }

    public abstract class ADXComponent : Component
    {
        protected ADXComponent(IContainer container) { container?.Add(this); }
    }

    /// <summary>What ribbon and command-bar controls share; Changed lets the host's windows follow Visible.</summary>
    public abstract class ADXControl : ADXComponent
    {
        bool visible = true;
        protected ADXControl(IContainer container) : base(container) { }
        public string Caption { get; set; }
        public List<ADXControl> Controls { get; } = new List<ADXControl>();
        public int Image { get; set; } = -1;
        public ImageList ImageList { get; set; }
        public Image Glyph { get; set; }
        public Color ImageTransparentColor { get; set; }
        public event Action<ADXControl> Changed;
        public bool Visible { get => visible; set { visible = value; Changed?.Invoke(this); } }

        /// <summary>The control's picture: its Glyph, else its image from the image list.</summary>
        public Image Picture => Glyph ?? (ImageList != null && Image >= 0 && Image < ImageList.Images.Count ? ImageList.Images[Image] : null);
    }

    public abstract class ADXRibbonControl : ADXControl
    {
        protected ADXRibbonControl(IContainer container) : base(container) { }
        public string Id { get; set; }
        public string IdMso { get; set; }
        public ADXRibbons Ribbons { get; set; }
        public ADXRibbonXControlSize Size { get; set; }
    }

    public class ADXRibbonTab : ADXRibbonControl
    {
        public ADXRibbonTab(IContainer container) : base(container) { }
        public string InsertAfterIdMso { get; set; }
        public string Context { get; set; }
    }

    public class ADXRibbonGroup : ADXRibbonControl { public ADXRibbonGroup(IContainer container) : base(container) { } }
    public class ADXRibbonSeparator : ADXRibbonControl { public ADXRibbonSeparator(IContainer container) : base(container) { } }

    public class ADXRibbonBox : ADXRibbonControl
    {
        public ADXRibbonBox(IContainer container) : base(container) { }
        public ADXRibbonXBoxStyle BoxStyle { get; set; }
    }

    public class ADXRibbonButton : ADXRibbonControl
    {
        public ADXRibbonButton(IContainer container) : base(container) { }
        public event ADXRibbonOnAction_EventHandler OnClick;
        public void RaiseClick(object context) => OnClick?.Invoke(this, new RibbonControlContext(Id, context), false);
    }

    public class ADXRibbonCommand : ADXRibbonControl
    {
        public ADXRibbonCommand(IContainer container) : base(container) { }
        public event ADXRibbonCommand_EventHandler OnAction;
        public bool RaiseAction(object context)
        {
            var e = new ADXCancelEventArgs();
            OnAction?.Invoke(this, new RibbonControlContext(Id, context), false, e);
            return e.Cancel;
        }
    }

    public class ADXCommandBarButton : ADXControl
    {
        public ADXCommandBarButton(IContainer container) : base(container) { }
        public string ControlTag { get; set; }
        public int UpdateCounter { get; set; }
        public ADXMsoButtonStyle Style { get; set; }
        public event ADXClick_EventHandler Click;
        public void RaiseClick() => Click?.Invoke(this);
    }

    public class ADXCommandBarPopup : ADXControl
    {
        public ADXCommandBarPopup(IContainer container) : base(container) { }
        public string ControlTag { get; set; }
        public int UpdateCounter { get; set; }
    }

    public class ADXCommandBar : ADXControl
    {
        public ADXCommandBar(IContainer container) : base(container) { }
        public string CommandBarName { get; set; }
        public string CommandBarTag { get; set; }
        public int UpdateCounter { get; set; }
        public ADXMsoBarPosition Position { get; set; }
    }

    public class ADXOutlookAppEvents : ADXComponent
    {
        public ADXOutlookAppEvents(IContainer container) : base(container) { }
        public event ADXOlItemSend_EventHandler ItemSend;

        internal void Connect(Outlook.Application app)
        {
            app.ItemSend += (object item, ref bool cancel) =>
            {
                var e = new ADXOlItemSendEventArgs(item, cancel);
                ItemSend?.Invoke(this, e);
                cancel = e.Cancel;
            };
        }
    }

    public class ADXAddinModule : Component
    {
        public const string AddinsKey = @"Software\Microsoft\Office\Outlook\Addins";

        public object HostApplication { get; private set; }
        public string AddinName { get; set; }
        public string PageTitle { get; set; }
        /// <summary>
        /// Nothing here reads RegisterForAllUsers. ADXRegister always writes under
        /// HKEY_CURRENT_USER, while Add-in Express registers under HKEY_LOCAL_MACHINE when this is
        /// true.
        /// </summary>
        public bool RegisterForAllUsers { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }
        public event ADXEvents_EventHandler AddinInitialize;
        public event ADXEvents_EventHandler AddinStartupComplete;

        public virtual IContainer GetContainer() => null;
        public virtual void UninstallControls() { }

        /// <summary>The module's components of one kind, as the host shows and connects them.</summary>
        public IEnumerable<T> Components<T>() => GetContainer()?.Components.OfType<T>() ?? Enumerable.Empty<T>();

        /// <summary>Records the add-in for Outlook to load (LoadBehavior 3), as the COM Add-ins dialog does.</summary>
        public static void ADXRegister(Type t)
        {
            // Office finds a COM add-in through its ProgID's COM registration. This stub instead
            // stores the assembly path and class name, and its own LoadRegistered reads them back.
            using (var key = Registry.CurrentUser.CreateSubKey(AddinsKey + "\\" + ProgIdOf(t)))
            {
                key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
                key.SetValue("FriendlyName", t.Assembly.GetName().Name);
                key.SetValue("Assembly", t.Assembly.Location);
                key.SetValue("Class", t.FullName);
            }
        }

        public static void ADXUnregister(Type t)
        {
            Registry.CurrentUser.DeleteSubKeyTree(AddinsKey + "\\" + ProgIdOf(t), false);
        }

        static string ProgIdOf(Type t) => ((ProgIdAttribute)Attribute.GetCustomAttribute(t, typeof(ProgIdAttribute)))?.Value ?? t.FullName;

        /// <summary>The host's side: hands the module Outlook and raises its start-up events.</summary>
        public void Connect(Outlook.Application app)
        {
            HostApplication = app;
            foreach (var events in Components<ADXOutlookAppEvents>()) events.Connect(app);
            // Both start-up events fire back to back here. In Office, AddinStartupComplete comes
            // only once the host has finished starting.
            AddinInitialize?.Invoke(this, EventArgs.Empty);
            AddinStartupComplete?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Outlook's own command idMso in a window of the given kind: raises the module's ribbon
        /// commands for it and tells whether one cancelled the built-in action.
        /// </summary>
        public bool RouteCommand(string idMso, ADXRibbons ribbon, object context)
        {
            bool cancel = false;
            foreach (var command in Components<ADXRibbonCommand>().Where(c => c.IdMso == idMso && (c.Ribbons & ribbon) != 0))
                cancel |= command.RaiseAction(context);
            return cancel;
        }

        /// <summary>Outlook's start: loads every add-in recorded with LoadBehavior 3 and connects it.</summary>
        public static List<ADXAddinModule> LoadRegistered(Outlook.Application app)
        {
            var modules = new List<ADXAddinModule>();
            using (var addins = Registry.CurrentUser.OpenSubKey(AddinsKey))
            {
                foreach (var name in addins?.GetSubKeyNames() ?? new string[0])
                    using (var key = addins.OpenSubKey(name))
                    {
                        // Only LoadBehavior 3 loads here. Office also honours other values, such
                        // as 9 and 16 for loading on demand.
                        if (Convert.ToInt32(key.GetValue("LoadBehavior", 0)) != 3) continue;
                        string location = (string)key.GetValue("Assembly");
                        ResolveFrom(System.IO.Path.GetDirectoryName(location));
                        var type = System.Reflection.Assembly.LoadFrom(location).GetType((string)key.GetValue("Class"), true);
                        var module = (ADXAddinModule)Activator.CreateInstance(type);
                        modules.Add(module);
                        module.Connect(app);
                    }
            }
            return modules;
        }

        /// <summary>An add-in's references come from its own folder, as in the add-in's own domain.</summary>
        static readonly HashSet<string> resolved = new HashSet<string>();
        static void ResolveFrom(string folder)
        {
            // Add-ins share the host's one domain here. Each new folder adds one more resolver,
            // and every failed resolve in the process tries them in turn.
            if (resolved.Add(folder)) AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                string path = System.IO.Path.Combine(folder, new System.Reflection.AssemblyName(e.Name).Name + ".dll");
                return System.IO.File.Exists(path) ? System.Reflection.Assembly.LoadFrom(path) : null;
            };
        }
    }
}
