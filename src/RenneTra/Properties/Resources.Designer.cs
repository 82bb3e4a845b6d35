//------------------------------------------------------------------------------
// Strongly typed access to Resources.resx.
//------------------------------------------------------------------------------
namespace RenneTra.Properties
{
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("RenneTra.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }
        internal static string Version => ResourceManager.GetString("Version");
        internal static string MessageboxTitle => ResourceManager.GetString("MessageboxTitle");
        internal static string To => ResourceManager.GetString("To");
        internal static string DownloadButtonText => ResourceManager.GetString("DownloadButtonText");
        internal static string UnlimitedDays => ResourceManager.GetString("UnlimitedDays");
        internal static string SummaryLogoUrl => ResourceManager.GetString("SummaryLogoUrl");
        internal static string IdentifyTaldaLor => ResourceManager.GetString("IdentifyTaldaLor");
        internal static string ConfirmSignOut => ResourceManager.GetString("ConfirmSignOut");
        internal static string LogFileNotFound => ResourceManager.GetString("LogFileNotFound");
        internal static string EmailSupportErrorMessage => ResourceManager.GetString("EmailSupportErrorMessage");
        internal static string ErrorSettingUpEmailContinue => ResourceManager.GetString("ErrorSettingUpEmailContinue");
        internal static string BypassExchangeLimit => ResourceManager.GetString("BypassExchangeLimit");
        internal static string InformationAttachedFile => ResourceManager.GetString("InformationAttachedFile");
        internal static string DuplicateAttachmentNames => ResourceManager.GetString("DuplicateAttachmentNames");
        internal static global::System.Drawing.Bitmap help32 => (global::System.Drawing.Bitmap)ResourceManager.GetObject("help32");
        internal static global::System.Drawing.Bitmap send_logs => (global::System.Drawing.Bitmap)ResourceManager.GetObject("send_logs");
        internal static global::System.Drawing.Bitmap logo32folder => (global::System.Drawing.Bitmap)ResourceManager.GetObject("logo32folder");
    }
}
