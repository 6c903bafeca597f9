using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace COTwinBot.Tests {
    public class StateTests {
        [Fact]
        public void MigrateCopiesWhatIsMissingOnceAndKeepsTheOriginals() {
            using (var temp = new Temp()) {
                string source = Path.Combine(temp.Path, "old"), state = Path.Combine(temp.Path, "state");
                temp.File("old/outputs/bot-settings.json", "legacy");
                temp.File("old/config/bot-settings.json", "current");
                temp.File("old/outputs/captures/a.png", "a");
                temp.File("old/logs/bot.log", "log");
                temp.File("state/data/captures/a.png", "kept");
                State.Migrate(source, state);
                // config/ wins over the legacy outputs/ file, which maps to the same target.
                Assert.Equal("current", File.ReadAllText(Path.Combine(state, "config/bot-settings.json")));
                Assert.Equal("kept", File.ReadAllText(Path.Combine(state, "data/captures/a.png")));
                Assert.Equal("log", File.ReadAllText(Path.Combine(state, "logs/bot.log")));
                Assert.Equal("legacy", File.ReadAllText(Path.Combine(state, "migration-backup-v1/outputs/bot-settings.json")));
                Assert.Equal("a", File.ReadAllText(Path.Combine(source, "outputs/captures/a.png")));
                temp.File("old/data/captures/b.png", "b");
                State.Migrate(source, state);
                Assert.False(File.Exists(Path.Combine(state, "data/captures/b.png")));
            }
        }

        [Fact]
        public void MigrateRefusesALinkAndLeavesNoMarker() {
            using (var temp = new Temp()) {
                temp.File("elsewhere/secret.txt", "x");
                Directory.CreateDirectory(Path.Combine(temp.Path, "old/data"));
                Process.Start(new ProcessStartInfo("ln", "-s " + Path.Combine(temp.Path, "elsewhere") + " " + Path.Combine(temp.Path, "old/data/captures")) { UseShellExecute = false }).WaitForExit();
                string state = Path.Combine(temp.Path, "state");
                Assert.Throws<IOException>(() => State.Migrate(Path.Combine(temp.Path, "old"), state));
                Assert.False(File.Exists(Path.Combine(state, "migration-v1.json")));
                Assert.False(File.Exists(Path.Combine(state, "data/captures/secret.txt")));
            }
        }

        [Fact]
        public void AdoptLegacyHomeTakesTheInstallationOnce() {
            using (var temp = new Temp()) {
                string legacy = Path.Combine(temp.Path, "legacy"), state = Path.Combine(temp.Path, "state");
                string id = Json.Str(State.Credentials(Path.Combine(legacy, "state")), "installation_id");
                temp.File("legacy/state/config/launcher.json", "{}");
                State.AdoptLegacyHome(legacy, state);
                Assert.Equal(id, Json.Str(State.Credentials(state), "installation_id"));
                Assert.True(File.Exists(Path.Combine(state, "config/launcher.json")));
                Assert.True(Json.Bool(Json.Object(File.ReadAllText(Path.Combine(state, "migration-rebrand.json"))), "adopted"));
                temp.File("legacy/state/data/captures/late.png", "x");
                State.AdoptLegacyHome(legacy, state);
                Assert.False(File.Exists(Path.Combine(state, "data/captures/late.png")));
            }
        }

        [Fact]
        public void CredentialsAreMadeOnceKeptAndAnInvalidIdIsRefused() {
            using (var temp = new Temp()) {
                var first = State.Credentials(temp.Path);
                Assert.True(Guid.TryParse(Json.Str(first, "installation_id"), out _));
                Assert.Equal(Json.Str(first, "installation_id"), Json.Str(State.Credentials(temp.Path), "installation_id"));
                Store.Protect(Path.Combine(temp.Path, "installation.bin"), new Dictionary<string, object> { { "installation_id", "not-a-guid" } });
                Assert.Throws<InvalidDataException>(() => State.Credentials(temp.Path));
            }
        }

        [Fact]
        public void CurrentAndPreviousNeedTheirExecutables() {
            using (var temp = new Temp()) {
                Assert.Null(State.Current(temp.Path));
                temp.File("versions/1.0.0/COTwinBot.App.exe", "");
                temp.File("versions/1.1.0/COTwinBot.App.exe", "");
                State.Commit(temp.Path, "1.1.0", "1.0.0");
                Assert.Equal("1.1.0", State.Current(temp.Path));
                Assert.Equal("1.0.0", State.Previous(temp.Path));
                Directory.Delete(Path.Combine(temp.Path, "versions/1.0.0"), true);
                Assert.Null(State.Previous(temp.Path));
                State.Commit(temp.Path, "1.2.0", null);
                Assert.Throws<InvalidDataException>(() => State.Current(temp.Path));
            }
        }

        [Fact]
        public void SequenceMayRepeatButNotGoBack() {
            using (var temp = new Temp()) {
                State.Sequence(temp.Path, "stable", 12);
                State.CheckSequence(temp.Path, "stable", 12);
                State.CheckSequence(temp.Path, "beta", 1);
                Assert.Throws<InvalidDataException>(() => State.CheckSequence(temp.Path, "stable", 11));
                Assert.Throws<InvalidDataException>(() => State.CheckSequence(temp.Path, "beta", 0));
            }
        }

        [Fact]
        public void JsonFieldsMustBePresentAndOfTheirType() {
            var values = Json.Object("{\"s\":\"x\",\"i\":5,\"l\":5000000000,\"b\":true,\"n\":null,\"f\":1.5,\"o\":{\"k\":1}}");
            Assert.Equal("x", Json.Str(values, "s"));
            Assert.Equal(5000000000L, Json.Int(values, "l"));
            Assert.Equal(1L, Json.Int((Dictionary<string, object>)values["o"], "k"));
            Assert.True(Json.Bool(values, "b"));
            foreach (var read in new Func<Dictionary<string, object>, string, object>[] { (v, k) => Json.Str(v, k), (v, k) => Json.Int(v, k), (v, k) => Json.Bool(v, k) })
                foreach (var key in new[] { "missing", "n", "f" }) Assert.Throws<InvalidDataException>(() => read(values, key));
            Assert.Throws<InvalidDataException>(() => Json.Int(values, "s"));
            Assert.Throws<InvalidDataException>(() => Json.Object("[1]"));
            Assert.Throws<InvalidDataException>(() => Json.Object("{\"a\":1} x"));
            Assert.Equal("{\"A\":1,\"a\":{\"b\":\"\\\"é\",\"c\":null},\"b\":[true]}", Json.Canonical(Json.Object("{ \"b\": [true], \"a\": {\"c\": null, \"b\": \"\\\"é\"}, \"A\": 1 }")));
        }

        [Fact]
        public void VersionsFollowSemVerPrecedence() {
            string[] ordered = { "1.0.0-alpha", "1.0.0-alpha.1", "1.0.0-alpha.beta", "1.0.0-beta", "1.0.0-beta.2", "1.0.0-beta.11", "1.0.0-rc.1", "1.0.0", "1.2.0", "1.10.0", "10.0.0" };
            for (int i = 0; i + 1 < ordered.Length; i++) {
                Assert.True(new SemVersion(ordered[i]).CompareTo(new SemVersion(ordered[i + 1])) < 0, ordered[i]);
                Assert.True(new SemVersion(ordered[i + 1]).CompareTo(new SemVersion(ordered[i])) > 0, ordered[i]);
            }
            Assert.Equal(0, new SemVersion("1.0.0+build.1").CompareTo(new SemVersion("1.0.0+other")));
            foreach (var bad in new[] { null, "", "1.0", "01.0.0", "1.0.0-", "1.0.0-01", "v1.0.0", "1.0.0\n" }) Assert.Throws<InvalidDataException>(() => new SemVersion(bad));
            Assert.True(State.Compatible("1.0.0", null));
            Assert.False(State.Compatible("1.0.0-rc.1", "1.0.0"));
        }
    }
}
