using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace COTwinBot {
 public sealed class LocalClient : IDisposable {
  public const double LeaseSeconds = 30.0;
  readonly string pipe, run, capability, role; readonly object sync = new object(); readonly Stopwatch clock = Stopwatch.StartNew();
  double deadline, lastPoll, lastSuccess; int failures; string status = "running", state; int polling; readonly Timer timer;
  public bool StartupAcknowledged { get; private set; }
  /// <summary>
  /// A negative license sample is reported as -1; otherwise it counts down locally from when it was
  /// received. For example, 600 received at 100 s reads 540 at 160 s, and never goes below 0.
  /// </summary>
  public double? LicenseRemainingSeconds { get { var sample = license; if (sample == null) return null; if (sample.Seconds < 0) return -1; return Math.Max(0, sample.Seconds - (clock.Elapsed.TotalSeconds - sample.At)); } }
  volatile bool disposed, revoked; double revokedAt; sealed class LicenseSample { public double Seconds, At; } volatile LicenseSample license;
  /// <summary>
  /// False until the first successful poll sets a deadline, and false for good once revoked,
  /// because nothing clears revoked.
  /// </summary>
  public bool Authorized { get { lock (sync) return !disposed && !revoked && clock.Elapsed.TotalSeconds < deadline; } }
  public LocalClient(string context, string role) {
   if (String.IsNullOrEmpty(context)) throw new UnauthorizedAccessException("Open the CO TwinBot launcher to validate your license.");
   var values = Store.Unprotect(context); pipe = Json.Str(values, "pipe"); run = Json.Str(values, "run"); capability = Json.Str(values, "capability"); this.role = role;
   // The state folder is the parent of the context file's folder.
   state = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(context)));
   ProcessDiagnostics.Write(state, role, "local_client_start pid=" + Process.GetCurrentProcess().Id + " x64=" + Environment.Is64BitProcess + " clr=" + Environment.Version);
   // The first poll runs synchronously so construction fails unless the supervisor grants a lease
   // right away.
   Poll(null);
    if (!Authorized) throw new UnauthorizedAccessException("Supervisor unavailable or authorization expired.");
   timer = new Timer(Poll, null, 500, 500);
  }
  public static Dictionary<string,object> FetchSecrets(string context) {
   if (String.IsNullOrEmpty(context)) throw new UnauthorizedAccessException("Open the CO TwinBot launcher to validate your license.");
   var values = Store.Unprotect(context); string run = Json.Str(values, "run");
   for (int attempt = 0; attempt < 5; attempt++) {
    Task<string> read = null;
    // Up to five attempts, 250 ms apart. An UnauthorizedAccessException is rethrown at once, so a
    // rejection is never retried.
    try { using (var client = new NamedPipeClientStream(".", Json.Str(values, "pipe"), PipeDirection.InOut, PipeOptions.Asynchronous)) { client.Connect(2000); read = Task.Factory.StartNew<string>(delegate { Wire.Write(client, Json.Encode(new { run = run, capability = Json.Str(values, "capability"), role = "worker", status = "running", secrets = true })); return Wire.Read(client, 64 * 1024); }); if (!read.Wait(3000)) throw new TimeoutException();
     var response = Json.Object(read.Result); if (Json.Str(response, "run") != run || Convert.ToDouble(response["seconds"], CultureInfo.InvariantCulture) <= 0 || !response.ContainsKey("payload_key")) throw new UnauthorizedAccessException("Supervisor unavailable or authorization expired.");
     // The payload key must decode to exactly 32 bytes.
     byte[] key = Convert.FromBase64String(Json.Str(response, "payload_key")); if (key.Length != 32) throw new UnauthorizedAccessException("Invalid payload key.");
     return new Dictionary<string,object> { {"payload_key", key}, {"client_build", Json.Str(response, "client_build")} };
    } } catch (UnauthorizedAccessException) { throw; } catch (Exception exception) { if (attempt >= 4) throw new UnauthorizedAccessException("Supervisor unavailable or authorization expired.", exception); Thread.Sleep(250); }
   }
   throw new UnauthorizedAccessException("Supervisor unavailable or authorization expired.");
  }
  public void Status(string value) { lock (sync) { if (status != value) ProcessDiagnostics.Write(state, role, "status=" + value); status = value; } }
  public void Demand() { Poll(null); if (!Authorized) throw new UnauthorizedAccessException("Local authorization ended."); }
  void Poll(object unused) {
   if (disposed) return;
   // The timer fires every 500 ms, but a poll can take up to 4 s, so overlapping polls return here
   // instead of queueing.
   if (Interlocked.Exchange(ref polling, 1) != 0) return;
   try {
    string current; double now, gap;
    lock (sync) {
     if (disposed) return;
     now = clock.Elapsed.TotalSeconds; current = status; gap = now - lastPoll; lastPoll = now;
     // revokedAt keeps the first revocation time, so the exit countdown is never restarted.
     if (!revoked && deadline > 0 && now >= deadline) { revoked = true; if (revokedAt == 0) revokedAt = now; ProcessDiagnostics.Write(state, role, "lease_expired last_success_ms=" + (long)((now - lastSuccess) * 1000) + " poll_gap_ms=" + (long)(gap * 1000) + " failures=" + failures); }
     if (revoked) {
      // A revoked process gets 8 s before exit code 73. The timer keeps calling Poll, so the exit
      // lands within about 8.5 s.
      if (now - revokedAt >= 8) { ProcessDiagnostics.Write(state, role, "watchdog_exit code=73"); Environment.Exit(73); }
      return;
     }
    }
    Dictionary<string,object> response;
    try {
     // Pipe I/O runs outside the lock so Authorized and Status are not blocked for the connect and
     // read timeouts.
     using (var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous)) { client.Connect(2000); Task<string> read = Task.Factory.StartNew<string>(delegate { Wire.Write(client, Json.Encode(new { run = run, capability = capability, role = role, status = current, lease = LeaseSeconds })); return Wire.Read(client, 2048); }); if (!read.Wait(2000)) throw new TimeoutException(); response = Json.Object(read.Result); }
    } catch (Exception error) { lock (sync) { if (++failures == 1) ProcessDiagnostics.Failure(state, role, "ipc_poll", error); } return; }
    lock (sync) {
     if (disposed || revoked) return;
     double seconds; try { seconds = Convert.ToDouble(response["seconds"], CultureInfo.InvariantCulture); } catch { seconds = 0; }
     // A foreign run, a non-positive grant, or a grant above LeaseSeconds revokes permanently.
     if (Json.Str(response, "run") != run || seconds <= 0 || seconds > LeaseSeconds) { revoked = true; revokedAt = now; ProcessDiagnostics.Write(state, role, "supervisor_authorization_rejected grant_seconds=" + seconds.ToString(CultureInfo.InvariantCulture)); return; }
     // The deadline is measured from the start of the round trip. For example, a poll starting at
     // 100 s that is granted 30 s expires at 130 s.
     deadline = now + seconds; lastSuccess = now; object remaining;
     if (response.TryGetValue("license_seconds", out remaining) && remaining != null) { try { license = new LicenseSample { Seconds = Convert.ToDouble(remaining, CultureInfo.InvariantCulture), At = now }; } catch { } }
     if (failures > 0) ProcessDiagnostics.Write(state, role, "ipc_recovered failures=" + failures);
     // Only a successful poll that sent "startup_ready" marks startup as acknowledged.
     failures = 0; if (current == "startup_ready") StartupAcknowledged = true;
    }
   } finally { Interlocked.Exchange(ref polling, 0); }
  }
  /// <summary>
  /// A poll already in flight rechecks disposed under the lock before applying its response.
  /// </summary>
  public void Dispose() { disposed = true; if (timer != null) timer.Dispose(); }
 }
 public static class State {
  public static void Migrate(string source, string state) {
   Directory.CreateDirectory(state); Store.Restrict(state, true); foreach (var item in new[] {"config", "data", "logs"}) Directory.CreateDirectory(Path.Combine(state, item));
   // The folders are created on every call. The marker makes the copy run only once.
   string marker = Path.Combine(state, "migration-v1.json"); if (File.Exists(marker)) return; string backup = Path.Combine(state, "migration-backup-v1"); Directory.CreateDirectory(backup);
   foreach (string item in new[] {"config/bot-settings.json", "outputs/bot-settings.json", "data/captures", "outputs/captures", "logs"}) {
    // Legacy outputs/ paths map to their new folders, while the backup keeps the source layout.
    string from = Path.Combine(source, item); string target = item == "outputs/bot-settings.json" ? "config/bot-settings.json" : item == "outputs/captures" ? "data/captures" : item; string to = Path.Combine(state, target);
    if (File.Exists(from)) CopyMissing(from, to, Path.Combine(backup, item)); else if (Directory.Exists(from)) CopyMissingTree(from, to, Path.Combine(backup, item));
   }
   // The marker is written only after every item is copied. A failure leaves no marker, and the
   // rerun only fills in missing files.
   Store.Write(marker, new { schema = 1, policy = "additive-copy-missing; original and backup preserved" });
  }
  public static void AdoptLegacyHome(string legacyHome, string state) {
   string marker = Path.Combine(state, "migration-rebrand.json"); if (File.Exists(marker)) return;
   string source = Path.Combine(legacyHome, "state"); bool adopted = false;
   if (Directory.Exists(source)) {
    Directory.CreateDirectory(state); Store.Restrict(state, true); string backup = Path.Combine(state, "migration-rebrand-backup");
    foreach (string item in new[] {"installation.bin", "config", "data/captures"}) {
     string from = Path.Combine(source, item); string to = Path.Combine(state, item);
     if (File.Exists(from)) CopyMissing(from, to, Path.Combine(backup, item));
     else if (Directory.Exists(from)) CopyMissingTree(from, to, Path.Combine(backup, item));
    }
    adopted = File.Exists(Path.Combine(state, "installation.bin"));
   }
    // The marker is written even when no legacy state exists, so adoption is tried only once.
    Store.Write(marker, new { schema = 1, adopted = adopted });
  }
  /// <summary>
  /// Existing targets and backups are never overwritten.
  /// </summary>
  static void CopyMissing(string from, string to, string backup) { if ((File.GetAttributes(from) & FileAttributes.ReparsePoint) != 0) throw new IOException("Migration rejected a link."); if (!File.Exists(backup)) Store.CopyAtomic(from, backup); if (!File.Exists(to)) Store.CopyAtomic(from, to); }
  /// <summary>
  /// The link check repeats at every directory level of the tree.
  /// </summary>
  static void CopyMissingTree(string source, string to, string backup) { if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new IOException("Migration rejected a link."); foreach (string file in Directory.GetFiles(source)) CopyMissing(file, Path.Combine(to, Path.GetFileName(file)), Path.Combine(backup, Path.GetFileName(file))); foreach (string child in Directory.GetDirectories(source)) CopyMissingTree(child, Path.Combine(to, Path.GetFileName(child)), Path.Combine(backup, Path.GetFileName(child))); }
  public static Dictionary<string,object> Credentials(string state) {
   string path = Path.Combine(state, "installation.bin"); Dictionary<string,object> values;
   if (File.Exists(path)) values = Store.Unprotect(path);
   else { values = new Dictionary<string,object> { {"installation_id", Guid.NewGuid().ToString()} }; Store.Protect(path, values); }
   // The ID is validated even when it was just generated.
   Guid id; if (!Guid.TryParse(Json.Str(values, "installation_id"), out id)) throw new InvalidDataException("Invalid installation ID; ask the administrator to restore the backup.");
   return values;
  }
  /// <summary>
  /// A null minimum accepts any non-null version.
  /// </summary>
  public static bool Compatible(string version, string minimum) { return version != null && (minimum == null || new SemVersion(version).CompareTo(new SemVersion(minimum)) >= 0); }
  public static string Current(string home) { string path = Path.Combine(home, "state/current.json"); if (!File.Exists(path)) return null; var record = Json.Object(File.ReadAllText(path)); string version = Json.Str(record, "version"); new SemVersion(version); string root = Path.Combine(home, "versions", version); if (!File.Exists(Path.Combine(root, "COTwinBot.App.exe"))) throw new InvalidDataException("Current version is incomplete. Reinstall a signed package."); return version; }
  /// <summary>
  /// A previous version without its executable yields null rather than an error, unlike Current.
  /// </summary>
  public static string Previous(string home) { string path = Path.Combine(home, "state/current.json"); if (!File.Exists(path)) return null; var record = Json.Object(File.ReadAllText(path)); object previous; if (!record.TryGetValue("previous", out previous) || previous == null) return null; string version = Json.Str(record, "previous"); new SemVersion(version); return File.Exists(Path.Combine(home, "versions", version, "COTwinBot.App.exe")) ? version : null; }
  public static void Commit(string home, string version, string previous) { Store.Write(Path.Combine(home, "state/current.json"), new { version = version, previous = previous, schema = 1 }); }
  public static void Sequence(string home, string channel, long sequence) { CheckSequence(home, channel, sequence); string path = Path.Combine(home, "state", "sequence-auto-conquer-" + channel + "-windows-x86_64.json"); Store.Write(path, new { sequence = sequence }); }
  /// <summary>
  /// An equal sequence passes and only a lower one is rejected. For example, with 12 stored, 12
  /// passes and 11 fails.
  /// </summary>
  public static void CheckSequence(string home, string channel, long sequence) { if (sequence < 1) throw new InvalidDataException("Invalid release sequence."); string path = Path.Combine(home, "state", "sequence-auto-conquer-" + channel + "-windows-x86_64.json"); if (File.Exists(path) && Json.Int(Json.Object(File.ReadAllText(path)), "sequence") > sequence) throw new InvalidDataException("Outdated release response rejected."); }
 }
}
