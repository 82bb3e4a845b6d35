using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AddinExpress.MSO;
using OutlookHost;
using RenneTra;

// One UI thread, one add-in registration and one Settings per process: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RenneTra.Tests
{
    /// <summary>
    /// One UI thread with its message loop and WinForms synchronization context, as Outlook's; tests
    /// run the host and the add-in on it and drive its windows from the test thread.
    /// </summary>
    public static class Ui
    {
        static readonly Control invoker;

        static Ui()
        {
            var ready = new ManualResetEventSlim();
            Control created = null;
            var thread = new Thread(() =>
            {
                created = new Control();
                created.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            invoker = created;
        }

        public static T Run<T>(Func<T> f) => (T)invoker.Invoke(f);
        public static void Run(Action a) => invoker.Invoke(a);
        public static void Post(Action a) => invoker.BeginInvoke(a);

        /// <summary>Polls on the UI thread until probe gives a value.</summary>
        public static T WaitFor<T>(Func<T> probe, int milliseconds = 15000) where T : class
        {
            var until = DateTime.Now.AddMilliseconds(milliseconds);
            while (true)
            {
                var value = Run(probe);
                if (value != null) return value;
                if (DateTime.Now > until) throw new TimeoutException("Timed out waiting for " + typeof(T).Name);
                Thread.Sleep(50);
            }
        }

        public static T WaitForForm<T>(int milliseconds = 15000) where T : Form =>
            WaitFor(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible), milliseconds);

        /// <summary>
        /// The host's start: the add-in registered, Program.Start on the UI thread, the service
        /// stand-in set. Unless firstRun, as a user who has started before, so no welcome dialog
        /// opens later in another test.
        /// </summary>
        public static (OutlookApplication app, ADXAddinModule module) StartOutlook(bool firstRun = false)
        {
            _ = Service.Url;
            if (!firstRun && !Dorvelix.Conf.Settings.Instance.firstrunComplete)
            {
                Dorvelix.Conf.Settings.Instance.firstrunComplete = true;
                Dorvelix.Conf.Settings.Instance.SaveSettings();
            }
            Program.Register(typeof(AddinModule).Assembly.Location, true);
            return Run(() => { var explorer = Program.Start(); return (explorer.App, explorer.Addins.Single()); });
        }

        /// <summary>The first T under root with this Text or Name (any T for null).</summary>
        public static T Find<T>(Control root, string text = null) where T : Control =>
            root.Controls.Cast<Control>().Select(c => c is T t && (text == null || c.Text == text || c.Name == text) ? t : Find<T>(c, text)).FirstOrDefault(c => c != null);
    }
}
