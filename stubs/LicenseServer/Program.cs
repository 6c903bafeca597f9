// Stand-in for the online licensing API, which can't be had here. It reads each request as the
// service would and always refuses: it never grants an activation, a session, a release or a key.
// Usage: LicenseServer.exe PORT (serves http://127.0.0.1:PORT/, the value for COTWINBOT_API_URL).
using System;
using System.IO;
using System.Net;
using System.Text;
using COTwinBot;

static class LicenseServer {
    static int Main(string[] args) {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
        listener.Start();
        Console.WriteLine("License server stand-in on http://127.0.0.1:" + args[0] + " (refuses every request)");
        while (true) {
            var context = listener.GetContext();
            try {
                string body; using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                string path = context.Request.Url.AbsolutePath.TrimEnd('/');
                bool post = context.Request.HttpMethod == "POST";
                if (post && path == "/activations") { if (Activation(body)) Refuse(context, 403, "LICENSE_BLOCKED"); else Refuse(context, 400, "INVALID_REQUEST"); }
                else if (post && path == "/sessions") Refuse(context, 401, "INVALID_CREDENTIALS");
                else Refuse(context, 401, "SESSION_EXPIRED");
            } catch (Exception error) { Console.Error.WriteLine(error.Message); context.Response.Abort(); }
        }
    }

    /// <summary>
    /// True when the body has the shape of an activation request.
    /// </summary>
    static bool Activation(string body) {
        try {
            var request = Json.Object(body); Guid id;
            string key = Json.Str(request, "license_key"), name = Json.Str(request, "installation_name");
            return key.Length >= 20 && key.Length <= 200 && name.Length <= 100 && Json.Str(request, "product_slug") == "auto-conquer" && Guid.TryParse(Json.Str(request, "installation_id"), out id);
        } catch (InvalidDataException) { return false; }
    }

    static void Refuse(HttpListenerContext context, int status, string code) {
        Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " -> " + status + " " + code);
        byte[] bytes = Encoding.UTF8.GetBytes(Json.Encode(new { error = new { code = code } }));
        context.Response.StatusCode = status; context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length; context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.Close();
    }
}
