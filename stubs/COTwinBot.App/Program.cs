// Stand-in for the bot app (COTwinBot.App.exe), the product's payload, which is not part of this
// project. It holds a lease from the launcher through LocalClient as the real app does, prints what
// it was granted and runs while authorized; with COTWINBOT_APP_SECONDS set it reports its UI exited
// after that many seconds and ends with 0.
using System;
using System.Threading;
using COTwinBot;

static class App {
    static int Main(string[] args) {
        string context = null, stateRoot = null; bool noReader = false;
        for (int i = 0; i < args.Length; i++) {
            if (args[i] == "--context" && i + 1 < args.Length) context = args[++i];
            else if (args[i] == "--state-root" && i + 1 < args.Length) stateRoot = args[++i];
            else if (args[i] == "--no-reader") noReader = true;
        }
        var secrets = LocalClient.FetchSecrets(context);
        using (var client = new LocalClient(context, "ui")) {
            client.Status("startup_ready");
            string granted = "app_granted no_reader=" + noReader + " client_build=" + secrets["client_build"] + " payload_key_bytes=" + ((byte[])secrets["payload_key"]).Length + " authorized=" + client.Authorized + " license_seconds=" + client.LicenseRemainingSeconds;
            Console.WriteLine(granted); ProcessDiagnostics.Write(stateRoot, "ui", granted);
            string limit = Environment.GetEnvironmentVariable("COTWINBOT_APP_SECONDS");
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (client.Authorized) {
                if (limit != null && clock.Elapsed.TotalSeconds >= double.Parse(limit)) {
                    // Two polls pass before the end, so the launcher sees the status.
                    client.Status("exited"); Thread.Sleep(1200);
                    Console.WriteLine("app: exited after " + limit + " s");
                    return 0;
                }
                Thread.Sleep(100);
            }
            Console.WriteLine("app: authorization ended");
            return 0;
        }
    }
}
