// Stand-in for Outlook's program: starts the in-memory Outlook and loads the registered add-ins.
using System;
using System.Windows.Forms;

namespace OutlookHost
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
        }
    }
}
