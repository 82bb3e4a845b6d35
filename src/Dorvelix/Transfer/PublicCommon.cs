using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Communication;
using DorvelixPublicCommon.Api.Dto.ResponseObjects;
using Dorvelix.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorvelixPublicCommon
{
    public static class PublicCommonConst
    {
        public enum Sources { Outlook, DorvelixOutlookConfigDev }
    }
}

namespace DorvelixPublicCommon.Api.Dto.ResponseObjects
{
    public class TransferRecipient
    {
        public string email { get; set; }
        public string downloadlink { get; set; }
    }

    /// <summary>What the service says of a signed-in account: its token and the account values.</summary>
    public class AccountInfo
    {
        public string token { get; set; }
        public string email { get; set; }
        public string companyLogo { get; set; }
        public string buttonsColor { get; set; }
        public bool enforcePassword { get; set; }
    }
}

namespace Communication
{
    /// <summary>A request the service refused, with the service's own words.</summary>
    public class ServiceException : Exception
    {
        public ServiceException(string message) : base(message) { }
    }

    /// <summary>
    /// The transfer service's HTTP and JSON calls. Every request names CommonSource in the
    /// X-Dorvelix-Source header and, when signed in, carries the token as a bearer token.
    /// </summary>
    public static class Http
    {
        public static DorvelixPublicCommon.PublicCommonConst.Sources CommonSource { get; set; }

        static HttpWebRequest Request(string method, string url, string token)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Headers["X-Dorvelix-Source"] = CommonSource.ToString();
            if (token != null) request.Headers["Authorization"] = "Bearer " + token;
            return request;
        }

        public static T Json<T>(string method, string url, string token, object body = null)
        {
            var request = Request(method, url, token);
            if (method != "GET")
            {
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body ?? new object()));
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            return JsonConvert.DeserializeObject<T>(Read(request));
        }

        /// <summary>Streams a file to the service, telling progress of each block sent.</summary>
        public static void Upload(string url, string token, string fileName, Action<long> progress)
        {
            var request = Request("PUT", url, token);
            request.AllowWriteStreamBuffering = false;
            request.Timeout = request.ReadWriteTimeout = Timeout.Infinite;
            request.ContentType = "application/octet-stream";
            using (var file = File.OpenRead(fileName))
            {
                request.ContentLength = file.Length;
                using (var stream = request.GetRequestStream())
                {
                    var buffer = new byte[64 * 1024];
                    int read;
                    while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        stream.Write(buffer, 0, read);
                        progress(read);
                    }
                }
            }
            Read(request);
        }

        static string Read(HttpWebRequest request)
        {
            try
            {
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response)
            {
                string message = null;
                using (var reader = new StreamReader(response.GetResponseStream()))
                    try { message = (string)JObject.Parse(reader.ReadToEnd())["message"]; } catch (JsonException) { }
                throw new ServiceException(message ?? $"The Dorvelix service answered {(int)response.StatusCode} {response.StatusDescription}.");
            }
        }
    }
}

namespace Dorvelix
{
    public static class Authenticator
    {
        public const string ProductionUrl = "https://www.dorvelix.example";

        /// <summary>The service's base address: DORVELIX_SERVICE_URL when set, else production.</summary>
        public static string GetEnvironment()
        {
            var url = Environment.GetEnvironmentVariable("DORVELIX_SERVICE_URL");
            return (string.IsNullOrEmpty(url) ? ProductionUrl : url).TrimEnd('/');
        }

        /// <summary>Signs in; a refusal throws a ServiceException with the service's message.</summary>
        public static AccountInfo SignIn(string email, string password) =>
            Http.Json<AccountInfo>("POST", GetEnvironment() + "/api/signin", null, new { email, password });

        /// <summary>The account of a stored token, or null when the service no longer accepts it or can't be reached.</summary>
        public static AccountInfo CheckToken(string token)
        {
            try { return Http.Json<AccountInfo>("GET", GetEnvironment() + "/api/account", token); }
            catch (Exception ex)
            {
                log.WriteLine("Stored sign-in not accepted: " + ex.Message);
                return null;
            }
        }
    }
}
