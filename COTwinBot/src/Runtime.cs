using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace COTwinBot {
    /// <summary>
    /// The client facts posted for a download grant, the same values as the release query.
    /// </summary>
    public sealed class ClientContext {
        public readonly string platform = "windows";
        public readonly string architecture = "x86_64";
        public readonly int launcher_protocol = SupervisorProgram.LauncherProtocol;
    }

    public static class PayloadCrypto {
        internal static string Sha256(string path) {
            using (var file = File.OpenRead(path)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Checks payload-manifest.json: its HMAC under the payload key, its version and the SHA-256
        /// of every file it lists. Nothing is decrypted.
        /// </summary>
        public static Dictionary<string,object> Verify(string directory, byte[] key, string version) {
            var manifest=Json.Object(File.ReadAllText(Path.Combine(directory,"payload-manifest.json")));
            var signed=new Dictionary<string,object>(manifest); signed.Remove("hmac");
            byte[] expected; try { expected=Convert.FromBase64String(Json.Str(manifest,"hmac")); } catch(FormatException) { throw new InvalidDataException("Invalid payload manifest."); }
            byte[] actual; using (var hmac=new HMACSHA256(key)) actual=hmac.ComputeHash(Encoding.UTF8.GetBytes(Json.Canonical(signed)));
            // Every byte is compared, so the time taken does not tell where a mismatch is.
            int difference=expected.Length^actual.Length;
            for (int i=0;i<Math.Min(expected.Length,actual.Length);i++) difference|=expected[i]^actual[i];
            if (difference!=0) throw new InvalidDataException("Payload manifest authentication failed.");
            if (Json.Str(manifest,"version")!=version) throw new InvalidDataException("Payload manifest version mismatch.");
            var files=manifest["files"] as Dictionary<string,object>;
            if (files==null || !new[] { "payload.bin", "COTwinBot.App.exe", "COTwinBot.Local.dll" }.All(files.ContainsKey)) throw new InvalidDataException("Payload manifest is incomplete.");
            foreach (var name in files.Keys) {
                string path=Path.Combine(directory,name);
                if (!File.Exists(path) || Sha256(path)!=Json.Str(files,name)) throw new InvalidDataException("Payload file does not match its manifest: "+name);
            }
            return manifest;
        }

        public static string ValidateClientConfiguration(Dictionary<string,object> response) {
            string build=Json.Str(response,"client_build");
            if (!Regex.IsMatch(build,@"^[A-Za-z0-9._-]{1,64}\z")) throw new InvalidDataException("Invalid client configuration.");
            return build;
        }
    }

    public static class ProcessRuntime {
        static string originalRoot;
        static string Own { get { return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location); } }

        /// <summary>
        /// Where the launcher was first started: State.Migrate finds the legacy folders there.
        /// </summary>
        public static string OriginalRoot { get { return originalRoot ?? Own; } }

        /// <summary>
        /// The launcher runs from its copy in home/launcher. Started anywhere else, it copies itself
        /// there, starts the copy and returns true.
        /// </summary>
        public static bool TryRelaunch(ref string[] args, string home) {
            string launcher=Path.Combine(home,"launcher"), own=Own;
            if (String.Equals(Path.GetFullPath(own).TrimEnd(Path.DirectorySeparatorChar),Path.GetFullPath(launcher).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)) {
                if (args.Length>=2 && args[0]=="--original-root") { originalRoot=args[1]; args=args.Skip(2).ToArray(); }
                return false;
            }
            var entry=Assembly.GetEntryAssembly(); string exe=Path.GetFileName(entry.Location);
            var files=new List<string> { exe, exe+".config" };
            files.AddRange(entry.GetReferencedAssemblies().Select(name => name.Name+".dll"));
            foreach (string file in files) if (File.Exists(Path.Combine(own,file))) Store.CopyAtomic(Path.Combine(own,file),Path.Combine(launcher,file));
            string arguments="--original-root "+Store.Quote(own)+String.Concat(args.Select(arg => " "+Store.Quote(arg)));
            using (Process.Start(new ProcessStartInfo(Path.Combine(launcher,exe),arguments) { UseShellExecute=false })) { }
            return true;
        }

        /// <summary>
        /// Starts COTwinBot.App.exe only while it still has the SHA-256 that the verified manifest
        /// lists; the file stays open until the process is started.
        /// </summary>
        public static Process StartHost(string directory, string arguments, Dictionary<string,object> manifest) {
            string path=Path.Combine(directory,"COTwinBot.App.exe");
            using (new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)) {
                if (PayloadCrypto.Sha256(path)!=Json.Str((Dictionary<string,object>)manifest["files"],"COTwinBot.App.exe")) throw new InvalidDataException("COTwinBot.App.exe changed after verification.");
                return Process.Start(new ProcessStartInfo(path,arguments) { UseShellExecute=false, WorkingDirectory=directory });
            }
        }
    }

    /// <summary>
    /// The launcher's end of LocalClient's pipe: one request and one reply a connection, granting
    /// leases while the session lasts.
    /// </summary>
    public sealed class LocalServer : IDisposable {
        readonly string pipe, run, capability;
        readonly Func<double> remaining;
        readonly object sync=new object();
        readonly List<Stream> open=new List<Stream>();
        NamedPipeServerStream listening;
        volatile bool revoked, stopped;
        public readonly string ContextPath;
        public byte[] PayloadKey { get; set; }
        public string ClientBuild { get; set; }
        public Func<TimeSpan?> LicenseRemaining { get; set; }
        public bool StartupReady { get; private set; }
        public bool UiExited { get; private set; }

        public LocalServer(string stateRoot, Func<double> remaining) {
            this.remaining=remaining;
            run=Guid.NewGuid().ToString("N");
            byte[] random=new byte[32]; using (var generator=RandomNumberGenerator.Create()) generator.GetBytes(random);
            capability=Convert.ToBase64String(random);
            pipe="COTwinBot-"+Guid.NewGuid().ToString("N");
            // LocalClient takes the state folder as the grandparent of this file.
            ContextPath=Path.Combine(stateRoot,"runtime","context-"+run+".bin");
            Store.Protect(ContextPath,new Dictionary<string,object> { {"pipe",pipe}, {"run",run}, {"capability",capability} });
            new Thread(Serve) { IsBackground=true, Name="LocalServer" }.Start();
        }

        void Serve() {
            while (!stopped) {
                NamedPipeServerStream connection;
                lock (sync) { if (stopped) return; connection=listening=new NamedPipeServerStream(pipe,PipeDirection.InOut,NamedPipeServerStream.MaxAllowedServerInstances,PipeTransmissionMode.Byte,PipeOptions.Asynchronous); }
                try { connection.WaitForConnection(); }
                catch { connection.Dispose(); continue; }
                lock (sync) { listening=null; if (stopped) { connection.Dispose(); return; } open.Add(connection); }
                ThreadPool.QueueUserWorkItem(delegate {
                    try { Wire.Write(connection,Answer(Wire.Read(connection,64*1024))); }
                    catch {}
                    finally { lock (sync) open.Remove(connection); connection.Dispose(); }
                });
            }
        }

        string Answer(string text) {
            var request=Json.Object(text);
            var reply=new Dictionary<string,object> { {"run",run}, {"seconds",0} };
            object value;
            if (!request.TryGetValue("run",out value) || value as string!=run || !request.TryGetValue("capability",out value) || value as string!=capability) return Json.Encode(reply);
            string role=request.TryGetValue("role",out value) ? value as string : null, status=request.TryGetValue("status",out value) ? value as string : null;
            double lease=request.TryGetValue("lease",out value) && value!=null ? Convert.ToDouble(value,CultureInfo.InvariantCulture) : LocalClient.LeaseSeconds;
            double seconds=revoked ? 0 : Math.Max(0,Math.Min(lease,remaining()));
            reply["seconds"]=seconds;
            var license=LicenseRemaining;
            if (license!=null) { TimeSpan? left=license(); reply["license_seconds"]=left.HasValue ? left.Value.TotalSeconds : -1; }
            if (seconds>0 && status=="startup_ready") StartupReady=true;
            if (role=="ui" && status=="exited") UiExited=true;
            byte[] key=PayloadKey;
            if (seconds>0 && key!=null && request.TryGetValue("secrets",out value) && value is bool && (bool)value) { reply["payload_key"]=Convert.ToBase64String(key); reply["client_build"]=ClientBuild; }
            return Json.Encode(reply);
        }

        public void Revoke() { revoked=true; }

        /// <summary>
        /// No client is granted time again: each one's watchdog ends it.
        /// </summary>
        public void StopChildren() {
            revoked=true; stopped=true;
            lock (sync) {
                if (listening!=null) listening.Dispose();
                foreach (var connection in open) connection.Dispose();
                open.Clear();
            }
        }

        public void Dispose() {
            StopChildren();
            try { File.Delete(ContextPath); } catch {}
        }
    }
}
