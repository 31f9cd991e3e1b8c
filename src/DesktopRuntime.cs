using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Resolves and starts the local runtime that is currently installed. The
/// version is validated before any path is built, and a local health response
/// is used as a stronger witness than a PID or process name.
/// </summary>
internal static class DesktopRuntime
{
    internal const int DefaultPort = 41996;
    /// <summary>
    /// Three dot-separated digit groups: "1.2.30" passes, while "1.2" or "..\1.2.3" fail, so a
    /// version never adds separators or parent segments to a path.
    /// </summary>
    private static readonly Regex VersionPattern = new Regex(@"^\d{1,4}\.\d{1,4}\.\d{1,6}$");
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    internal static Dictionary<string, object> ReadJson(string file)
    {
        try
        {
            // A missing file, an unreadable file or malformed JSON all give null, which Text
            // accepts, so callers chain the two without checks.
            return File.Exists(file) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file)) : null;
        }
        catch (ArgumentException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (IOException) { return null; }
    }

    internal static string Text(Dictionary<string, object> json, string key)
    {
        object value;
        return json != null && json.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : null;
    }

    internal static string ValidVersion(string value)
    {
        return value != null && VersionPattern.IsMatch(value) ? value : null;
    }

    internal static string VersionDir(string root, string version)
    {
        return Path.Combine(root, "versions", version);
    }

    internal static string Node(string versionDir)
    {
        return Path.Combine(versionDir, @"runtime\node.exe");
    }

    internal static string Script(string versionDir, string name)
    {
        return Path.Combine(versionDir, @"app\services\accounting\desktop", name);
    }

    internal static int Port(string versionDir)
    {
        int port;
        string value = Text(ReadJson(Script(versionDir, "desktop.json")), "port");
        // Only ports 1024 through 65535 are accepted; "80", a non-number or a missing desktop.json
        // all fall back to DefaultPort.
        return int.TryParse(value, out port) && port >= 1024 && port <= IPEndPoint.MaxPort ? port : DefaultPort;
    }

    internal static string AppUrl(int port)
    {
        // BrowserHost.AppUrl already has a query, so the port is appended with &, ending in
        // alnorixApp=desktop&alnorixLocal=41996 for port 41996.
        return BrowserHost.AppUrl + "&alnorixLocal=" + port;
    }

    internal static string Quote(string value)
    {
        return "\"" + value.Replace("\"", "") + "\"";
    }

    internal static Dictionary<string, object> Health(int port)
    {
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/alnorix/desktop/health");
            request.Timeout = 1500;
            request.Proxy = null;
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                Dictionary<string, object> health = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                // Convert.ToString turns a JSON true into "True", so only an ok of true counts;
                // any other body, error status or timeout gives null.
                return Text(health, "ok") == "True" ? health : null;
            }
        }
        catch (WebException) { return null; }
        catch (IOException) { return null; }
        catch (ArgumentException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    internal static bool Healthy(int port)
    {
        return Health(port) != null;
    }

    internal static void Shutdown(int port, string installation)
    {
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/alnorix/desktop/shutdown");
            request.Method = "POST";
            request.Timeout = 3000;
            request.Proxy = null;
            request.ContentLength = 0;
            request.Headers["x-alnorix-installation"] = installation ?? "";
            using (request.GetResponse())
            {
            }
        }
        catch (WebException) { }
        // Whether or not the request succeeded, waits up to 40 × 250 ms, about 10 seconds plus
        // probe time, for health to stop answering, then returns either way.
        for (int attempt = 0; attempt < 40 && Healthy(port); attempt++)
        {
            Thread.Sleep(250);
        }
    }

    internal static int RunNode(string versionDir, string script, string arguments, bool wait)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo(Node(versionDir), Quote(Script(versionDir, script)) + " " + arguments);
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.WindowStyle = ProcessWindowStyle.Hidden;
        startInfo.WorkingDirectory = Path.GetDirectoryName(Script(versionDir, script));
        // Disposing releases only the handle, so with wait false the node process keeps running
        // and 0 comes back at once.
        using (Process process = Process.Start(startInfo))
        {
            if (!wait) return 0;
            // Waits up to 120000 ms, two minutes; a timeout returns -1 and leaves the process
            // running.
            return process.WaitForExit(120000) ? process.ExitCode : -1;
        }
    }

    internal static bool StartClient(string versionDir, int port, string version)
    {
        Dictionary<string, object> health = Health(port);
        // A client already reporting this version is reused; one reporting another version is
        // asked to shut down before a new one starts on the same port.
        if (health != null && Text(health, "version") == version) return true;
        if (health != null) Shutdown(port, Text(health, "installation"));
        if (!File.Exists(Node(versionDir)) || !File.Exists(Script(versionDir, "main.cjs"))) return false;
        RunNode(versionDir, "main.cjs", "", false);
        // Polls up to 120 × 250 ms, about 30 seconds; a null Health makes Text null, so only the
        // matching version ends the loop early.
        for (int attempt = 0; attempt < 120; attempt++)
        {
            Thread.Sleep(250);
            if (Text(Health(port), "version") == version) return true;
        }
        return false;
    }
}
