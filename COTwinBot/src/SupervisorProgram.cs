/*
 * Runs a per-user, single-instance launcher that activates and validates a license, installs
 * verified updates and then starts and watches a payload host process. Main creates the launcher
 * window and, once it is shown, runs RunMain on a thread-pool thread. RunMain parses arguments and
 * takes a per-user mutex. Run loops until the license opens. RunAuthorized installs an optional
 * seed package and repeats update checks until the window lets it proceed. RunPayload starts the
 * chosen version and can fall back once to the previous one. The static window carries status,
 * user input and cancellation through IsClosing, and license.Deadline is polled throughout so an
 * expired session stops the work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace COTwinBot {
    internal static class SupervisorProgram {
        /// <summary>
        /// Sent as launcher_protocol in every latest-release query built by CheckForUpdates.
        /// </summary>
        internal const int LauncherProtocol = 2;
        /// <summary>
        /// Assigned once in Main before any worker starts, but every helper still checks it for
        /// null before use.
        /// </summary>
        static LauncherWindow window;

        /// <summary>
        /// Sets the process's explicit AppUserModelID. Main calls it before creating any window.
        /// </summary>
        [DllImport("shell32.dll", CharSet=CharSet.Unicode)]
        static extern int SetCurrentProcessExplicitAppUserModelID(string id);

        /// <summary>
        /// Does nothing while window is null, so worker code can report status without checking
        /// first.
        /// </summary>
        static void Status(string message, bool busy=false, bool error=false, int percent=-1) {
            if (window != null) window.SetStatus(message, busy, error, percent);
        }

        /// <summary>
        /// Only these four exception types pass their own message to the user. Any other exception
        /// is replaced by the fixed generic text.
        /// </summary>
        static string SafeMessage(Exception error) {
            if (error is ServiceError || error is InvalidDataException || error is ArgumentException || error is InvalidOperationException) return error.Message;
            return "Could not complete the operation. Check the installation, network and Windows profile permissions.";
        }

        /// <summary>
        /// Example: with version 1.2.0 the host runs from home\versions\1.2.0 with arguments
        /// "--state-root &lt;quoted home\state&gt; --context &lt;quoted ContextPath&gt;", and "
        /// --no-reader" is appended when noReader is set.
        /// </summary>
        static Process Start(string home, string version, LocalServer server, bool noReader, Dictionary<string,object> manifest) {
            string directory=Path.Combine(home,"versions",version);
            string arguments="--state-root "+Store.Quote(Path.Combine(home,"state"))+" --context "+Store.Quote(server.ContextPath)+(noReader ? " --no-reader" : "");
            return ProcessRuntime.StartHost(directory, arguments, manifest);
        }

        /// <summary>
        /// Bundles the 32-byte payload key, the client build string returned by
        /// ValidateClientConfiguration, and the manifest returned by PayloadCrypto.Verify for one
        /// start attempt.
        /// </summary>
        sealed class RuntimeSecrets { public byte[] Key; public string ClientBuild; public Dictionary<string,object> Manifest; }

        /// <summary>
        /// Rejects a response naming a different version, a payload_key that is not Base64, and a
        /// decoded key that is not exactly 32 bytes. Each case throws InvalidDataException, so
        /// SafeMessage shows its text.
        /// </summary>
        static byte[] PayloadKey(string version, Licensing license) {
            var response=license.Authorized("/releases/payload-key?version="+Uri.EscapeDataString(version)+"&platform=windows&architecture=x86_64", null);
            if (Json.Str(response,"version")!=version) throw new InvalidDataException("Payload key response does not match the requested version.");
            byte[] key; try { key=Convert.FromBase64String(Json.Str(response,"payload_key")); } catch(FormatException) { throw new InvalidDataException("Invalid payload key."); }
            if (key.Length!=32) throw new InvalidDataException("Invalid payload key.");
            return key;
        }

        /// <summary>
        /// The key is fetched before the installed directory is verified, and the client
        /// configuration is requested only after verification succeeds. This method does not clear
        /// the key; RunPayload's finally block does.
        /// </summary>
        static RuntimeSecrets Secrets(string home, string version, Licensing license) {
            byte[] key=PayloadKey(version, license);
            var manifest=PayloadCrypto.Verify(Path.Combine(home,"versions",version), key, version);
            var configuration=license.Authorized("/client-config?version="+Uri.EscapeDataString(version)+"&platform=windows&architecture=x86_64", null);
            return new RuntimeSecrets{ Key=key, ClientBuild=PayloadCrypto.ValidateClientConfiguration(configuration), Manifest=manifest };
        }

        /// <summary>
        /// Polls every 100 ms for up to 45 seconds. Expiry throws, closing cancels, readiness wins
        /// over an exited child in the same tick, and an exited child returns false straight away.
        /// </summary>
        static bool AwaitStartup(Process child, LocalServer server, Licensing license) {
            var watch=Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds<45) {
                if (license.Deadline.Remaining<=0) throw new ServiceError("SESSION_EXPIRED");
                if (window!=null && window.IsClosing) throw new OperationCanceledException();
                if (server.StartupReady) return true;
                if (child.HasExited) return false;
                Thread.Sleep(100);
            }
            return false;
        }

        [STAThread]
        static int Main(string[] args) {
            try {
                string home=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"COTwinBot");
                if (ProcessRuntime.TryRelaunch(ref args, home)) return 0;
            } catch(Exception error) { MessageBox.Show(SafeMessage(error),"CO TwinBot",MessageBoxButtons.OK,MessageBoxIcon.Error); return 1; }
            SetCurrentProcessExplicitAppUserModelID("COTwinBot");
            Application.EnableVisualStyles();
            // Restricts ServicePointManager-based connections to TLS 1.2 for the rest of the
            // process.
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
            window=new LauncherWindow();
            // The work runs off the UI thread because it blocks on WaitForKey, WaitForAction and
            // Thread.Sleep. Finish runs whether the work succeeds, fails or is cancelled.
            window.Shown+=delegate {
                ThreadPool.QueueUserWorkItem(delegate {
                    try { RunMain(args); }
                    catch(OperationCanceledException) {}
                    catch(Exception error) { Status(SafeMessage(error),false,true); }
                    finally { window.Finish(); }
                });
            };
            Application.Run(window);
            // Returns 0 even when the background work ended with an error status.
            return 0;
        }

        static void RunMain(string[] args) {
            try {
                string home=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"COTwinBot");
                string seed=null, envelope=null; bool noReader=false;
                // "--seed" consumes the next two values. The check i+2<args.Length makes sure both
                // exist. Example: {"--seed","a.zip","e.json"} sets seed and envelope and leaves i
                // at 2. An unknown token, or "--seed" with fewer than two values after it, throws
                // ArgumentException.
                for (int i=0;i<args.Length;i++) {
                    if (args[i]=="--no-reader") noReader=true;
                    else if (args[i]=="--seed" && i+2<args.Length) { seed=Path.GetFullPath(args[++i]); envelope=Path.GetFullPath(args[++i]); }
                    else throw new ArgumentException("Allowed arguments: --no-reader or --seed ZIP ENVELOPE.");
                }
                bool created;
                var mutexSecurity = new MutexSecurity();
                // Turns off inherited rules and drops them, so the single rule added next grants
                // Store.User the only access.
                mutexSecurity.SetAccessRuleProtection(true,false);
                mutexSecurity.AddAccessRule(new MutexAccessRule(Store.User,MutexRights.FullControl,AccessControlType.Allow));
                // The Global prefix makes the name visible across sessions. Adding
                // Store.User.Value scopes it to one user.
                using (Mutex mutex = new Mutex(false,"Global\\COTwinBot-"+Store.User.Value,out created,mutexSecurity)) {
                    // created is reused to mean "this process now owns the mutex". An abandoned
                    // mutex counts as acquired.
                    try { created=mutex.WaitOne(0,false); } catch(AbandonedMutexException) { created=true; }
                    if (!created) throw new InvalidOperationException("CO TwinBot is already running in this profile.");
                    // ReleaseMutex is reached only after ownership was acquired on this thread.
                    try { Run(home,seed,envelope,noReader); } finally { mutex.ReleaseMutex(); }
                }
            } catch(OperationCanceledException) { throw; } catch(Exception error) { Status(SafeMessage(error),false,true); }
        }

        static void Run(string home, string seed, string envelope, bool noReader) {
            // Restrict runs before the legacy adoption and migration steps write anything under
            // home.
            Directory.CreateDirectory(home); Store.Restrict(home,true);
            string state=Path.Combine(home,"state");
            State.AdoptLegacyHome(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AutoConquer"),state);
            State.Migrate(ProcessRuntime.OriginalRoot,state);
            string channel="stable";
            string launcherConfiguration=Path.Combine(state,"config/launcher.json");
            // The channel defaults to stable when no config file exists. A config file without a
            // valid stable or beta channel fails the check below.
            if (File.Exists(launcherConfiguration)) { var document=Json.Object(File.ReadAllText(launcherConfiguration)); channel=Json.Str(document,"channel"); }
            if (channel!="stable" && channel!="beta") throw new InvalidDataException("Allowed channels: stable or beta.");

            var credentials=State.Credentials(state);
            string diagnosticPath=Path.Combine(state,"logs","licensing.log");
            Action<string> diagnostics=delegate(string line) {
                try { File.AppendAllText(diagnosticPath,DateTime.UtcNow.ToString("o")+" "+line+Environment.NewLine); } catch {}
            };
            // The Licensing instance lives through the whole authorized run and is disposed only
            // after RunAuthorized returns.
            using (Licensing api=new Licensing(credentials,null,null,diagnostics)) {
                bool needsKey=!credentials.ContainsKey("activation_secret");
                if (needsKey) Status("Enter your license key to activate.");
                // A failed activation shows its error and asks for a key again. A successful Open
                // breaks out of the loop. An expired, blocked or revoked license forces a new key
                // entry, and any other ServiceError propagates.
                while (true) {
                    if (needsKey) {
                        string entered=window.WaitForKey();
                        try {
                            Status("Activating license...",true);
                            api.Activate(entered,Environment.MachineName);
                            // The credentials are written to installation.bin only after Activate
                            // succeeds.
                            Store.Protect(Path.Combine(state,"installation.bin"),credentials);
                        } catch(OperationCanceledException) { throw; } catch(Exception error) { Status(SafeMessage(error),false,true); continue; }
                    }
                    // Open runs on every pass, including straight after a successful activation.
                    try { Status("Validating license...",true); api.Open(); break; }
                    catch(ServiceError serviceError) {
                        Status(serviceError.Message,false,true);
                        if (serviceError.Code!="LICENSE_EXPIRED" && serviceError.Code!="LICENSE_BLOCKED" && serviceError.Code!="INSTALLATION_REVOKED") throw;
                        needsKey=true;
                    }
                }
                window.LicenseActive(api);
                RunAuthorized(home,seed,envelope,noReader,channel,api);
            }
        }

        static void RunAuthorized(string home, string seed, string envelope, bool noReader, string channel, Licensing license) {
            Status("Checking for updates...",true);
            string current=State.Current(home);
            string selected=current;
            string minimum=null;
            // Each run gets its own GUID-named staging directory. Downloads, extraction and
            // displaced version folders all go there.
            string staging=Path.Combine(home,"staging",Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try {
                // Example: with current 1.4.0, a seed envelope declaring 1.5.0 is prepared and
                // selected, while one declaring 1.3.0 is ignored and 1.4.0 stays selected.
                if (seed!=null) {
                    var offline=Json.Object(File.ReadAllText(envelope));
                    var offlineManifest=(Dictionary<string,object>)offline["manifest"];
                    var candidate=new Artifact(offline,Json.Str(offlineManifest,"version"),true);
                    if (current==null || new SemVersion(candidate.Version).CompareTo(new SemVersion(current))>0) selected=Prepare(home,staging,seed,candidate,license);
                }

                bool started;
                // The loop repeats while WaitForAction returns false. started tells the window
                // whether the last check succeeded. Errors only end the loop when there is no
                // window or the session has expired.
                do {
                    started=false;
                    try {
                        Status("Checking for updates...",true);
                        selected=CheckForUpdates(home,staging,selected,channel,license,out minimum);
                        started=true;
                        Status("Up to date — version "+selected+". Ready to start.",false,false,100);
                    } catch(OperationCanceledException) { throw; } catch(Exception error) {
                        if (window==null || license.Deadline.Remaining<=0) throw;
                        Status(SafeMessage(error),false,true);
                    }
                } while (window!=null && !window.WaitForAction(license,started));
                Status("Starting bot...",true);
                // When no update was installed, the fallback is State.Previous. Otherwise it is
                // the version being replaced. Example: current 1.4.0 updated to 1.5.0 gives
                // previous 1.4.0.
                RunPayload(home,selected,selected==current ? State.Previous(home) : current,minimum,noReader,license);
                if (window!=null) window.CloseAfterBot();
            } finally { license.Logout(); }
        }

        static string CheckForUpdates(string home, string staging, string selected, string channel, Licensing license, out string minimum) {
            minimum=null;
            if (window!=null && window.IsClosing) throw new OperationCanceledException();
            // A missing installed version is reported to the server as 0.0.0.
            var query="/releases/latest?platform=windows&architecture=x86_64&current_version="+Uri.EscapeDataString(selected??"0.0.0")+"&channel="+channel+"&launcher_protocol="+LauncherProtocol;
            var response=license.Authorized(query,null);
            bool available=Json.Bool(response,"update_available"), required=Json.Bool(response,"update_required");
            object minObject;
            // minimum_version is optional. When present it must be a string that parses as a
            // SemVersion; the parsed object is discarded.
            if (response.TryGetValue("minimum_version",out minObject) && minObject!=null) {
                minimum=minObject as string; if (minimum==null) throw new InvalidDataException("Invalid minimum version.");
                new SemVersion(minimum);
            }
            if (response["latest_version"]!=null) {
                string latest=Json.Str(response,"latest_version"); new SemVersion(latest);
                // CheckSequence checks the publication sequence first, but State.Sequence records
                // it only after the artifact description has been parsed.
                long sequence=Json.Int(response,"publication_sequence"); State.CheckSequence(home,channel,sequence);
                Artifact artifact=new Artifact((Dictionary<string,object>)response["artifact"],latest,false);
                State.Sequence(home,channel,sequence);
                bool downloaded=false;
                if (available || required || selected==null) {
                    if (selected==null || new SemVersion(latest).CompareTo(new SemVersion(selected))>0) {
                        string zip=Path.Combine(staging,artifact.FileName);
                        Status("Downloading update "+artifact.Version+"...",true,false,0);
                        Packages.DownloadWithProgress(license,artifact,zip,delegate(int p){ Status("Downloading update "+artifact.Version+"... "+p+"%",true,false,p); });
                        selected=Prepare(home,staging,zip,artifact,license);
                        downloaded=true;
                    }
                }
                if (!downloaded && required && !State.Compatible(selected,minimum)) throw new InvalidDataException("Install the minimum required version before starting.");
            } else if (available || required) throw new InvalidDataException("Inconsistent release response.");
            if (selected==null) throw new InvalidOperationException("No installed version or published release is available for this channel. Ask the administrator to publish a release or provide a signed package.");
            // Applies even after a successful download, so the prepared version must itself meet
            // the minimum.
            if (!State.Compatible(selected,minimum)) throw new InvalidDataException("Installed version is below the minimum required version.");
            return selected;
        }

        /// <summary>
        /// Order matters. The zip is verified before extraction, metadata must match the version
        /// and state_schema 1, and the payload is decrypted-key verified before anything is moved
        /// into versions. The key is cleared straight after use.
        /// </summary>
        static string Prepare(string home, string staging, string zip, Artifact artifact, Licensing license) {
            Status("Verifying and installing update "+artifact.Version+"...",true);
            artifact.VerifyFile(zip);
            string payload=Path.Combine(staging,"payload-"+Guid.NewGuid().ToString("N"));
            // Extraction continues only while the session is valid and the window is not closing.
            Packages.Extract(zip,payload,delegate { return license.Deadline.Remaining>0 && (window==null || !window.IsClosing); });
            var info=Json.Object(File.ReadAllText(Path.Combine(payload,"package-info.json")));
            if (Json.Str(info,"version")!=artifact.Version || Json.Int(info,"state_schema")!=1) throw new InvalidDataException("Incompatible package metadata.");
            byte[] key=PayloadKey(artifact.Version,license);
            try { PayloadCrypto.Verify(payload,key,artifact.Version); } finally { Array.Clear(key,0,key.Length); }
            string target=Path.Combine(home,"versions",artifact.Version);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // An existing folder for this version is moved into staging rather than deleted. The
            // one in use as current is never replaced.
            if (Directory.Exists(target)) {
                if (State.Current(home)==artifact.Version) throw new IOException("Current version cannot be replaced.");
                Directory.Move(target,Path.Combine(staging,"prior-attempt-"+Guid.NewGuid().ToString("N")));
            }
            Directory.Move(payload,target);
            return artifact.Version;
        }

        static void RunPayload(string home, string selected, string previous, string minimum, bool noReader, Licensing license) {
            bool fellBack=false;
            string stateRoot=Path.Combine(home,"state");
            while (true) {
                // A new LocalServer is created for each attempt, including a fallback, and is
                // disposed when the attempt ends.
                using (var server=new LocalServer(stateRoot, delegate { return license.Deadline.Remaining; })) {
                    Process child=null;
                    try {
                        bool ready=false;
                        string failureDetail=null;
                        ProcessDiagnostics.Write(stateRoot,"supervisor","payload_start version="+selected+" no_reader="+noReader);
                        try {
                            var secrets=Secrets(home,selected,license);
                            // The key stays on the server for the child's use, and the finally
                            // block at the end zeroes it.
                            server.PayloadKey=secrets.Key; server.ClientBuild=secrets.ClientBuild;
                            server.LicenseRemaining=delegate { return license.LicenseRemaining; };
                            child=Start(home,selected,server,noReader,secrets.Manifest);
                            ProcessDiagnostics.Write(stateRoot,"supervisor","apphost_pid="+child.Id);
                            ready=AwaitStartup(child,server,license);
                        } catch(OperationCanceledException) { throw; }
                        catch(ServiceError) { throw; }
                        catch(Exception error) {
                            ProcessDiagnostics.Failure(stateRoot,"supervisor","payload_start",error);
                            if (license.Deadline.Remaining<=0) throw new ServiceError("SESSION_EXPIRED");
                            if (error is InvalidDataException) failureDetail=error.Message;
                        }
                        if (!ready) {
                            // Precedence: a package rejection comes first, then no process, then
                            // an exited process with its code, and otherwise the 45-second
                            // timeout.
                            string detail=failureDetail!=null?"package_rejected: "+failureDetail:child==null?"process_not_started":child.HasExited?"exit="+ProcessDiagnostics.ExitCode(child.ExitCode):"startup_timeout_seconds=45";
                            ProcessDiagnostics.Write(stateRoot,"supervisor","startup_failed version="+selected+" "+detail);
                            server.StopChildren(); if (child!=null && !child.HasExited) { try { child.Kill(); child.WaitForExit(2000); } catch {} }
                            // Falls back at most once (fellBack becomes true), and only to a
                            // different previous version that meets the minimum while the session
                            // is still valid.
                            if (!fellBack && previous!=selected && State.Compatible(previous,minimum) && license.Deadline.Remaining>0) { selected=previous; fellBack=true; continue; }
                            throw new InvalidOperationException("Bot startup was not confirmed. "+detail+". Logs: "+Path.Combine(stateRoot,"logs"));
                        }
                        // The version is committed only after the host confirmed startup. previous
                        // is dropped when it equals the running version.
                        State.Commit(home,selected,previous==selected ? null : previous);
                        Status("Bot running — version "+selected+".",false,false,100);
                        if (window!=null) window.HideForBot();
                        while (!child.HasExited && !server.UiExited && license.Deadline.Remaining>0 && (window==null || !window.IsClosing)) Thread.Sleep(100);
                        ProcessDiagnostics.Write(stateRoot,"supervisor","payload_stop_observed version="+selected+" app_exited="+child.HasExited+" ui_exited="+server.UiExited+" session_expired="+(license.Deadline.Remaining<=0)+" launcher_closing="+(window!=null && window.IsClosing)+(child.HasExited?" exit="+ProcessDiagnostics.ExitCode(child.ExitCode):""));
                        // Revoke runs before the children are stopped. Expiry is checked next, so
                        // an expired session reports license.Failure if it is set.
                        server.Revoke(); server.StopChildren();
                        if (license.Deadline.Remaining<=0) throw new InvalidOperationException(license.Failure??"Authorized session expired. Bot stopped; reopen to validate online.");
                        if (window!=null && window.IsClosing) break;
                        // Waits up to 3 seconds so an exit code can be read for the check below.
                        if (!child.HasExited) child.WaitForExit(3000);
                        // A nonzero exit falls back once to a compatible, different previous
                        // version. A clean exit shuts the launcher down.
                        if (child.HasExited && child.ExitCode!=0) {
                            if (!fellBack && previous!=selected && State.Compatible(previous,minimum)) { selected=previous; fellBack=true; continue; }
                            throw new InvalidOperationException("Bot exited with an error. Version "+selected+", code "+ProcessDiagnostics.ExitCode(child.ExitCode)+". Logs: "+Path.Combine(stateRoot,"logs"));
                        }
                        Status("Bot closed. Shutting down CO TwinBot.",false,false,-1);
                        break;
                    } finally { server.StopChildren(); if (child!=null) { try { if (!child.HasExited) { child.Kill(); child.WaitForExit(2000); } } catch {} child.Dispose(); } if (server.PayloadKey!=null) Array.Clear(server.PayloadKey,0,server.PayloadKey.Length); }
                }
            }
        }
    }
}
