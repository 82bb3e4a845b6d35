using System.Windows.Forms;
using Dorvelix.Conf;

namespace Dorvelix.Dialogs
{
    public class ConfigDialog : Form { public ConfigDialog(Settings settings) { } }
    public class UpdateDlg : Form { public UpdateDlg(Settings settings) { } }
    public class HowToDlg : Form { public HowToDlg() { } }
}
