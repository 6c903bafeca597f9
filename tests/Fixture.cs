using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace COTwinBot.Tests {
    sealed class Clock : IClock { public double Seconds { get; set; } }

    sealed class Temp : IDisposable {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cotwinbot-" + Guid.NewGuid().ToString("N"));
        public Temp() { Directory.CreateDirectory(Path); }
        public string File(string relative, string text) { string path = System.IO.Path.Combine(Path, relative); Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)); System.IO.File.WriteAllText(path, text); return path; }
        public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
    }

    /// <summary>
    /// The test's side of the licensing API: each request goes to the route whose path prefix it
    /// starts with, and is recorded.
    /// </summary>
    sealed class Api : HttpMessageHandler {
        public readonly Dictionary<string, Func<HttpRequestMessage, HttpResponseMessage>> Routes = new Dictionary<string, Func<HttpRequestMessage, HttpResponseMessage>>();
        public readonly List<string> Requests = new List<string>();
        public readonly List<string> Bodies = new List<string>();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) {
            string path = request.RequestUri.PathAndQuery.Substring(new Uri(Licensing.BaseUrl).AbsolutePath.TrimEnd('/').Length);
            lock (Requests) { Requests.Add(request.Method + " " + path); Bodies.Add(request.Content == null ? null : request.Content.ReadAsStringAsync().Result); }
            foreach (var route in Routes) if (path.StartsWith(route.Key, StringComparison.Ordinal)) return Task.FromResult(route.Value(request));
            return Task.FromResult(Reply(404, new { error = new { code = "NOT_FOUND" } }));
        }
        public static HttpResponseMessage Reply(int status, object body) { return Text(status, Json.Encode(body)); }
        public static HttpResponseMessage Text(int status, string body) { return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, "application/json") }; }
        public int Count(string prefix) { lock (Requests) return Requests.FindAll(r => r.StartsWith(prefix, StringComparison.Ordinal)).Count; }

        /// <summary>
        /// A session answer lasting `seconds` by the server's clock; the licence itself does not expire.
        /// </summary>
        public static Dictionary<string, object> Session(double seconds = 600) {
            var now = DateTimeOffset.UtcNow;
            return new Dictionary<string, object> {
                { "product_slug", "auto-conquer" }, { "activation_id", Guid.NewGuid().ToString() }, { "session_token", "token-" + Guid.NewGuid().ToString("N") },
                { "server_time", now.ToString("yyyy-MM-ddTHH:mm:ssZ") }, { "session_expires_at", now.AddSeconds(seconds).ToString("yyyy-MM-ddTHH:mm:ssZ") },
                { "expires_at", null }, { "heartbeat_interval_seconds", 120 } };
        }

        /// <summary>
        /// A Licensing with an open session, as the launcher has once the licence is validated.
        /// </summary>
        public Licensing Open(out Dictionary<string, object> credentials, IClock clock = null) {
            credentials = new Dictionary<string, object> { { "installation_id", Guid.NewGuid().ToString() }, { "activation_secret", "secret" } };
            if (!Routes.ContainsKey("/sessions")) Routes["/sessions"] = request => Reply(200, Session());
            var license = new Licensing(credentials, this, clock);
            license.Open();
            return license;
        }
    }
}
