using System.Windows.Forms;
using Dorvelix.Conf;

namespace Dorvelix.Dialogs
{
    public class EmailSettingsDlg : Form
    {
        public EmailSettingsDlg(Settings settings, int top, int left, int width, int height) { }
        public int DaysAvailable { get; private set; }
        public bool NotifyOnDownload { get; private set; }
        public string TransferPassword { get; private set; }
    }

    public class PasswordDlg : Form
    {
        public PasswordDlg(int top, int left, int width, int height) { }
        public string TransferPassword { get; private set; }
    }

    public class ProgressDialog : Form
    {
        public ProgressDialog(global::Dorvelix.DorvelixUploader uploader, int top, int left, int width, int height) { }
        public void CloseMe() { }
        public void Updateprogress(long bytesUploaded, long bytesTotal, long bytesPerSec) { }
        public void UpdateRecipientProgress(int sent, int total) { }
    }
}
