using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace COTwinBot.Tests {
    public class PackageTests {
        static Artifact Trusted(Publisher publisher, Dictionary<string, object> artifact, string version, bool seed = false) { return new Artifact(artifact, version, seed, publisher.Public); }

        [Fact]
        public void AReleaseIsDownloadedAndInstalledFromBehindTheSignature() {
            using (var temp = new Temp()) {
                var publisher = new Publisher(); var api = new Api(); var files = new Api(); publisher.Serve(api);
                string zip = publisher.Zip(temp.Path, "1.2.0"); byte[] bytes = File.ReadAllBytes(zip);
                var artifact = Trusted(publisher, publisher.Sign(zip, "1.2.0"), "1.2.0");
                api.Routes["/artifacts/" + artifact.Id + "/download"] = request => Api.Reply(200, new { url = "https://downloads.test/p.zip", size_bytes = bytes.Length, expires_in_seconds = 60 });
                int served = 0; byte[] damaged = bytes.Select((b, i) => i == 100 ? (byte)(b ^ 1) : b).ToArray();
                files.Routes["https://downloads.test/p.zip"] = request => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(served++ == 0 ? damaged : bytes) };
                string home = Path.Combine(temp.Path, "home"), staging = Path.Combine(home, "staging", "run"), download = Path.Combine(staging, artifact.FileName);
                Directory.CreateDirectory(staging);
                using (var license = api.Open(out _)) {
                    var progress = new List<int>();
                    // A damaged download fails; "Check for updates" then downloads again to the same path.
                    Assert.Equal("Download integrity check failed.", Assert.Throws<InvalidDataException>(() => Packages.Download(license, artifact, download, () => files)).Message);
                    Packages.Download(license, artifact, download, () => files, progress.Add);
                    Assert.Equal(100, progress.Last());
                    Assert.Equal(new Dictionary<string, object> { { "platform", "windows" }, { "architecture", "x86_64" }, { "launcher_protocol", SupervisorProgram.LauncherProtocol } }, Json.Object(api.Bodies[api.Requests.FindIndex(r => r.StartsWith("POST /artifacts/"))]));
                    Assert.Equal("1.2.0", Publisher.Call("Prepare", home, staging, download, artifact, license));
                }
                using (var archive = ZipFile.OpenRead(zip))
                    Assert.Equal(archive.Entries.Select(e => e.FullName).OrderBy(n => n), Directory.GetFiles(Path.Combine(home, "versions/1.2.0")).Select(Path.GetFileName).OrderBy(n => n));
            }
        }

        [Fact]
        public void ASeedPackageIsInstalledFromItsZip() {
            using (var temp = new Temp()) {
                var publisher = new Publisher(); var api = new Api(); publisher.Serve(api);
                string zip = publisher.Zip(temp.Path, "2.0.0-rc.1"), home = Path.Combine(temp.Path, "home"), staging = Path.Combine(home, "staging", "run");
                var envelope = publisher.Sign(zip, "2.0.0-rc.1", artifact => artifact.Remove("signing_key_id"));
                Directory.CreateDirectory(staging);
                using (var license = api.Open(out _)) {
                    // Through the launcher's own key, as `--seed ZIP ENVELOPE` runs, the envelope is refused.
                    string path = temp.File("envelope.json", Json.Encode(envelope));
                    Assert.Equal("Invalid Ed25519 signature.", Assert.Throws<InvalidDataException>(() => Publisher.Call("RunAuthorized", home, zip, path, false, "stable", license)).Message);
                }
                using (var license = api.Open(out _)) Publisher.Call("Prepare", home, staging, zip, Trusted(publisher, envelope, "2.0.0-rc.1", true), license);
                Assert.True(File.Exists(Path.Combine(home, "versions/2.0.0-rc.1/payload.bin")));
            }
        }

        [Fact]
        public void UpdateChecksRefuseForeignSignaturesOldSequencesAndNothingToRun() {
            using (var temp = new Temp()) {
                var publisher = new Publisher(); var api = new Api(); object release = null;
                api.Routes["/releases/latest"] = request => Api.Reply(200, release);
                string zip = publisher.Zip(temp.Path, "1.0.0"), home = Path.Combine(temp.Path, "home");
                using (var license = api.Open(out _)) {
                    Func<Exception> check = () => Assert.ThrowsAny<Exception>(() => Publisher.Call("CheckForUpdates", home, temp.Path, null, "stable", license, null));
                    release = new Dictionary<string, object> { { "update_available", true }, { "update_required", false }, { "latest_version", "1.0.0" }, { "publication_sequence", 5 }, { "artifact", publisher.Sign(zip, "1.0.0") } };
                    Assert.Equal("Invalid Ed25519 signature.", check().Message);
                    State.Sequence(home, "stable", 6);
                    ((Dictionary<string, object>)release)["artifact"] = "not read";
                    Assert.Equal("Outdated release response rejected.", check().Message);
                    release = new { update_available = false, update_required = false, latest_version = (string)null };
                    Assert.StartsWith("No installed version or published release", check().Message);
                }
                Assert.False(Directory.Exists(Path.Combine(home, "versions")));
            }
        }

        [Fact]
        public void EachRefusalLeavesTheInstalledVersionsAsTheyWere() {
            using (var temp = new Temp()) {
                var publisher = new Publisher(); var api = new Api(); publisher.Serve(api);
                string home = Path.Combine(temp.Path, "home"), staging = Path.Combine(home, "staging", "run"), good = publisher.Zip(temp.Path, "1.0.0");
                Directory.CreateDirectory(Path.Combine(home, "versions/0.9.0")); Directory.CreateDirectory(staging);
                Assert.Equal("Unknown signing key.", Assert.Throws<InvalidDataException>(() => Trusted(publisher, publisher.Sign(good, "1.0.0", a => a["signing_key_id"] = "ed25519-other"), "1.0.0")).Message);
                Assert.Equal("Invalid manifest target or schema.", Assert.Throws<InvalidDataException>(() => Trusted(publisher, publisher.Sign(good, "1.0.0", a => ((Dictionary<string, object>)a["manifest"])["extra"] = 1), "1.0.0")).Message);
                var cases = new Dictionary<string, string> {
                    { "Unsafe Windows filename in ZIP.", publisher.Zip(temp.Path, "1.0.0", archive: zip => zip.CreateEntry("../escape.txt")) },
                    { "Unsafe ZIP path.", publisher.Zip(temp.Path, "1.0.0", archive: zip => zip.CreateEntry("/root.txt")) },
                    { "Incomplete payload: payload.bin", publisher.Zip(temp.Path, "1.0.0", archive: zip => zip.GetEntry("payload.bin").Delete()) },
                    { "Incompatible package metadata.", publisher.Zip(temp.Path, "1.0.0", files => File.WriteAllText(Path.Combine(files, "package-info.json"), "{\"version\":\"1.0.1\",\"state_schema\":1}")) },
                    { "Payload manifest authentication failed.", publisher.Zip(temp.Path, "1.0.0", files => File.WriteAllText(Path.Combine(files, "payload-manifest.json"), File.ReadAllText(Path.Combine(files, "payload-manifest.json")).Replace("\"1.0.0\"", "\"1.0.1\""))) },
                    { "Payload file does not match its manifest: payload.bin", publisher.Zip(temp.Path, "1.0.0", files => File.AppendAllText(Path.Combine(files, "payload.bin"), "!")) },
                };
                using (var license = api.Open(out _)) {
                    foreach (var refusal in cases)
                        Assert.Equal(refusal.Key, Assert.Throws<InvalidDataException>(() => Publisher.Call("Prepare", home, staging, refusal.Value, Trusted(publisher, publisher.Sign(refusal.Value, "1.0.0"), "1.0.0"), license)).Message);
                    var artifact = Trusted(publisher, publisher.Sign(good, "1.0.0"), "1.0.0");
                    byte[] bytes = File.ReadAllBytes(good);
                    api.Routes["/artifacts/"] = request => Api.Reply(200, new { url = "https://downloads.test/p.zip", size_bytes = bytes.Length, expires_in_seconds = 60 });
                    foreach (var served in new[] { bytes.Take(bytes.Length - 1).ToArray(), bytes.Select((b, i) => i == 100 ? (byte)(b ^ 1) : b).ToArray() }) {
                        var files = new Api(); files.Routes["https://downloads.test/"] = request => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(served) };
                        Assert.Throws<InvalidDataException>(() => Packages.Download(license, artifact, Path.Combine(staging, Guid.NewGuid().ToString("N") + ".zip"), () => files));
                    }
                }
                Assert.Equal(new[] { "0.9.0" }, Directory.GetDirectories(Path.Combine(home, "versions")).Select(Path.GetFileName));
            }
        }
    }
}
