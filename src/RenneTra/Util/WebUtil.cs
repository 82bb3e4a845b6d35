using System;
using System.Diagnostics;
using Dorvelix.Conf;
using Dorvelix.Util;

namespace RenneTra.Util
{
    /// <summary>Opens the service's web pages in the user's browser, signed in as the stored user.</summary>
    public static class WebUtil
    {
        public static void OpenUrl(string path)
        {
            try
            {
                Settings settings = Settings.Instance;
                string url = Dorvelix.Authenticator.GetEnvironment() + path;
                if (settings.CredentialsStored())
                    url += (url.Contains("?") ? "&" : "?") + "token=" + Uri.EscapeDataString(settings.logintoken);
                log.WriteLine("Opening " + path + " in the browser");
                // Process.Start(url) reaches no browser under Mono on Linux; xdg-open does.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                    Process.Start("xdg-open", "\"" + url + "\"")?.Dispose();
                else
                    Process.Start(url)?.Dispose();
            }
            catch (Exception ex)
            {
                log.Write(ex);
            }
        }
    }
}
