/*
 * Talks to a licensing web service over HTTP: it activates an installation key, opens a session
 * whose token authorizes later calls, keeps that session renewed from a background loop, and logs
 * out on shutdown. Every call goes through Request, which caps time and body size and turns any
 * failure into a ServiceError with a code, reported through the optional diagnostic callback. The
 * semaphore serial keeps renewals, authorized calls and logout from overlapping, and token is only
 * replaced while it is held. Open must succeed before Authorized can work, and Dispose runs
 * Logout, waits briefly for the heartbeat, then disposes the HttpClient.
 */
namespace COTwinBot
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    public sealed class Licensing : IDisposable
    {
        /// <summary>
        /// Read once when the type is first initialized; the environment variable wins when set.
        /// </summary>
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("COTWINBOT_API_URL") ?? "https://licensing.example/api/v1";
        private readonly HttpClient http;
        private readonly IClock clock;
        /// <summary>
        /// Shared with the caller rather than copied: Activate writes the new activation_secret
        /// into this dictionary and returns the same instance.
        /// </summary>
        private readonly Dictionary<string, object> credentials;
        private readonly Action<string> diagnostic;
        private readonly SemaphoreSlim serial = new SemaphoreSlim(1, 1);
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        /// <summary>
        /// Bearer token from the last successful renewal; it stays null until Open succeeds, and
        /// Logout skips the server call while it is null.
        /// </summary>
        private string token;
        /// <summary>
        /// Clock time in seconds at which the heartbeat renews next; success sets it from the
        /// deadline's delay, failures set it from a backoff.
        /// </summary>
        private double nextRenew;
        private Task heartbeat;
        /// <summary>
        /// Set to 1 by the first Logout through Interlocked.Exchange, so repeated Logout or Dispose
        /// calls return at once.
        /// </summary>
        private int closed;
        public readonly SessionDeadline Deadline;
        public string Failure { get; private set; }
        /// <summary>
        /// These three fields are read and written under lock(Deadline) so LicenseRemaining never
        /// mixes values from two renewals.
        /// </summary>
        private DateTimeOffset? licenseExpiry;
        private DateTimeOffset licenseServerTime;
        private double licenseObserved;
        public TimeSpan? LicenseRemaining
        {
            get
            {
                lock (Deadline)
                {
                    // Uses the server's own expiry-minus-server-time gap minus local elapsed time,
                    // so local wall-clock skew does not matter; e.g. expiry one hour after
                    // server_time with 600 clock seconds since signing gives 3000 seconds. Clamped
                    // at zero; null means no expiry was given.
                    return licenseExpiry == null ? (TimeSpan?)null : TimeSpan.FromSeconds(Math.Max(0, (licenseExpiry.Value - licenseServerTime).TotalSeconds - (clock.Seconds - licenseObserved)));
                }
            }
        }

        /// <summary>
        /// Returns rather than throws so callers write throw Report(...); a throwing diagnostic
        /// callback is swallowed so it cannot replace the real error.
        /// </summary>
        private ServiceError Report(string code, string operation, int status)
        {
            var error = new ServiceError(ServiceError.SafeCode(code), operation, status);
            if (diagnostic != null)
            {
                try { diagnostic("operation=" + operation + " code=" + error.Code + " http_status=" + status); } catch { }
            }
            return error;
        }

        public Licensing(Dictionary<string, object> credentials, HttpMessageHandler handler = null, IClock clock = null) : this(credentials, handler, clock, null) { }

        public Licensing(Dictionary<string, object> credentials, HttpMessageHandler handler, IClock clock, Action<string> diagnostic)
        {
            this.credentials = credentials;
            this.clock = clock ?? new MonoClock();
            Deadline = new SessionDeadline(this.clock);
            this.diagnostic = diagnostic;
            // Without a caller handler, redirects are not followed, so a 3xx reply comes back as a
            // non-success status and becomes an error below.
            http = handler == null ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) : new HttpClient(handler);
            http.Timeout = TimeSpan.FromSeconds(15);
            http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        }

        private async Task<Dictionary<string, object>> Request(string path, object body, string bearer, CancellationToken ct)
        {
            // The label is used only in diagnostics; any path not matched is labelled
            // download_grant.
            string operation = path == "/activations" ? "activation" : path == "/sessions" ? "session" : path == "/sessions/logout" ? "logout" : path.StartsWith("/releases/latest", StringComparison.Ordinal) ? "release" : "download_grant";
            // Stays 0 when the failure happens before response headers arrive, such as timeouts or
            // connection errors.
            int status = 0;
            using (var request_timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                try
                {
                    // Adds a 15-second limit on top of the caller's token; cancellation from
                    // either surfaces as OperationCanceledException and maps to HTTP_TIMEOUT
                    // below.
                    request_timeout.CancelAfter(15000);
                    ct = request_timeout.Token;
                    var method = body == null ? HttpMethod.Get : HttpMethod.Post;
                    using (var message = new HttpRequestMessage(method, BaseUrl + path))
                    {
                        if (body != null) message.Content = new StringContent(Json.Encode(body), Encoding.UTF8, "application/json");
                        if (bearer != null) message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
                        // Headers-only completion lets the body be streamed through the size cap
                        // below instead of being buffered whole.
                        using (var response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                        {
                            status = (int)response.StatusCode;
                            using (var body_timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                            {
                                // Gives body reading its own 15 seconds from when headers arrive,
                                // while still linked to the request limit, so whichever ends first
                                // stops the read.
                                body_timeout.CancelAfter(15000);
                                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                using (var output = new System.IO.MemoryStream())
                                {
                                    byte[] buffer = new byte[8192]; int count;
                                    while ((count = await input.ReadAsync(buffer, 0, buffer.Length, body_timeout.Token).ConfigureAwait(false)) > 0)
                                    {
                                        // Checked before writing, so the buffer never grows past
                                        // 1048576 bytes; e.g. 1045000 bytes held plus an 8192-byte
                                        // chunk is rejected.
                                        if (output.Length + count > 1048576) throw new ServiceError("INVALID_RESPONSE");
                                        output.Write(buffer, 0, count);
                                    }
                                    Dictionary<string, object> result;
                                    // The body is parsed before the status is checked, so an error
                                    // reply that is not a JSON object becomes INVALID_RESPONSE
                                    // instead of a status-based code.
                                    try { result = Json.Object(Encoding.UTF8.GetString(output.ToArray())); }
                                    catch { throw new ServiceError("INVALID_RESPONSE"); }
                                    if (!response.IsSuccessStatusCode)
                                    {
                                        // 429 always means RATE_LIMITED; otherwise a string
                                        // error.code from the body is used after passing through
                                        // SafeCode, else SERVICE_UNAVAILABLE.
                                        string code = "SERVICE_UNAVAILABLE";
                                        if (response.StatusCode == (System.Net.HttpStatusCode)429) code = "RATE_LIMITED";
                                        else if (result.TryGetValue("error", out object e) && e is Dictionary<string, object> && ((Dictionary<string, object>)e).TryGetValue("code", out object c) && c is string) code = ServiceError.SafeCode((string)c);
                                        throw new ServiceError(code);
                                    }
                                    return result;
                                }
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    ServiceError known = exception as ServiceError;
                    string code = known != null ? known.Code : exception is OperationCanceledException ? "HTTP_TIMEOUT" : "SERVICE_UNAVAILABLE";
                    // Walks the whole InnerException chain; any TLS authentication or trust
                    // failure anywhere overrides the code chosen above.
                    for (Exception candidate = exception; candidate != null; candidate = candidate.InnerException)
                    {
                        if (candidate is System.Security.Authentication.AuthenticationException || (candidate is System.Net.WebException && (((System.Net.WebException)candidate).Status == System.Net.WebExceptionStatus.TrustFailure || ((System.Net.WebException)candidate).Status == System.Net.WebExceptionStatus.SecureChannelFailure))) code = "TLS_FAILURE";
                    }
                    throw Report(code, operation, status);
                }
            }
        }
        /// <summary>
        /// Blocking call; the key must be 20 to 200 characters and the name is cut to its first 100
        /// characters. An existing activation_secret is sent along.
        /// </summary>
        public Dictionary<string, object> Activate(string key, string name)
        {
            if (key.Length < 20 || key.Length > 200) throw new ArgumentException("Key must contain 20 to 200 characters.");
            var request = new Dictionary<string, object> { { "license_key", key }, { "product_slug", "auto-conquer" }, { "installation_id", Json.Str(credentials, "installation_id") }, { "installation_name", name.Substring(0, Math.Min(100, name.Length)) } };
            if (credentials.ContainsKey("activation_secret")) request.Add("activation_secret", Json.Str(credentials, "activation_secret"));
            var response = Request("/activations", request, null, cancel.Token).GetAwaiter().GetResult();
            try
            {
                // Any mismatch, or any exception from reading missing fields, is caught below and
                // reported as INVALID_RESPONSE with status 200.
                if (Json.Str(response, "status") != "active" || Json.Str(response, "product_slug") != "auto-conquer" || Json.Str(response, "installation_id") != Json.Str(credentials, "installation_id") || !Guid.TryParse(Json.Str(response, "activation_id"), out _) || string.IsNullOrWhiteSpace(Json.Str(response, "activation_secret"))) throw new ServiceError("INVALID_RESPONSE");
            }
            catch { throw Report("INVALID_RESPONSE", "activation", 200); }
            credentials["activation_secret"] = Json.Str(response, "activation_secret");
            return credentials;
        }

        /// <summary>
        /// Callers must hold serial. The time is taken before the request, so elapsed time includes
        /// the round trip and deadline estimates err early.
        /// </summary>
        private async Task RenewLocked()
        {
            double signed_at = clock.Seconds;
            var response = await Request("/sessions", new { product_slug = "auto-conquer", installation_id = Json.Str(credentials, "installation_id"), activation_secret = Json.Str(credentials, "activation_secret") }, null, cancel.Token).ConfigureAwait(false);
            try
            {
                if (Json.Str(response, "product_slug") != "auto-conquer" || !Guid.TryParse(Json.Str(response, "activation_id"), out _)) throw new ServiceError("INVALID_RESPONSE");
                double delay = Deadline.Accept(response, signed_at);
                token = Json.Str(response, "session_token");
                nextRenew = signed_at + delay;
                lock (Deadline)
                {
                    // The indexer throws when expires_at is absent, which ends as
                    // INVALID_RESPONSE; an explicit null means the license has no expiry.
                    licenseExpiry = response["expires_at"] == null ? (DateTimeOffset?)null : DateTimeOffset.Parse(Json.Str(response, "expires_at"), System.Globalization.CultureInfo.InvariantCulture);
                    licenseServerTime = DateTimeOffset.Parse(Json.Str(response, "server_time"), System.Globalization.CultureInfo.InvariantCulture);
                    licenseObserved = signed_at;
                }
            }
            catch (ServiceError exception) { throw Report(exception.Code, "session", 200); }
            catch { throw Report("INVALID_RESPONSE", "session", 200); }
        }

        public void Open()
        {
            serial.Wait(cancel.Token);
            // The first renewal runs synchronously, so its error reaches the caller and the
            // heartbeat is never started.
            try { RenewLocked().GetAwaiter().GetResult(); }
            finally { serial.Release(); }
            heartbeat = Task.Run(async () =>
            {
                var random = new Random();
                int attempt = 0;
                // Polls every 200 ms until nextRenew is reached rather than sleeping the full
                // interval, so deadline expiry and cancellation are noticed quickly.
                while (!cancel.IsCancellationRequested)
                {
                    try
                    {
                        if (Deadline.Remaining <= 0)
                        {
                            // Keeps an earlier failure message if one was already recorded.
                            Failure = Failure ?? "Online session expired.";
                            Deadline.Revoke();
                            return;
                        }
                        if (clock.Seconds < nextRenew)
                        {
                            await Task.Delay(200, cancel.Token).ConfigureAwait(false);
                            continue;
                        }
                        await serial.WaitAsync(cancel.Token).ConfigureAwait(false);
                        try
                        {
                            // Checked again after taking the lock because Authorized may have
                            // renewed and moved nextRenew while this loop waited.
                            if (clock.Seconds >= nextRenew) await RenewLocked().ConfigureAwait(false);
                            attempt = 0;
                        }
                        finally { serial.Release(); }
                    }
                    catch (OperationCanceledException) { return; }
                    catch (ServiceError exception)
                    {
                        if (exception.Permanent) { Failure = exception.Message; Deadline.Revoke(); return; }
                        // Backoff of 5, 10, 20, 40, then 60 seconds at most (5 × 2^4 = 80 is
                        // capped), plus up to 3 seconds of jitter; e.g. attempt 2 waits 20 to 23
                        // seconds.
                        double delay = Math.Min(60.0, 5.0 * Math.Pow(2.0, Math.Min(4, attempt++))) + random.NextDouble() * 3.0;
                        nextRenew = clock.Seconds + delay;
                    }
                    catch { nextRenew = clock.Seconds + 10.0; }
                }
            });
        }
        /// <summary>
        /// Holds serial for the whole call, including the single retry, so the heartbeat cannot
        /// renew mid-request.
        /// </summary>
        public Dictionary<string, object> Authorized(string path, object body = null)
        {
            serial.Wait(cancel.Token);
            try
            {
                if (Deadline.Remaining <= 0) throw new ServiceError("SESSION_EXPIRED");
                try { return Request(path, body, token, cancel.Token).GetAwaiter().GetResult(); }
                catch (ServiceError exception)
                {
                    if (exception.Permanent) { Failure = exception.Message; Deadline.Revoke(); throw; }
                    if (exception.Code != "SESSION_EXPIRED") throw;
                    // On SESSION_EXPIRED, renews once and retries once; if either fails the
                    // deadline is revoked and the error rethrown.
                    try { RenewLocked().GetAwaiter().GetResult(); return Request(path, body, token, cancel.Token).GetAwaiter().GetResult(); }
                    catch { Deadline.Revoke(); throw; }
                }
            }
            catch (ServiceError exception) { if (exception.Permanent) { Failure = exception.Message; Deadline.Revoke(); } throw; }
            finally { serial.Release(); }
        }
        public void Logout()
        {
            if (Interlocked.Exchange(ref closed, 1) != 0) return;
            // Revoking and cancelling first stops the heartbeat and aborts requests on
            // cancel.Token, which lets any holder of serial release it.
            Deadline.Revoke();
            cancel.Cancel();
            // Waits at most one second for an in-flight holder; if the lock is not acquired, no
            // logout request is sent.
            if (!serial.Wait(1000)) return;
            try
            {
                try
                {
                    // Uses its own 2-second token because cancel is already cancelled; any error
                    // is ignored.
                    using (var timeout = new CancellationTokenSource(2000))
                    {
                        if (token != null) Request("/sessions/logout", new { }, token, timeout.Token).GetAwaiter().GetResult();
                    }
                }
                catch { }
            }
            finally { serial.Release(); }
        }

        public void Dispose()
        {
            Logout();
            // Waits up to 2 seconds for the heartbeat to exit; errors from the wait are ignored so
            // the HttpClient is still disposed.
            try { if (heartbeat != null) heartbeat.Wait(2000); }
            catch { }
            http.Dispose();
        }
    }
}
