// Stand-in for the Dorvelix transfer service (the real server cannot be had here): a small HTTP
// server on 127.0.0.1 that signs users in from an accounts file, takes transfers and their files
// (kept under the data folder with their paths), gives a download page per transfer and per
// recipient, lists a user's sent and received transfers and answers the add-in's update feed.
// Usage: mono TransferService.exe <port> <dataFolder> <accountsFile> <newestVersion>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TransferService
{
    public class Account { public string email, password, companyLogo, buttonsColor; public bool enforcePassword; }
    public class Recipient { public string email, key; public int downloads; }
    public class StoredFile { public string path, name; public long size; }

    public class Transfer
    {
        public string id, sender, subject, message, password, source, clientVersion;
        public bool notify, confirmation, complete;
        public int days;
        public DateTime created;
        public List<Recipient> recipients = new List<Recipient>();
        public List<StoredFile> files = new List<StoredFile>();
        public bool Expired => days >= 0 && DateTime.UtcNow > created.AddDays(days);
    }

    class HttpError : Exception { public int Status; public HttpError(int status, string message) : base(message) { Status = status; } }

    public class TransferServer
    {
        class State { public Dictionary<string, string> tokens = new Dictionary<string, string>(); public List<Transfer> transfers = new List<Transfer>(); }

        readonly HttpListener listener = new HttpListener();
        readonly string dataFolder, stateFile, newestVersion;
        readonly List<Account> accounts;
        readonly State state;

        public static void Main(string[] args)
        {
            if (args.Length != 4) { Console.WriteLine("Usage: TransferService.exe <port> <dataFolder> <accountsFile> <newestVersion>"); Environment.Exit(2); }
            new TransferServer(int.Parse(args[0]), args[1], args[2], args[3]).Start();
            Console.WriteLine($"Dorvelix transfer service stand-in on http://127.0.0.1:{args[0]}/");
            Thread.Sleep(Timeout.Infinite);
        }

        public TransferServer(int port, string dataFolder, string accountsFile, string newestVersion)
        {
            this.dataFolder = Path.GetFullPath(dataFolder);
            this.newestVersion = newestVersion;
            Directory.CreateDirectory(this.dataFolder);
            accounts = JsonConvert.DeserializeObject<List<Account>>(File.ReadAllText(accountsFile));
            stateFile = Path.Combine(this.dataFolder, "state.json");
            state = File.Exists(stateFile) ? JsonConvert.DeserializeObject<State>(File.ReadAllText(stateFile)) : new State();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add($"http://localhost:{port}/");
        }

        public IList<Transfer> Transfers { get { lock (state) return state.transfers.ToList(); } }
        public string FilePath(Transfer t, StoredFile f) => Path.Combine(dataFolder, t.id, f.path, f.name);

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(c));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Close();

        void Handle(HttpListenerContext c)
        {
            var path = c.Request.Url.AbsolutePath;
            Console.WriteLine($"{c.Request.HttpMethod} {path} ({c.Request.Headers["X-Dorvelix-Source"] ?? "browser"})");
            try { Route(c, path.Trim('/').Split('/')); }
            catch (Exception e)
            {
                int status = e is HttpError h ? h.Status : 500;
                try
                {
                    if (path.StartsWith("/api/")) Json(c, new { message = e.Message }, status);
                    else Page(c, "Dorvelix", $"<p>{Enc(e.Message)}</p>", status);
                }
                catch { }
            }
            finally { try { c.Response.Close(); } catch { } }
        }

        void Route(HttpListenerContext c, string[] s)
        {
            var m = c.Request.HttpMethod;
            var route = m + " " + s[0] + (s.Length > 1 ? "/" + s[1] : "") + (s.Length > 3 ? "/" + s[3] : "");
            switch (route)
            {
                case "POST api/signin": SignIn(c); return;
                case "GET api/account": var a = User(c); Json(c, AccountJson(a, Token(c))); return;
                case "POST api/transfers": CreateTransfer(c); return;
                case "PUT api/transfers/files": AddFile(c, Own(c, s[2])); return;
                case "POST api/transfers/complete": Complete(c, Own(c, s[2])); return;
                case "GET update":
                    Send(c, "text/xml", Encoding.UTF8.GetBytes($"<?xml version=\"1.0\" encoding=\"utf-8\"?><Settings><root><newestversion>{Enc(newestVersion)}</newestversion></root></Settings>"));
                    return;
                case "GET sent": Sent(c, User(c)); return;
                case "GET inbox": Inbox(c, User(c)); return;
                case "GET howto":
                    Page(c, "How to use Dorvelix", "<ol><li>Sign in from the Dorvelix tab in Outlook (Configure).</li><li>Attach files or folders as usual, or with the Dorvelix attach buttons.</li>" +
                        "<li>Press Send: large attachments are uploaded and the mail gets a download link in their place; each recipient gets a personal link.</li>" +
                        "<li>See what you sent and received under Sent transfers and Received transfers.</li></ol>");
                    return;
                case "GET download":
                    Page(c, "Download the Dorvelix Outlook add-in", $"<p>The newest version of the add-in is {Enc(newestVersion)}. Close Outlook, run the installer and start Outlook again.</p>");
                    return;
            }
            if (m == "GET" && s[0] == "t" && s.Length >= 2) { Download(c, s); return; }
            throw new HttpError(404, "There is nothing here.");
        }

        void SignIn(HttpListenerContext c)
        {
            var b = Body(c);
            var a = accounts.FirstOrDefault(x => string.Equals(x.email, (string)b["email"], StringComparison.OrdinalIgnoreCase) && x.password == (string)b["password"]);
            if (a == null) throw new HttpError(401, "The e-mail address or the password is not correct.");
            var token = NewKey();
            lock (state) { state.tokens[token] = a.email; Save(); }
            Json(c, AccountJson(a, token));
        }

        static object AccountJson(Account a, string token) => new { token, a.email, a.companyLogo, a.buttonsColor, a.enforcePassword };

        static string Token(HttpListenerContext c)
        {
            var auth = c.Request.Headers["Authorization"];
            return auth != null && auth.StartsWith("Bearer ") ? auth.Substring(7) : c.Request.QueryString["token"];
        }

        Account User(HttpListenerContext c)
        {
            string email = null, token = Token(c);
            lock (state) if (token != null) state.tokens.TryGetValue(token, out email);
            return accounts.FirstOrDefault(a => a.email == email) ?? throw new HttpError(401, "You are not signed in to Dorvelix, or your sign-in has expired. Please sign in again.");
        }

        Transfer Own(HttpListenerContext c, string id)
        {
            var a = User(c);
            lock (state) return state.transfers.FirstOrDefault(t => t.id == id && t.sender == a.email) ?? throw new HttpError(404, "There is no such transfer.");
        }

        void CreateTransfer(HttpListenerContext c)
        {
            var a = User(c);
            var b = Body(c);
            var emails = ((string)b["recipients"] ?? "").Split(',', ';').Select(e => e.Trim()).Where(e => e.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (emails.Count == 0) throw new HttpError(400, "A transfer needs at least one recipient.");
            var t = new Transfer
            {
                id = NewKey().Substring(0, 12), sender = a.email, subject = (string)b["subject"], message = (string)b["message"],
                notify = (bool?)b["notify"] ?? false, confirmation = (bool?)b["confirmation"] ?? false, days = (int?)b["days"] ?? 7,
                password = string.IsNullOrEmpty((string)b["password"]) ? null : (string)b["password"],
                source = (string)b["source"], clientVersion = (string)b["clientVersion"], created = DateTime.UtcNow,
                recipients = emails.Select(e => new Recipient { email = e, key = NewKey().Substring(0, 16) }).ToList()
            };
            lock (state) { state.transfers.Add(t); Save(); }
            Json(c, new { t.id });
        }

        void AddFile(HttpListenerContext c, Transfer t)
        {
            if (t.complete) throw new HttpError(409, "This transfer is already complete.");
            var q = c.Request.QueryString;
            var f = new StoredFile { path = Clean(q["path"]), name = Clean(q["name"]) };
            if (f.name.Length == 0 || f.name.Contains("/")) throw new HttpError(400, "A file needs a plain name.");
            var full = FilePath(t, f);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            using (var o = File.Create(full)) c.Request.InputStream.CopyTo(o);
            f.size = new FileInfo(full).Length;
            lock (state) { t.files.RemoveAll(x => x.path == f.path && x.name == f.name); t.files.Add(f); Save(); }
            Json(c, new { f.size });
        }

        void Complete(HttpListenerContext c, Transfer t)
        {
            if (t.files.Count == 0) throw new HttpError(400, "A transfer needs at least one file.");
            lock (state) { t.complete = true; Save(); }
            var url = Base(c) + "/t/" + t.id;
            Json(c, new { t.id, url, recipients = t.recipients.Select(r => new { r.email, downloadlink = url + "/" + r.key }) });
        }

        void Download(HttpListenerContext c, string[] s)
        {
            Transfer t;
            lock (state) t = state.transfers.FirstOrDefault(x => x.id == s[1] && x.complete);
            if (t == null) throw new HttpError(404, "There is no such transfer.");
            if (t.Expired) throw new HttpError(410, "This transfer has expired.");
            bool file = s.Length == 4 && s[2] == "file";
            string key = file ? c.Request.QueryString["r"] : s.Length > 2 ? s[2] : null, pw = c.Request.QueryString["pw"];
            var r = key == null ? null : t.recipients.FirstOrDefault(x => x.key == key) ?? throw new HttpError(404, "There is no such transfer.");
            if (t.password != null && pw != t.password)
            {
                if (file) throw new HttpError(401, "This transfer needs its password.");
                Page(c, Enc(t.subject), (pw == null ? "" : "<p>The password is not correct.</p>") +
                    "<form method=\"get\"><p>This transfer is protected by a password.</p><input type=\"password\" name=\"pw\"> <input type=\"submit\" value=\"Open\"></form>", pw == null ? 200 : 401);
                return;
            }
            if (file)
            {
                int i = int.TryParse(s[3], out var n) && n >= 0 && n < t.files.Count ? n : throw new HttpError(404, "There is no such file.");
                if (r != null) lock (state) { r.downloads++; Save(); }
                c.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + t.files[i].name.Replace("\"", "") + "\"");
                c.Response.ContentType = "application/octet-stream";
                using (var f = File.OpenRead(FilePath(t, t.files[i]))) { c.Response.ContentLength64 = f.Length; f.CopyTo(c.Response.OutputStream); }
                return;
            }
            var query = string.Join("&", new[] { r == null ? null : "r=" + r.key, pw == null ? null : "pw=" + Uri.EscapeDataString(pw) }.Where(q => q != null));
            if (query.Length > 0) query = "?" + query;
            var rows = t.files.Select((f, i) => $"<tr><td>{Enc(f.path)}</td><td><a href=\"{Enc($"/t/{t.id}/file/{i}{query}")}\">{Enc(f.name)}</a></td><td>{f.size:N0} bytes</td></tr>");
            Page(c, Enc(t.subject), $"<p>From {Enc(t.sender)}{(r == null ? "" : " to " + Enc(r.email))}, {(t.days < 0 ? "available without end" : "available until " + t.created.AddDays(t.days).ToString("yyyy-MM-dd"))}.</p>" +
                $"<p>{Enc(t.message)}</p><table><tr><th>Folder</th><th>File</th><th>Size</th></tr>{string.Concat(rows)}</table>");
        }

        void Sent(HttpListenerContext c, Account a)
        {
            var rows = Transfers.Where(t => t.complete && t.sender == a.email).OrderByDescending(t => t.created).Select(t =>
                $"<tr><td>{t.created:yyyy-MM-dd HH:mm}</td><td><a href=\"/t/{t.id}\">{Enc(t.subject)}</a></td><td>{string.Join(", ", t.recipients.Select(r => Enc(r.email) + (r.downloads > 0 ? " (downloaded)" : "")))}</td><td>{t.files.Count} file(s)</td></tr>");
            Page(c, "Sent transfers of " + Enc(a.email), $"<table><tr><th>Sent</th><th>Subject</th><th>To</th><th>Files</th></tr>{string.Concat(rows)}</table>");
        }

        void Inbox(HttpListenerContext c, Account a)
        {
            var rows = Transfers.Where(t => t.complete && !t.Expired).OrderByDescending(t => t.created).SelectMany(t => t.recipients.Where(r => string.Equals(r.email, a.email, StringComparison.OrdinalIgnoreCase)).Select(r =>
                $"<tr><td>{t.created:yyyy-MM-dd HH:mm}</td><td>{Enc(t.sender)}</td><td><a href=\"/t/{t.id}/{r.key}\">{Enc(t.subject)}</a></td><td>{t.files.Count} file(s)</td></tr>"));
            Page(c, "Received transfers of " + Enc(a.email), $"<table><tr><th>Received</th><th>From</th><th>Subject</th><th>Files</th></tr>{string.Concat(rows)}</table>");
        }

        static string Clean(string path)
        {
            var parts = (path ?? "").Split('/', '\\').Where(p => p.Length > 0 && p != ".").ToList();
            if (parts.Contains("..")) throw new HttpError(400, "A path may not climb out of the transfer.");
            return string.Join("/", parts);
        }

        void Save() => File.WriteAllText(stateFile, JsonConvert.SerializeObject(state));
        static string NewKey() => Guid.NewGuid().ToString("N");
        static string Base(HttpListenerContext c) => "http://" + c.Request.Url.Authority;
        static string Enc(string s) => WebUtility.HtmlEncode(s ?? "");
        static JObject Body(HttpListenerContext c) { using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) return JObject.Parse(r.ReadToEnd()); }
        static void Json(HttpListenerContext c, object o, int status = 200) { c.Response.StatusCode = status; Send(c, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(o))); }

        static void Page(HttpListenerContext c, string title, string body, int status = 200)
        {
            c.Response.StatusCode = status;
            Send(c, "text/html; charset=utf-8", Encoding.UTF8.GetBytes($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1>{body}</body></html>"));
        }

        static void Send(HttpListenerContext c, string type, byte[] bytes)
        {
            c.Response.ContentType = type;
            c.Response.ContentLength64 = bytes.Length;
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
