using System;
using System.Windows.Forms;
using Dorvelix.Util;
using Microsoft.Office.Interop.Outlook;

namespace RenneTra.Util
{
    /// <summary>
    /// The mail's window as the owner of the add-in's dialogs: the mail's inspector, or the
    /// explorer when the mail has no window of its own (an inline reply).
    /// </summary>
    public class WindowWrapper : IWin32Window, IDisposable
    {
        private Inspector inspector;

        public WindowWrapper(MailItem mail)
        {
            inspector = mail?.GetInspector;
            Handle = (inspector as IWin32Window)?.Handle ?? IntPtr.Zero;
            if (Handle == IntPtr.Zero)
            {
                Explorer explorer = mail?.Application?.ActiveExplorer();
                Handle = (explorer as IWin32Window)?.Handle ?? IntPtr.Zero;
                Helper.ComRelease(explorer);
            }
        }

        public IntPtr Handle { get; private set; }

        public void Dispose()
        {
            Helper.ComRelease(inspector);
            inspector = null;
        }
    }
}
