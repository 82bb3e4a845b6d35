using System.Drawing;
using System.Windows.Forms;

namespace RenneTra.Dialogs
{
    public class QuestionDlg : Form { public QuestionDlg(string text, Icon icon) { } }
    public class ErrorDlg : Form { public ErrorDlg(string text) { } }
    public class AttachmentDecisionDialog : Form { public AttachmentDecisionDialog(double megabytes) { } }
}
