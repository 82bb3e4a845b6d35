using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using TransferService;

namespace RenneTra.Tests
{
    /// <summary>
    /// The transfer service stand-in, started in this process on a free port with a temporary data
    /// folder and a test account. Url is the shared instance (started on first use; it also points
    /// DORVELIX_SERVICE_URL and DORVELIX_UPDATE_URL at itself); Start gives another instance.
    /// </summary>
    public static class Service
    {
        public const string Email = "tester@dorvelix.example", Password = "tester-pass1";
        static readonly Lazy<(TransferServer server, string url)> shared = new Lazy<(TransferServer server, string url)>(() =>
        {
            var started = Launch("4.2.0");
            Environment.SetEnvironmentVariable("DORVELIX_SERVICE_URL", started.url);
            Environment.SetEnvironmentVariable("DORVELIX_UPDATE_URL", started.url + "/update");
            return started;
        });

        public static string Url => shared.Value.url;
        /// <summary>The shared instance: its Transfers and FilePath tell what it holds.</summary>
        public static TransferServer Server => shared.Value.server;
        public static string Start(string newestVersion) => Launch(newestVersion).url;

        static (TransferServer server, string url) Launch(string newestVersion)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var folder = Path.Combine(Path.GetTempPath(), "dorvelix-service-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var accounts = Path.Combine(folder, "accounts.json");
            File.WriteAllText(accounts, JsonConvert.SerializeObject(new[] { new { email = Email, password = Password, companyLogo = "", buttonsColor = "#1a73e8", enforcePassword = false } }));
            var server = new TransferServer(port, Path.Combine(folder, "data"), accounts, newestVersion);
            server.Start();
            return (server, "http://127.0.0.1:" + port);
        }
    }
}
