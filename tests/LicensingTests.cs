using System;
using System.Collections.Generic;
using Xunit;

namespace COTwinBot.Tests {
    public class LicensingTests {
        static Dictionary<string, object> Activation(Dictionary<string, object> credentials, string product = "auto-conquer", string installation = null) {
            return new Dictionary<string, object> { { "status", "active" }, { "product_slug", product }, { "installation_id", installation ?? Json.Str(credentials, "installation_id") }, { "activation_id", Guid.NewGuid().ToString() }, { "activation_secret", "secret-1" } };
        }

        [Fact]
        public void ActivationChecksTheKeyAndTheAnswerAndSendsAStoredSecretAgain() {
            var api = new Api(); var credentials = new Dictionary<string, object> { { "installation_id", Guid.NewGuid().ToString() } };
            Dictionary<string, object> answer = null;
            api.Routes["/activations"] = request => Api.Reply(200, answer);
            using (var license = new Licensing(credentials, api)) {
                foreach (var key in new[] { "", new string('k', 19), new string('k', 201) }) Assert.Throws<ArgumentException>(() => license.Activate(key, "PC"));
                Assert.Empty(api.Requests);
                foreach (var other in new[] { Activation(credentials, product: "other"), Activation(credentials, installation: Guid.NewGuid().ToString()) }) {
                    answer = other;
                    Assert.Equal("INVALID_RESPONSE", Assert.Throws<ServiceError>(() => license.Activate(new string('k', 20), "PC")).Code);
                }
                Assert.False(credentials.ContainsKey("activation_secret"));
                Assert.DoesNotContain("activation_secret", api.Bodies[0]);
                answer = Activation(credentials);
                license.Activate(new string('k', 200), "PC");
                Assert.Equal("secret-1", Json.Str(credentials, "activation_secret"));
                license.Activate(new string('k', 20), "PC");
                Assert.Equal("secret-1", Json.Str(Json.Object(api.Bodies[api.Bodies.Count - 1]), "activation_secret"));
            }
        }

        [Fact]
        public void SessionLengthComesFromTheServerTimesAndIsCapped() {
            var session = Api.Session(3600); var clock = new Clock();
            var api = new Api(); api.Routes["/sessions"] = request => Api.Reply(200, session);
            using (var license = api.Open(out _, clock)) {
                Assert.Equal(600, license.Deadline.Remaining, 3);
                Assert.Null(license.LicenseRemaining);
            }
            // The licence's own expiry is earlier than the session's, so it wins; the licence time
            // counts down on the local clock.
            session["expires_at"] = DateTimeOffset.Parse((string)session["server_time"]).AddSeconds(120).ToString("yyyy-MM-ddTHH:mm:ssZ");
            using (var license = api.Open(out _, clock)) {
                Assert.Equal(120, license.Deadline.Remaining, 3);
                clock.Seconds = 20;
                Assert.Equal(100, license.LicenseRemaining.Value.TotalSeconds, 3);
            }
            session.Remove("expires_at");
            Assert.Equal("INVALID_RESPONSE", Assert.Throws<ServiceError>(() => api.Open(out _, clock)).Code);
            session = Api.Session(); session["server_time"] = ((string)session["server_time"]).TrimEnd('Z');
            Assert.Equal("INVALID_RESPONSE", Assert.Throws<ServiceError>(() => api.Open(out _, clock)).Code);
        }

        [Fact]
        public void AnExpiredSessionIsRenewedOnceAndRetried() {
            var api = new Api(); int calls = 0;
            api.Routes["/releases"] = request => ++calls == 1 ? Api.Reply(401, new { error = new { code = "SESSION_EXPIRED" } }) : Api.Reply(200, new { ok = true });
            using (var license = api.Open(out _)) {
                Assert.True(Json.Bool(license.Authorized("/releases/latest"), "ok"));
                Assert.Equal(2, api.Count("POST /sessions"));
                Assert.True(license.Deadline.Remaining > 0);
            }
        }

        [Fact]
        public void ErrorAnswersBecomeTheirCodesAndAPermanentOneRevokes() {
            var api = new Api();
            api.Routes["/limited"] = request => Api.Reply(429, new { });
            api.Routes["/garbled"] = request => Api.Text(200, "<html>");
            api.Routes["/blocked"] = request => Api.Reply(403, new { error = new { code = "LICENSE_BLOCKED" } });
            using (var license = api.Open(out _)) {
                Assert.Equal("RATE_LIMITED", Assert.Throws<ServiceError>(() => license.Authorized("/limited")).Code);
                Assert.Equal("INVALID_RESPONSE", Assert.Throws<ServiceError>(() => license.Authorized("/garbled")).Code);
                Assert.Null(license.Failure);
                Assert.True(Assert.Throws<ServiceError>(() => license.Authorized("/blocked")).Permanent);
                Assert.Equal(0, license.Deadline.Remaining);
                // The heartbeat notices the revoked deadline within 200 ms; the reason stays.
                System.Threading.Thread.Sleep(500);
                Assert.Contains("License blocked by administrator.", license.Failure);
                Assert.Equal("SESSION_EXPIRED", Assert.Throws<ServiceError>(() => license.Authorized("/limited")).Code);
            }
        }

        [Fact]
        public void LogoutPostsOnce() {
            var api = new Api();
            using (var license = api.Open(out _)) { license.Logout(); license.Logout(); }
            Assert.Equal(1, api.Count("POST /sessions/logout"));
        }
    }
}
