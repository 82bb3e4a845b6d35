using System;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;

namespace RenneTra.Util
{
    public class WindowWrapper : IWin32Window, IDisposable
    {
        public WindowWrapper(MailItem mail) { }
        public IntPtr Handle { get; private set; }
        public void Dispose() { }
    }
}
