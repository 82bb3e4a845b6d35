/*
 * Collects the files for one transfer, then works on a worker thread. It creates the transfer with
 * a JSON POST, PUTs each file in queue order, and posts a completion request whose reply gives the
 * transfer's id, URL and per-recipient links. Progress, completion and any failure are posted back
 * to the synchronization context that called StartUpload, or to the thread pool when there is
 * none. BytesTotal and FileCount grow as files are queued, while the worker resets BytesUploaded
 * and advances it during the upload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Communication;
using DorvelixPublicCommon;
using DorvelixPublicCommon.Api.Dto.ResponseObjects;
using DorvelixUploader;
using Newtonsoft.Json.Linq;

namespace DorvelixUploader
{
    public class FMFile
    {
        public Pri.LongPath.FileInfo File { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Either slash may separate folders and empty parts are dropped, so "\reports\q1/" gives
        /// the upload folder "reports/q1".
        /// </summary>
        public string PathInUpload { get; set; }

        /// <summary>The name in the transfer: DisplayName, else the file's own name.</summary>
        internal string UploadName => string.IsNullOrEmpty(DisplayName) ? File.Name : DisplayName;
        /// <summary>The folder in the transfer, '/'-separated, "" at the top.</summary>
        internal string UploadFolder => string.Join("/", (PathInUpload ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries));
    }
}

namespace Dorvelix
{
    /// <summary>
    /// Creates a transfer on the service, uploads the queued files off the calling thread and
    /// completes it; its events are raised on the synchronization context that called StartUpload.
    /// </summary>
    public class DorvelixUploader
    {
        readonly string token, recipients, subject, body, password, clientVersion, environment;
        readonly bool notify, confirmation;
        readonly PublicCommonConst.Sources source;
        readonly List<FMFile> queue = new List<FMFile>();

        public DorvelixUploader(string token, string recipients, string subject, string body, bool notify, bool confirmation, int days, string password, PublicCommonConst.Sources source, string clientVersion, string environment)
        {
            this.token = token;
            this.recipients = recipients;
            this.subject = subject;
            this.body = body;
            this.notify = notify;
            this.confirmation = confirmation;
            Days = days;
            this.password = password;
            this.source = source;
            this.clientVersion = clientVersion;
            // Trailing slashes are cut so that the "/api/..." paths join with a single slash.
            this.environment = environment.TrimEnd('/');
        }

        public event Action<long, long, long> UploadProgress;
        public event Action<string, string, IList<TransferRecipient>> UploadComplete;
        public event Action<Exception> UploadException;
        public long BytesUploaded { get; private set; }
        public long BytesTotal { get; private set; }
        public int FileCount { get; private set; }
        public int Days { get; private set; }

        public void AddFileToUploadQueue(FMFile file)
        {
            queue.Add(file);
            FileCount = queue.Count;
            // FileCount and BytesTotal are known before StartUpload, so ProgressDialog can show
            // the file count as it opens.
            BytesTotal += file.File.Length;
        }

        /// <summary>The names ("folder/name") held by more than one file in the same folder, case aside.</summary>
        public IList<string> GetDuplicateFilenames() =>
            queue.Select(f => (f.UploadFolder + "/" + f.UploadName).TrimStart('/'))
                .GroupBy(n => n, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToList();

        public void StartUpload()
        {
            var context = SynchronizationContext.Current ?? new SynchronizationContext();
            // A copy of the queue, so files added after this call are not uploaded by this run.
            var files = queue.ToList();
            Task.Run(() =>
            {
                try
                {
                    var created = Http.Json<JObject>("POST", environment + "/api/transfers", token, new
                    {
                        recipients, subject, message = body, notify, confirmation, days = Days, password, source = source.ToString(), clientVersion
                    });
                    string id = (string)created["id"];
                    var watch = Stopwatch.StartNew();
                    long reported = 0;
                    Action report = () =>
                    {
                        // Speed is the average since the create request answered: 5242880 bytes
                        // after 2000 ms gives 2621440 bytes/s. Math.Max avoids dividing by zero in
                        // the first millisecond.
                        long uploaded = BytesUploaded, total = BytesTotal, perSec = uploaded * 1000 / Math.Max(1, watch.ElapsedMilliseconds);
                        reported = watch.ElapsedMilliseconds;
                        // The values are copied into locals first, so each posted handler gets the
                        // numbers of its own report.
                        context.Post(_ => UploadProgress?.Invoke(uploaded, total, perSec), null);
                    };
                    BytesUploaded = 0;
                    foreach (var file in files)
                    {
                        Http.Upload($"{environment}/api/transfers/{id}/files?path={Uri.EscapeDataString(file.UploadFolder)}&name={Uri.EscapeDataString(file.UploadName)}", token, file.File.FullName, sent =>
                        {
                            BytesUploaded += sent;
                            // The upload callback runs once per block written, up to 64 KB. It
                            // reports only when 200 ms have passed since the last report, and each
                            // finished file reports once more.
                            if (watch.ElapsedMilliseconds - reported >= 200) report();
                        });
                        report();
                    }
                    var done = Http.Json<JObject>("POST", $"{environment}/api/transfers/{id}/complete", token);
                    // The completion reply must carry a recipients array; each entry gives an
                    // address and its download link.
                    var links = done["recipients"].ToObject<List<TransferRecipient>>();
                    context.Post(_ => UploadComplete?.Invoke((string)done["id"], (string)done["url"], links), null);
                }
                catch (Exception ex)
                {
                    // Any failure in the create, an upload or the completion ends the run and
                    // reaches the handler as the exception thrown; this is a ServiceException when
                    // the service answered with an error status.
                    context.Post(_ => UploadException?.Invoke(ex), null);
                }
            });
        }
    }
}
