/*
 * Stand-in for upd_engine.exe, the update engine that ships beside the app and is not part of this
 * source. It has no release source: it finds and installs no updates. It speaks UpdateWindow's
 * side of the exchange, started as upd_engine.exe "<install folder>" <app process id>: one JSON
 * request a line on standard input, {"id":N,"method":"..."}, and one answer a line on standard
 * output, {"id":N,"snapshot":{"revision":R,"status":{...},"result":...}}. It ends at the end of its
 * input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;

internal static class Program
{
    private static void Main(string[] args)
    {
        JavaScriptSerializer json = new JavaScriptSerializer();
        string app = args.Length > 0 ? Path.Combine(args[0], "CalneRio.exe") : null;
        string installed = app != null && File.Exists(app) ? FileVersionInfo.GetVersionInfo(app).FileVersion : null;
        int revision = 0;
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Dictionary<string, object> request;
            try { request = json.Deserialize<Dictionary<string, object>>(line); }
            catch (ArgumentException) { continue; }
            catch (InvalidOperationException) { continue; }
            if (request == null) continue;
            object id, method;
            request.TryGetValue("id", out id);
            request.TryGetValue("method", out method);
            Dictionary<string, object> answer = new Dictionary<string, object> { { "id", id } };
            switch (method as string)
            {
                case "evaluateStartupGate":
                    answer["snapshot"] = Snapshot(++revision, installed, new Dictionary<string, object> { { "blocked", false } });
                    break;
                case "install":
                    answer["snapshot"] = Snapshot(++revision, installed, "noUpdate");
                    break;
                case "getStatus":
                case "confirmHealthy":
                case "initialize":
                case "checkForUpdates":
                case "startDownload":
                case "onAppClosing":
                    answer["snapshot"] = Snapshot(++revision, installed, null);
                    break;
            }
            // An unknown method gets no snapshot, which fails that request on the app's side.
            Console.WriteLine(json.Serialize(answer));
            Console.Out.Flush();
        }
    }

    private static Dictionary<string, object> Snapshot(int revision, string installed, object result)
    {
        Dictionary<string, object> snapshot = new Dictionary<string, object>
        {
            { "revision", revision },
            { "status", new Dictionary<string, object> { { "phase", "upToDate" }, { "installedVersion", installed }, { "blocksApplication", false } } }
        };
        if (result != null) snapshot["result"] = result;
        return snapshot;
    }
}
