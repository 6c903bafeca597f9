using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace COTwinBot {
 public static class Json {
  /// <summary>
  /// Nested objects come back as Dictionary&lt;string,object&gt;; text that is not one JSON object throws.
  /// </summary>
  public static Dictionary<string,object> Object(string text) {
   object value; try { value = new JavaScriptSerializer().DeserializeObject(text); } catch (Exception error) { throw new InvalidDataException("Invalid JSON.", error); }
   var result = value as Dictionary<string,object>; if (result == null) throw new InvalidDataException("JSON object expected."); return result;
  }
  static object Field(Dictionary<string,object> values, string key) { object value; if (values == null || !values.TryGetValue(key, out value) || value == null) throw new InvalidDataException("Missing field: " + key); return value; }
  public static string Str(Dictionary<string,object> values, string key) { var value = Field(values, key) as string; if (value == null) throw new InvalidDataException("Field must be text: " + key); return value; }
  public static long Int(Dictionary<string,object> values, string key) { object value = Field(values, key); if (value is int) return (int)value; if (value is long) return (long)value; throw new InvalidDataException("Field must be an integer: " + key); }
  public static bool Bool(Dictionary<string,object> values, string key) { object value = Field(values, key); if (!(value is bool)) throw new InvalidDataException("Field must be true or false: " + key); return (bool)value; }
  public static string Encode(object value) { return new JavaScriptSerializer().Serialize(value); }
  /// <summary>
  /// The text the release signature covers: keys in ordinal order at every depth, no white space.
  /// </summary>
  public static string Canonical(Dictionary<string,object> values) { var output = new StringBuilder(); Write(output, values); return output.ToString(); }
  static void Write(StringBuilder output, object value) {
   var map = value as Dictionary<string,object>; var text = value as string;
   if (value == null) output.Append("null");
   else if (text != null) Quote(output, text);
   else if (value is bool) output.Append((bool)value ? "true" : "false");
   else if (map != null) { output.Append('{'); bool first = true; foreach (var key in map.Keys.OrderBy(k => k, StringComparer.Ordinal)) { if (!first) output.Append(','); first = false; Quote(output, key); output.Append(':'); Write(output, map[key]); } output.Append('}'); }
   else if (value is IEnumerable) { output.Append('['); bool first = true; foreach (object item in (IEnumerable)value) { if (!first) output.Append(','); first = false; Write(output, item); } output.Append(']'); }
   else if (value is IFormattable && !(value is Enum)) output.Append(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture));
   else throw new InvalidDataException("Value cannot be written as canonical JSON.");
  }
  static void Quote(StringBuilder output, string text) {
   output.Append('"');
   foreach (char c in text) { if (c == '"' || c == '\\') output.Append('\\').Append(c); else if (c == '\n') output.Append("\\n"); else if (c == '\r') output.Append("\\r"); else if (c == '\t') output.Append("\\t"); else if (c == '\b') output.Append("\\b"); else if (c == '\f') output.Append("\\f"); else if (c < ' ') output.Append("\\u").Append(((int)c).ToString("x4")); else output.Append(c); }
   output.Append('"');
  }
 }
 /// <summary>
 /// A SemVer 2.0.0 version; the constructor is the format check. Build metadata is ignored by CompareTo.
 /// </summary>
 public sealed class SemVersion {
  static readonly Regex Format = new Regex(@"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-((?:0|[1-9][0-9]*|[0-9]*[A-Za-z-][0-9A-Za-z-]*)(?:\.(?:0|[1-9][0-9]*|[0-9]*[A-Za-z-][0-9A-Za-z-]*))*))?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?\z");
  readonly string[] core, pre;
  public SemVersion(string version) {
   var match = version == null ? null : Format.Match(version); if (match == null || !match.Success) throw new InvalidDataException("Invalid version: " + version);
   core = new[] { match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value }; pre = match.Groups[4].Success ? match.Groups[4].Value.Split('.') : new string[0];
  }
  static bool Numeric(string part) { return part.All(c => c >= '0' && c <= '9'); }
  /// <summary>
  /// Numbers without leading zeros compare by length, then digit by digit, so no size overflows.
  /// </summary>
  static int Number(string a, string b) { return a.Length != b.Length ? a.Length.CompareTo(b.Length) : String.CompareOrdinal(a, b); }
  public int CompareTo(SemVersion other) {
   for (int i = 0; i < 3; i++) { int order = Number(core[i], other.core[i]); if (order != 0) return Math.Sign(order); }
   // A pre-release ranks below the release itself.
   if (pre.Length == 0 || other.pre.Length == 0) return pre.Length == other.pre.Length ? 0 : pre.Length == 0 ? 1 : -1;
   for (int i = 0; i < Math.Min(pre.Length, other.pre.Length); i++) {
    bool left = Numeric(pre[i]), right = Numeric(other.pre[i]);
    int order = left && right ? Number(pre[i], other.pre[i]) : left ? -1 : right ? 1 : String.CompareOrdinal(pre[i], other.pre[i]);
    if (order != 0) return Math.Sign(order);
   }
   return pre.Length.CompareTo(other.pre.Length);
  }
 }
 /// <summary>
 /// One UTF-8 message with its length in front as 4 bytes, little-endian.
 /// </summary>
 public static class Wire {
  public static void Write(Stream stream, string message) { byte[] body = Encoding.UTF8.GetBytes(message); byte[] frame = new byte[4 + body.Length]; BitConverter.GetBytes(body.Length).CopyTo(frame, 0); body.CopyTo(frame, 4); stream.Write(frame, 0, frame.Length); stream.Flush(); }
  public static string Read(Stream stream, int limit) { int length = BitConverter.ToInt32(Exactly(stream, 4), 0); if (length < 0 || length > limit) throw new InvalidDataException("Message too long."); return Encoding.UTF8.GetString(Exactly(stream, length)); }
  static byte[] Exactly(Stream stream, int count) { byte[] buffer = new byte[count]; for (int done = 0, n; done < count; done += n) if ((n = stream.Read(buffer, done, count - done)) <= 0) throw new EndOfStreamException("Message cut short."); return buffer; }
 }
 public static class Store {
  /// <summary>
  /// Mono has no WindowsIdentity.User; there the SID is made from the Unix uid that Token holds.
  /// </summary>
  public static SecurityIdentifier User { get { using (var identity = WindowsIdentity.GetCurrent()) { try { return identity.User; } catch (NotImplementedException) { return new SecurityIdentifier("S-1-22-1-" + identity.Token.ToInt64()); } } } }
  public static void Protect(string path, Dictionary<string,object> values) { Replace(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Encode(values)), null, DataProtectionScope.CurrentUser)); }
  public static Dictionary<string,object> Unprotect(string path) { return Json.Object(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser))); }
  public static void Write(string path, object value) { Replace(path, Encoding.UTF8.GetBytes(Json.Encode(value))); }
  public static void CopyAtomic(string from, string to) { string temporary = Temporary(to); File.Copy(from, temporary, true); Move(temporary, to); }
  static void Replace(string path, byte[] bytes) { string temporary = Temporary(path); File.WriteAllBytes(temporary, bytes); Move(temporary, path); }
  static string Temporary(string path) { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))); return path + "." + Guid.NewGuid().ToString("N") + ".tmp"; }
  static void Move(string temporary, string path) { try { if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path); } finally { if (File.Exists(temporary)) File.Delete(temporary); } }
  /// <summary>
  /// One rule, full control for User, inherited below. Where the platform has no ACLs the folder is
  /// left as it is.
  /// </summary>
  public static void Restrict(string directory, bool isProtected) {
   var security = new DirectorySecurity(); security.SetAccessRuleProtection(isProtected, false);
   security.AddAccessRule(new FileSystemAccessRule(User, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
   try { Directory.SetAccessControl(directory, security); } catch (PlatformNotSupportedException) { } catch (NotImplementedException) { }
  }
  /// <summary>
  /// Quotes one argument by the Windows command-line rules: backslashes double only before a quote.
  /// </summary>
  public static string Quote(string argument) {
   if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) return argument;
   var output = new StringBuilder("\""); int slashes = 0;
   foreach (char c in argument) { if (c == '\\') { slashes++; continue; } output.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c); slashes = 0; }
   return output.Append('\\', slashes * 2).Append('"').ToString();
  }
 }
 public static class ProcessDiagnostics {
  public static void Write(string stateRoot, string role, string line) {
   try { string logs = Path.Combine(stateRoot, "logs"); Directory.CreateDirectory(logs); File.AppendAllText(Path.Combine(logs, role + ".log"), DateTime.UtcNow.ToString("o") + " " + line + Environment.NewLine); } catch { }
  }
  public static void Failure(string stateRoot, string role, string operation, Exception error) { Write(stateRoot, role, "failure operation=" + operation + " type=" + error.GetType().FullName + " message=" + error.Message.Replace("\r", " ").Replace("\n", " ")); }
  /// <summary>
  /// Negative codes are NTSTATUS values, shown in hex as 0xC0000005.
  /// </summary>
  public static string ExitCode(int code) { return code < 0 ? "0x" + code.ToString("X8") : code.ToString(CultureInfo.InvariantCulture); }
 }
}
