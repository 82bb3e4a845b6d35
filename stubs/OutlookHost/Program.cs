// Stand-in for Outlook's program: registers or unregisters an add-in as Outlook's COM Add-ins
// dialog does, or starts the in-memory Outlook with the registered add-ins.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using AddinExpress.MSO;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Application = System.Windows.Forms.Application;

namespace OutlookHost
{
    public static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 2 && (args[0] == "--register" || args[0] == "--unregister"))
            {
                Register(args[1], args[0] == "--register");
                Console.WriteLine((args[0] == "--register" ? "Registered " : "Unregistered ") + args[1]);
                return 0;
            }
            if (args.Length > 0)
            {
                Console.Error.WriteLine("usage: OutlookHost.exe [--register <addin.dll>] [--unregister <addin.dll>]");
                return 2;
            }
            Application.EnableVisualStyles();
            Application.Run(Start());
            return 0;
        }

        /// <summary>Calls the assembly's [ComRegisterFunction] (or [ComUnregisterFunction]) methods with their types.</summary>
        public static void Register(string addin, bool register)
        {
            var attribute = register ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
            foreach (var type in Assembly.LoadFrom(Path.GetFullPath(addin)).GetTypes())
                foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(m => m.IsDefined(attribute)))
                    method.Invoke(null, new object[] { type });
        }

        /// <summary>
        /// Outlook's start, on the calling (UI) thread: its version recorded as an installed Outlook
        /// 2016 has it, the explorer window and the WinForms synchronization context first, then a
        /// couple of received mails and every registered add-in; gives the explorer, shown.
        /// </summary>
        public static ExplorerWindow Start()
        {
            if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            using (var version = Registry.ClassesRoot.CreateSubKey(@"Outlook.Application\CurVer")) version.SetValue("", "Outlook.Application.16");
            var app = new OutlookApplication();
            var explorer = new ExplorerWindow(app);
            explorer.CreateControl();
            Receive(app, "Ada Palmer <ada.palmer@example.com>", "Project files", "Hello,\r\n\r\nCould you send me the project files when you have a moment?\r\n\r\nAda");
            Receive(app, "Team Calendar <calendar@example.com>", "Meeting on Thursday", "The review meeting moves to Thursday at 10:00.");
            explorer.AddAddins(ADXAddinModule.LoadRegistered(app));
            explorer.Show();
            return explorer;
        }

        static void Receive(OutlookApplication app, string from, string subject, string body)
        {
            var mail = new Mail(app, app.Default(OlDefaultFolders.olFolderInbox)) { Subject = subject, Body = body, To = "You <you@example.com>" };
            mail.RecipientList.List.Add(RecipientItem.Parse(from, (int)OlMailRecipientType.olOriginator));
            mail.Save();
        }
    }
}
