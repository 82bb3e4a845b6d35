using System;
using System.Windows.Forms;
using Dorvelix.Conf;

namespace RenneTra.Util
{
    public class CredentialsInspector
    {
        public bool RequireValidCredentials(Settings settings, IWin32Window owner) { throw new NotImplementedException(); }
    }
}
