using System;
using System.IO;
using Xunit;

namespace COTwinBot.Tests {
    public class RunTests {
        /// <summary>
        /// The launcher's run once the licence is validated, with the bot-app stand-in installed as
        /// versions/1.0.0 and, where `broken`, a newer 1.1.0 whose payload does not verify.
        /// </summary>
        static string Run(Temp temp, bool noReader, bool broken) {
            var publisher = new Publisher(); var api = new Api(); publisher.Serve(api);
            api.Routes["/releases/latest"] = request => Api.Reply(200, new { update_available = false, update_required = false, latest_version = (string)null });
            string home = Path.Combine(temp.Path, "bot home");
            publisher.Lay(Path.Combine(home, "versions/1.0.0"), "1.0.0");
            publisher.Lay(Path.Combine(home, "versions/1.1.0"), "1.1.0");
            File.AppendAllText(Path.Combine(home, "versions/1.1.0/payload.bin"), "!");
            if (broken) State.Commit(home, "1.1.0", "1.0.0"); else State.Commit(home, "1.0.0", null);
            Environment.SetEnvironmentVariable("COTWINBOT_APP_SECONDS", "1");
            using (var license = api.Open(out _)) Publisher.Call("RunAuthorized", home, null, null, noReader, "stable", license);
            Assert.Equal("{\"version\":\"1.0.0\",\"previous\":null,\"schema\":1}", File.ReadAllText(Path.Combine(home, "state/current.json")));
            string supervisor = File.ReadAllText(Path.Combine(home, "state/logs/supervisor.log")), ui = File.ReadAllText(Path.Combine(home, "state/logs/ui.log"));
            Assert.Contains("apphost_pid=", supervisor);
            Assert.Contains("payload_stop_observed version=1.0.0 app_exited=", supervisor);
            Assert.Contains("ui_exited=True", supervisor);
            Assert.Contains("app_granted no_reader=" + noReader + " client_build=build-7 payload_key_bytes=32 authorized=True license_seconds=-1", ui);
            Assert.Contains("status=startup_ready", ui);
            return supervisor;
        }

        [Fact]
        public void TheBotIsStartedCommittedAndWatchedUntilItsUiExits() {
            using (var temp = new Temp()) Assert.Contains("payload_start version=1.0.0 no_reader=True", Run(temp, true, false));
        }

        [Fact]
        public void AVersionThatDoesNotVerifyFallsBackOnceToThePreviousOne() {
            using (var temp = new Temp()) Assert.Contains("startup_failed version=1.1.0 package_rejected: Payload file does not match its manifest: payload.bin", Run(temp, false, true));
        }

        [Fact]
        public void LocalClientHoldsItsLeaseOnlyWhileTheServerGrantsIt() {
            using (var temp = new Temp())
            using (var server = new LocalServer(Path.Combine(temp.Path, "state"), () => 100)) {
                var context = Store.Unprotect(server.ContextPath); context["capability"] = "forged";
                string forged = Path.Combine(temp.Path, "state/runtime/forged.bin"); Store.Protect(forged, context);
                Assert.Throws<UnauthorizedAccessException>(() => new LocalClient(forged, "ui"));
                server.LicenseRemaining = () => TimeSpan.FromSeconds(500);
                using (var client = new LocalClient(server.ContextPath, "ui")) {
                    Assert.True(client.Authorized);
                    Assert.InRange(client.LicenseRemainingSeconds.Value, 490, 500);
                    Assert.Throws<UnauthorizedAccessException>(() => LocalClient.FetchSecrets(server.ContextPath));
                    server.PayloadKey = new byte[32]; server.ClientBuild = "build-7";
                    var secrets = LocalClient.FetchSecrets(server.ContextPath);
                    Assert.Equal(new byte[32], secrets["payload_key"]);
                    Assert.Equal("build-7", secrets["client_build"]);
                    server.Revoke();
                    Assert.Throws<UnauthorizedAccessException>(() => client.Demand());
                    Assert.False(client.Authorized);
                }
            }
        }
    }
}
