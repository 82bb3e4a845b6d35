using System;

namespace RenneTra.Util
{
    public static class WebUtil
    {
        public static void OpenUrl(string path) { throw new NotImplementedException(); }
    }
}
