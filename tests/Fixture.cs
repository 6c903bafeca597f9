using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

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
            string path = request.RequestUri.AbsoluteUri; if (path.StartsWith(Licensing.BaseUrl, StringComparison.Ordinal)) path = path.Substring(Licensing.BaseUrl.Length);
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

    /// <summary>
    /// The test's own publisher: an Ed25519 key made for this run and a payload key. Neither is
    /// known to the product.
    /// </summary>
    sealed class Publisher {
        public readonly Ed25519PrivateKeyParameters Key = new Ed25519PrivateKeyParameters(new SecureRandom());
        public readonly byte[] PayloadKey = new byte[32];
        public byte[] Public { get { return Key.GeneratePublicKey().GetEncoded(); } }
        public Publisher() { new Random().NextBytes(PayloadKey); }

        /// <summary>
        /// Answers the payload-key and client-config requests as the service does for a licensed session.
        /// </summary>
        public void Serve(Api api) {
            api.Routes["/releases/payload-key"] = request => Api.Reply(200, new { version = Uri.UnescapeDataString(Regex.Match(request.RequestUri.Query, "version=([^&]*)").Groups[1].Value), payload_key = Convert.ToBase64String(PayloadKey) });
            api.Routes["/client-config"] = request => Api.Reply(200, new { client_build = "build-7" });
        }

        public static object Call(string step, params object[] args) {
            try { return typeof(Licensing).Assembly.GetType("COTwinBot.SupervisorProgram").GetMethod(step, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
            catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); throw; }
        }

        static string Sha256(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// Lays a version's files as a package holds them: the bot-app stand-in, COTwinBot.Local.dll,
        /// payload.bin and a payload manifest under PayloadKey.
        /// </summary>
        public void Lay(string folder, string version) {
            Directory.CreateDirectory(folder);
            foreach (var name in new[] { "COTwinBot.App.exe", "COTwinBot.Local.dll" }) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(folder, name), true);
            File.WriteAllBytes(Path.Combine(folder, "payload.bin"), Encoding.UTF8.GetBytes("payload " + version));
            var manifest = new Dictionary<string, object> { { "version", version }, { "files", new[] { "COTwinBot.App.exe", "COTwinBot.Local.dll", "payload.bin" }.ToDictionary(name => name, name => (object)Sha256(File.ReadAllBytes(Path.Combine(folder, name)))) } };
            using (var hmac = new HMACSHA256(PayloadKey)) manifest["hmac"] = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(Json.Canonical(manifest))));
            File.WriteAllText(Path.Combine(folder, "payload-manifest.json"), Json.Encode(manifest));
        }

        /// <summary>
        /// A package zip for the version; `folder` changes the files and `archive` the zip before it is signed.
        /// </summary>
        public string Zip(string root, string version, Action<string> folder = null, Action<ZipArchive> archive = null) {
            string files = Path.Combine(root, "build-" + Guid.NewGuid().ToString("N")), zip = Path.Combine(root, "package-" + version + "-" + Guid.NewGuid().ToString("N") + ".zip");
            Lay(files, version);
            File.WriteAllText(Path.Combine(files, "package-info.json"), Json.Encode(new { version = version, state_schema = 1 }));
            if (folder != null) folder(files);
            ZipFile.CreateFromDirectory(files, zip);
            if (archive != null) using (var open = ZipFile.Open(zip, ZipArchiveMode.Update)) archive(open);
            return zip;
        }

        /// <summary>
        /// The release artifact (or seed envelope) for the zip, its manifest signed with Key.
        /// </summary>
        public Dictionary<string, object> Sign(string zip, string version, Action<Dictionary<string, object>> change = null) {
            byte[] bytes = File.ReadAllBytes(zip); string name = Path.GetFileName(zip), hash = Sha256(bytes);
            var manifest = new Dictionary<string, object> { { "schema_version", 1 }, { "product_slug", "auto-conquer" }, { "platform", "windows" }, { "architecture", "x86_64" }, { "version", version }, { "file_name", name }, { "sha256", hash }, { "size_bytes", (long)bytes.Length } };
            var artifact = new Dictionary<string, object> { { "id", Guid.NewGuid().ToString() }, { "file_name", name }, { "sha256", hash }, { "size_bytes", (long)bytes.Length }, { "signing_key_id", Artifact.KeyId }, { "key_id", Artifact.KeyId }, { "manifest", manifest } };
            if (change != null) change(artifact);
            var signer = new Ed25519Signer(); signer.Init(true, Key);
            byte[] signed = Encoding.UTF8.GetBytes(Json.Canonical(manifest)); signer.BlockUpdate(signed, 0, signed.Length);
            artifact["signature"] = Convert.ToBase64String(signer.GenerateSignature());
            return artifact;
        }
    }
}
