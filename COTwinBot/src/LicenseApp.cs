/*
 * Turns licensing-service replies into errors and a local session deadline. ServiceError carries a
 * response code, marks some codes as permanent and builds a user-facing message. SessionDeadline
 * checks a session response's timestamps, sets an expiry on a monotonic clock such as MonoClock,
 * and returns how long to wait before the next heartbeat. Revoke is one-way, and all deadline
 * state is guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace COTwinBot {
public sealed class ServiceError : Exception {
    public readonly string Code;
    public readonly bool Permanent;
    public readonly string Operation;
    public readonly int HttpStatus;
    public ServiceError(string code) : this(code, "", 0) { }
    public ServiceError(string code, string operation, int httpStatus) : base(Describe(code, operation, httpStatus)) {
        Code = code;
        // Permanent is set only for the six license and credential codes listed; codes such as
        // RATE_LIMITED or HTTP_TIMEOUT leave it false.
        Permanent = code == "LICENSE_BLOCKED" || code == "LICENSE_EXPIRED" || code == "INSTALLATION_REVOKED" || code == "INVALID_CREDENTIALS" || code == "INSTALLATION_CREDENTIAL_REQUIRED" || code == "INSTALLATION_LIMIT_REACHED";
        Operation = operation; HttpStatus = httpStatus;
    }
    /// <summary>
    /// Accepts an uppercase letter followed by up to 63 uppercase letters, digits or underscores;
    /// null or anything else becomes INVALID_RESPONSE.
    /// </summary>
    public static string SafeCode(string code) { return code != null && Regex.IsMatch(code, "^[A-Z][A-Z0-9_]{0,63}$") ? code : "INVALID_RESPONSE"; }
    /// <summary>
    /// For example, ("RATE_LIMITED", "session", 429) gives "Session validation: Temporary request
    /// limit reached. Wait before retrying.", then a new line and "Code: RATE_LIMITED (HTTP 429)."
    /// An unknown operation adds no prefix, and a status of 0 leaves out the HTTP part.
    /// </summary>
    private static string Describe(string code, string operation, int status) { var p = operation == "activation" ? "Activation: " : (operation == "session" ? "Session validation: " : (operation == "release" ? "Update check: " : (operation == "download_grant" ? "Download authorization: " : ""))); return p + MessageFor(code) + Environment.NewLine + "Code: " + SafeCode(code) + (status > 0 ? " (HTTP " + status + ")" : "") + "."; }
    private static string MessageFor(string code) {
        switch(code){ case "LICENSE_BLOCKED": return "License blocked by administrator."; case "LICENSE_EXPIRED": return "License expired."; case "INSTALLATION_REVOKED": return "This installation was revoked."; case "INSTALLATION_LIMIT_REACHED": return "Installation limit reached. Ask the administrator to release a slot in the dashboard."; case "INVALID_CREDENTIALS": case "INSTALLATION_CREDENTIAL_REQUIRED": return "Invalid or missing credentials. Ask the administrator to recover access; the installation ID was preserved."; case "RATE_LIMITED": return "Temporary request limit reached. Wait before retrying."; case "INVALID_REQUEST": return "The API rejected the submitted data. Check the license key. If this persists, give the error code to the administrator."; case "SERVICE_NOT_CONFIGURED": return "The licensing service is not configured on the server. Ask the administrator to check the service configuration."; case "HTTP_TIMEOUT": return "Licensing service timed out. Try again later."; case "TLS_FAILURE": return "Could not establish a trusted HTTPS connection. Check the certificate and network settings on this Windows installation."; case "INVALID_RESPONSE": return "Licensing service returned an unexpected response format."; default: return "Service unavailable or invalid response. Try reopening later."; }
    }
}
/// <summary>
/// Stopwatch time only moves forward, so changes to the wall clock cannot shorten or extend a
/// deadline.
/// </summary>
public sealed class MonoClock : IClock {
    private readonly Stopwatch watch = Stopwatch.StartNew();
    public double Seconds { get { return watch.Elapsed.TotalSeconds; } }
}
public sealed class SessionDeadline {
    private readonly IClock clock; private double deadline; private bool revoked; private readonly object sync = new object();
    public SessionDeadline(IClock clock) { this.clock = clock; }
    /// <summary>
    /// This is 0 before the first Accept, because the deadline starts at 0. It is also 0 after
    /// Revoke or once the deadline has passed.
    /// </summary>
    public double Remaining { get { lock(sync) { return revoked ? 0 : Math.Max(0, deadline - clock.Seconds); } } }
    public void Revoke() { lock(sync) { revoked = true; } }
    public double Accept(Dictionary<string, object> response, double requestStart) {
        // The expires_at key must be present but may be null. The earlier of the two expiry times
        // wins, and the lifetime is capped at 600 s. For example, server 12:00:00Z and session
        // expiry 12:20:00Z give 1200 s, capped to 600.
        var server = Date(response, "server_time"); var expires = Date(response, "session_expires_at"); object serviceExpires; if (!response.TryGetValue("expires_at", out serviceExpires)) throw new ServiceError("INVALID_RESPONSE"); if (serviceExpires != null) { var service = Date(response, "expires_at"); if (service < expires) expires = service; } var maxTtl = 600.0; var ttl = Math.Min(maxTtl, (expires - server).TotalSeconds); var interval = Json.Int(response, "heartbeat_interval_seconds"); if (ttl <= 0 || interval <= 0 || string.IsNullOrWhiteSpace(Json.Str(response, "session_token"))) throw new ServiceError("INVALID_RESPONSE");
        // The lifetime is counted from the local time the request started, not from server time,
        // so clock skew between the machines does not matter.
        var candidate = requestStart + ttl; lock(sync) { if (revoked || candidate <= clock.Seconds) throw new ServiceError("SESSION_EXPIRED"); deadline = candidate; }
        // For example, ttl 600 with interval 120 gives min(300, 120, 300) = 120 s. With ttl 1 and
        // interval 60, the result is 0.5 s.
        return Math.Min(300, Math.Min(interval, Math.Max(0.25, ttl/2)));
    }
    /// <summary>
    /// A timestamp without a Z or a ±hh:mm offset is rejected, so local-time strings are never
    /// accepted.
    /// </summary>
    private static DateTimeOffset Date(Dictionary<string, object> o, string k) { var s = Json.Str(o, k); if (!s.EndsWith("Z", StringComparison.OrdinalIgnoreCase) && !Regex.IsMatch(s, @"[+-]\d\d:\d\d$")) throw new ServiceError("INVALID_RESPONSE"); DateTimeOffset v; if (!DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out v)) throw new ServiceError("INVALID_RESPONSE"); return v; }
}
}
