/*
 * Checks and prepares signed update packages. An Artifact is built from a server artifact record.
 * It rejects the record unless its manifest targets the expected product and platform, has a
 * usable file name, hash and size, and carries an Ed25519 signature that verifies against the
 * embedded public key. Packages.Download then uses a license authorization to fetch that artifact.
 * It streams the file to disk while hashing it, and checks size and SHA-256 against the Artifact.
 * Packages.Extract expands the downloaded ZIP into a new directory only after a first pass has
 * checked every entry's path, type and size, and it finishes by requiring the expected top-level
 * files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace COTwinBot {
public sealed class Artifact {
  public readonly string Version; public readonly string FileName; public readonly string Hash; public readonly string Id;
  public readonly long Size;
  public const string KeyId = "ed25519-4d55a14b02c7";
  const string Spki = "MCowBQYDK2VwAyEAac8fuCM554mnbrzsb88mTzfC3Ef7+iK//UBrwcMtSyU=";
  /// <summary>
  /// Returns whether the signature matches the bytes under the given raw Ed25519 public key, with
  /// the key read from offset 0.
  /// </summary>
  public static bool Verify(byte[] bytes, byte[] signature, byte[] publicKey) {
    var v = new Ed25519Signer(); v.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
    v.BlockUpdate(bytes, 0, bytes.Length); return v.VerifySignature(signature);
  }
  public Artifact(Dictionary<string, object> artifact, string version, bool seed = false)
    : this(artifact, version, seed, ((Ed25519PublicKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(Spki))).GetEncoded()) { }
  internal Artifact(Dictionary<string, object> artifact, string version, bool seed, byte[] trustedKey) {
    object sig;
    if (!artifact.TryGetValue("signature", out sig) || sig == null)
      throw new InvalidDataException("Missing Ed25519 signature.");
    // Seed records name the key with "key_id"; downloaded records use "signing_key_id".
    if (Json.Str(artifact, seed ? "key_id" : "signing_key_id") != KeyId)
      throw new InvalidDataException("Unknown signing key.");
    var m = artifact["manifest"] as Dictionary<string, object>;
    // The manifest must contain exactly eight entries, so a record with an extra or missing field
    // fails here, before any signature check.
    if (m == null || m.Count != 8 || Json.Int(m, "schema_version") != 1 || Json.Str(m, "product_slug") != "auto-conquer" || Json.Str(m, "platform") != "windows" || Json.Str(m, "architecture") != "x86_64")
      throw new InvalidDataException("Invalid manifest target or schema.");
    Version = Json.Str(m, "version"); new SemVersion(Version);
    // The signed version must equal the version the caller expected, not merely be well formed.
    if (Version != version) throw new InvalidDataException("Version mismatch.");
    FileName = Json.Str(m, "file_name"); Hash = Json.Str(m, "sha256"); Size = Json.Int(m, "size_bytes");
    var invalidNames = Path.GetInvalidFileNameChars();
    // The file name must be a single path segment of 1–180 characters with no invalid characters,
    // must end in .zip, and must not be a reserved Windows device name. The hash must be 64
    // lowercase hex digits, and the size must be between 1 and 5,000,000,000 bytes.
    if (FileName.Length == 0 || FileName.Length > 180 || FileName.IndexOfAny(invalidNames) >= 0
      || Path.GetFileName(FileName) != FileName || !FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
      || Regex.IsMatch(FileName, @"^(CON|CONIN\$|CONOUT\$|CLOCK\$|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])($|\.)", RegexOptions.IgnoreCase)
      || !Regex.IsMatch(Hash, "^[0-9a-f]{64}$") || Size <= 0 || Size > 5000000000L)
      throw new InvalidDataException("Invalid package name, hash or size.");
    if (!seed) {
      Id = Json.Str(artifact, "id"); Guid guid;
      // Outer, unsigned fields must repeat the signed manifest values exactly, so the signature
      // also covers them indirectly.
      if (!Guid.TryParse(Id, out guid) || Json.Str(artifact, "file_name") != FileName || Json.Str(artifact, "sha256") != Hash || Json.Int(artifact, "size_bytes") != Size) throw new InvalidDataException("Inconsistent external metadata.");
    }
    // The signature is checked over the UTF-8 bytes of the canonical JSON form of the manifest
    // alone.
    var bytes = Encoding.UTF8.GetBytes(Json.Canonical(m));
    if (!Verify(bytes, Convert.FromBase64String(Json.Str(artifact, "signature")), trustedKey))
      throw new InvalidDataException("Invalid Ed25519 signature.");
  }
  /// <summary>
  /// Checks the length before hashing, so a wrong-sized file fails without being read.
  /// </summary>
  public void VerifyFile(string path) {
    using (var f = File.OpenRead(path)) using (var sha = SHA256.Create()) {
      if (f.Length != Size) throw new InvalidDataException("Incorrect download size.");
      var calculated = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
      if (calculated != Hash) throw new InvalidDataException("Incorrect package SHA-256.");
    }
  }
}
public static class Packages {
  /// <summary>
  /// MaxExpanded caps the sum of all declared entry sizes; MaxEntries caps the number of ZIP
  /// entries.
  /// </summary>
  public const long MaxExpanded = 10000000000L; public const int MaxEntries = 30000;
  static void Space(string path, long bytes) {
    var d = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
    // Requires 100,000,000 bytes of free space beyond the requested size on the drive holding the
    // path.
    if (d.AvailableFreeSpace < bytes + 100000000L) throw new IOException("Insufficient disk space to prepare the package.");
  }
  /// <summary>
  /// Redirects are disabled, so only the authorized URL itself is fetched.
  /// </summary>
  public static void Download(Licensing license, Artifact artifact, string destination) { Download(license, artifact, destination, delegate { return new HttpClientHandler { AllowAutoRedirect = false }; }, null); }
  public static void DownloadWithProgress(Licensing license, Artifact artifact, string destination, Action<int> progress) { Download(license, artifact, destination, delegate { return new HttpClientHandler { AllowAutoRedirect = false }; }, progress); }
  /// <summary>
  /// The handler factory is called once per attempt, because each HttpClient disposes the handler
  /// it receives.
  /// </summary>
  internal static void Download(Licensing license, Artifact artifact, string destination, Func<HttpMessageHandler> handler, Action<int> progress = null) {
    Space(destination, artifact.Size);
    for (int attempt = 0; attempt < 2; attempt++) {
      // A fresh authorization is requested on each attempt, so a retry after 403 gets a new URL.
      var auth = license.Authorized("/artifacts/" + artifact.Id + "/download", new ClientContext());
      // The URL must be absolute HTTPS with no user info, and the authorization must repeat the
      // artifact size and give a positive expiry.
      Uri u; if (!Uri.TryCreate(Json.Str(auth, "url"), UriKind.Absolute, out u) || u.Scheme != "https" || u.UserInfo.Length > 0
        || Json.Int(auth, "size_bytes") != artifact.Size || Json.Int(auth, "expires_in_seconds") <= 0) throw new InvalidDataException("Invalid download authorization.");
      // The 30-minute token bounds the whole transfer. Client.Timeout covers only the request up
      // to the headers, because the content is read with ResponseHeadersRead.
      using (var client = new HttpClient(handler())) using (var cancel = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(30))) {
        client.Timeout = TimeSpan.FromSeconds(30);
        using (var response = client.GetAsync(u, HttpCompletionOption.ResponseHeadersRead, cancel.Token).GetAwaiter().GetResult()) {
          // A first 403 is treated as an expired authorization and retried once. A 403 on the
          // second attempt falls through to the failure below.
          if (response.StatusCode == System.Net.HttpStatusCode.Forbidden && attempt == 0) continue;
          if (!response.IsSuccessStatusCode) throw new IOException("Download unavailable.");
          if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != artifact.Size) throw new InvalidDataException("HTTP size mismatch.");
          using (var source = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
          using (var target = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
          using (var sha = SHA256.Create()) {
            var buf = new byte[131072]; long total = 0; int last = -1;
            while (true) {
              // The license deadline is checked before every chunk, so an expiring session stops
              // the transfer midway.
              if (license.Deadline.Remaining <= 0) throw new ServiceError("SESSION_EXPIRED");
              int n;
              using (var readCancel = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancel.Token)) {
                // Each read gets its own 30-second limit, linked to the overall token.
                readCancel.CancelAfter(30000);
                n = source.ReadAsync(buf, 0, buf.Length, readCancel.Token).GetAwaiter().GetResult();
              }
              if (n == 0) break;
              total += n;
              // Stops as soon as more bytes arrive than the manifest allows, before they are
              // written.
              if (total > artifact.Size) throw new InvalidDataException("Download exceeds manifest size.");
              sha.TransformBlock(buf, 0, n, null, 0); target.Write(buf, 0, n);
              // Size is positive by construction. For example, Size 1,000,000 after one
              // 131,072-byte read gives 13, and the callback fires only when the percentage
              // changes.
              int pct = (int)(total * 100 / artifact.Size);
              if (progress != null && pct != last) { last = pct; progress(pct); }
            }
            // Flush(true) pushes the data to disk before the result is checked.
            sha.TransformFinalBlock(new byte[0], 0, 0); target.Flush(true);
            if (total != artifact.Size || BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant() != artifact.Hash)
              throw new InvalidDataException("Download integrity check failed.");
          }
        }
      }
      return;
    }
    throw new IOException("Temporary download authorization expired.");
  }
  static string SafePath(string name, string root) {
    // Names with backslashes, a leading slash or a colon are rejected before any splitting.
    if (string.IsNullOrEmpty(name) || name.IndexOf('\\') >= 0 || name.StartsWith("/") || name.IndexOf(':') >= 0)
      throw new InvalidDataException("Unsafe ZIP path.");
    // Trailing slashes are trimmed, so a directory entry "a/b/" resolves to root\a\b.
    var trimmed = name.TrimEnd('/');
    var parts = trimmed.Split('/');
    var invalidNames = Path.GetInvalidFileNameChars();
    foreach (var part in parts)
      if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(invalidNames) >= 0 || Regex.IsMatch(part, @"^(CON|CONIN\$|CONOUT\$|CLOCK\$|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])($|\.)", RegexOptions.IgnoreCase)) throw new InvalidDataException("Unsafe Windows filename in ZIP.");
    string full = Path.GetFullPath(Path.Combine(root, string.Join("\\", parts)));
    // The result must lie strictly under root plus a separator and be at most 240 characters long.
    // This assumes root is already a full path without a trailing separator.
    if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || full.Length > 240)
      throw new InvalidDataException("Path outside staging or too long.");
    return full;
  }
  public static void Extract(string zip, string directory, Func<bool> authorized = null) {
    // The destination must not exist, so nothing already on disk is merged into or overwritten.
    if (Directory.Exists(directory)) throw new IOException("Extraction destination must be new.");
    var destination = Path.GetFullPath(directory);
    // Every existing ancestor of the destination is refused if it is a reparse point.
    for (var d = new DirectoryInfo(Path.GetDirectoryName(destination)); d != null; d = d.Parent)
      if ((d.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Staging in a reparse point is not allowed.");
    using (var archive = ZipFile.OpenRead(zip)) {
      if (archive.Entries.Count == 0 || archive.Entries.Count > MaxEntries) throw new InvalidDataException("ZIP entry count exceeded.");
      var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      long expanded = 0;
      // The first pass only validates and sums sizes; nothing is written until every entry has
      // passed.
      foreach (var entry in archive.Entries) {
        var target = SafePath(entry.FullName, destination);
        if (!targets.Add(target)) throw new InvalidDataException("Windows filename collision in ZIP.");
        // The upper 16 bits hold the Unix mode. Only unset, regular-file and directory types are
        // allowed, and the reparse-point DOS attribute is refused.
        int type = (entry.ExternalAttributes >> 16) & 0xf000;
        if ((type != 0 && type != 0x8000 && type != 0x4000) || (entry.ExternalAttributes & 0x400) != 0) throw new InvalidDataException("Link or special entry in ZIP.");
        if (!entry.FullName.EndsWith("/")) files.Add(target);
        // Written as a subtraction so the running total cannot overflow.
        if (entry.Length < 0 || entry.Length > MaxExpanded - expanded) throw new InvalidDataException("Extraction limit exceeded.");
        expanded += entry.Length;
      }
      // Each target's ancestors are walked up to the destination. For example, a file "a" plus an
      // entry "a/b" fails, because root\a is both a file and a parent.
      foreach (var entry in targets) for (var parent = Path.GetDirectoryName(entry); parent != destination; parent = Path.GetDirectoryName(parent))
        if (files.Contains(parent)) throw new InvalidDataException("File/directory collision in ZIP.");
      Space(destination, expanded);
      Directory.CreateDirectory(destination);
      foreach (var entry in archive.Entries) {
        if (authorized != null && !authorized()) throw new ServiceError("SESSION_EXPIRED");
        // The path is recomputed here, and the result matches the first pass because SafePath
        // depends only on its inputs.
        var target = SafePath(entry.FullName, destination);
        if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(target);
        else {
          Directory.CreateDirectory(Path.GetDirectoryName(target));
          using (var input = entry.Open())
          using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            var buf = new byte[131072]; long total = 0; int n;
            while ((n = input.Read(buf, 0, buf.Length)) > 0) {
              if (authorized != null && !authorized()) throw new ServiceError("SESSION_EXPIRED");
              // Declared entry sizes, already counted against the limits, are enforced while the
              // data is actually read.
              total += n; if (total > entry.Length) throw new InvalidDataException("ZIP entry exceeded its declared size.");
              output.Write(buf, 0, n);
            }
            if (total != entry.Length) throw new InvalidDataException("Truncated ZIP entry.");
          }
        }
      }
    }
    // The package counts as complete only if these five files exist at the top level of the
    // destination.
    foreach (var required in new[] { "COTwinBot.App.exe", "COTwinBot.Local.dll", "payload.bin", "payload-manifest.json", "package-info.json" })
      if (!File.Exists(Path.Combine(destination, required))) throw new InvalidDataException("Incomplete payload: " + required);
  }
}
}
