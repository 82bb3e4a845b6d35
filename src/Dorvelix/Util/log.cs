/*
 * Writes the add-in's log to a file under the local application-data folder through log4net. Load
 * sets up the assembly's log4net repository, and WriteLine and Write go through a logger from that
 * same repository. Their messages reach the file only after Load has run.
 */
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Dorvelix.Util
{
    /// <summary>
    /// The add-in's log: one file in the user's local application-data folder, written through log4net.
    /// </summary>
    public static class log
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(log));

        public static string LogFileName()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dorvelix", "DorvelixOutlook.log");
        }

        public static void Load()
        {
            var hierarchy = (Hierarchy)LogManager.GetRepository(typeof(log).Assembly);
            // A repeated Load returns here, so no second file appender is attached and lines are
            // not written twice.
            if (hierarchy.Configured)
                return;
            var layout = new PatternLayout("%date %message%newline");
            layout.ActivateOptions();
            // MinimalLock opens the file only for each write, so other processes can read it
            // between writes.
            var appender = new FileAppender { File = LogFileName(), AppendToFile = true, Layout = layout, LockingModel = new FileAppender.MinimalLock() };
            appender.ActivateOptions();
            hierarchy.Root.AddAppender(appender);
            hierarchy.Root.Level = log4net.Core.Level.All;
            hierarchy.Configured = true;
        }

        public static void WriteLine(string message)
        {
            logger.Info(message);
        }

        public static void Write(Exception ex)
        {
            logger.Error(ex.ToString());
        }
    }
}
