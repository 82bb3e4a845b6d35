/*
 * Holds the user's settings as one shared instance, loaded from an XML file on first use and
 * written back by SaveSettings. XmlSerializer reads and writes every public field, so the field
 * initializers are the defaults both for a new user and for any field missing from the file. Load
 * never throws: a missing file, or any error while reading, is logged and gives a fresh default
 * object. SignOut clears the stored token and saves at once, so the file and CredentialsStored
 * agree afterwards.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Dorvelix.Util;

namespace Dorvelix.Conf
{
    public enum SummaryMode
    {
        Unset,
        FullFileList,
        NoSummary,
        Custom
    }

    /// <summary>
    /// The user's settings, kept in a plain XML file in the user's application-data folder.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Filled by the first read of Instance and kept for the process; calling Load directly
        /// returns a separate object each time.
        /// </summary>
        private static Settings instance;

        public string logintoken;
        public bool firstrunComplete;
        public DateTime updateDate;
        public int daysAvailable = 7;
        public bool notifyOnDownload = true;
        public bool sendConfirmation = true;
        public int dorvelixLimit = 10;
        public bool promptForEmailSettings;
        public bool enforcePassword;
        public bool tracking;
        public bool showAllRecipients;
        public SummaryMode summaryMode = SummaryMode.Unset;
        /// <summary>
        /// null when the configuration dialog's "List at most this many files" box is unchecked.
        /// </summary>
        public int? numberOfFiles;
        public string customSummary = "[FILECOUNT] file(s), [TOTALSIZE], available for [DAYSAVAILABLE] days:" + Environment.NewLine + "[FILELIST]" + Environment.NewLine + "[DOWNLOADBUTTON]";
        public string companyLogo;
        public string buttonsColor;

        public static Settings Instance
        {
            get
            {
                if (instance == null)
                    instance = Load();
                return instance;
            }
        }

        public static string SettingsFileName()
        {
            // The path is ApplicationData\Dorvelix\Settings.xml; SaveSettings creates the Dorvelix
            // folder before writing, because XmlWriter.Create does not.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dorvelix", "Settings.xml");
        }

        /// <summary>
        /// Reads the settings file; a missing or unreadable file gives the defaults.
        /// </summary>
        public static Settings Load()
        {
            try
            {
                if (File.Exists(SettingsFileName()))
                {
                    using (var stream = File.OpenRead(SettingsFileName()))
                        return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);
                }
            }
            catch (Exception ex)
            {
                log.Write(ex);
            }
            return new Settings();
        }

        public void SaveSettings()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFileName()));
            // Line breaks are written as entities so the custom summary reads back with them as typed.
            using (var writer = XmlWriter.Create(SettingsFileName(), new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize }))
                new XmlSerializer(typeof(Settings)).Serialize(writer, this);
        }

        public bool CredentialsStored()
        {
            // An empty token counts as signed out, the same as null.
            return !string.IsNullOrEmpty(logintoken);
        }

        public void SignOut()
        {
            logintoken = null;
            SaveSettings();
        }
    }
}
