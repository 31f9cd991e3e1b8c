/*
 * Opens the app in a Chrome or Edge app window, first starting the local runtime named by
 * current.json when one is installed. A pending update is confirmed if the new client comes up, or
 * rolled back to the previous version if it does not. The window gets the local URL only when a
 * client is healthy, otherwise the online URL.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Small native entry point for the ALNORIX Desktop host.
///
/// Resolves the install root (this executable's directory), starts the local
/// runtime when a version is installed, and opens the application in a
/// minimal Chrome/Edge app window.
///
/// Exit codes: 0 = launched, 10 = no browser, 11 = runtime missing (--check),
/// 20 = browser launch failed, 30 = local client did not start (--client-only),
/// 31 = no installed version (--client-only).
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // The browser is looked up before arguments are read, so --check and --client-only pay for
        // the search too.
        string browser = BrowserHost.FindBrowser(BrowserHost.CandidatePaths(), File.Exists);
        // The trailing separator is trimmed, so Quote(installRoot) never ends in a backslash that would
        // escape its closing quote.
        string installRoot = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // When current.json is missing or holds no valid version, version is null and the host
        // opens the online URL without a runtime.
        Dictionary<string, object> current = DesktopRuntime.ReadJson(Path.Combine(installRoot, "current.json"));
        string version = DesktopRuntime.ValidVersion(DesktopRuntime.Text(current, "version"));

        // --check starts nothing; a null version passes, and only a version whose node.exe is
        // absent fails.
        if (args.Length == 1 && args[0] == "--check")
        {
            if (browser == null) return 10;
            if (version != null && !File.Exists(DesktopRuntime.Node(DesktopRuntime.VersionDir(installRoot, version)))) return 11;
            return 0;
        }

        bool clientOnly = args.Length == 1 && args[0] == "--client-only";
        Application.EnableVisualStyles();
        string url = BrowserHost.AppUrl;
        if (version != null)
        {
            string versionDir = DesktopRuntime.VersionDir(installRoot, version);
            int port = DesktopRuntime.Port(versionDir);
            bool healthy = DesktopRuntime.StartClient(versionDir, port, version);
            bool pending = DesktopRuntime.Text(current, "pending") == "True";
            string previous = DesktopRuntime.ValidVersion(DesktopRuntime.Text(current, "previous"));
            // Rollback needs all four conditions; update.cjs from the previous version runs and is
            // waited for before that version's client is started.
            if (!healthy && pending && previous != null && Directory.Exists(DesktopRuntime.VersionDir(installRoot, previous)))
            {
                string previousDir = DesktopRuntime.VersionDir(installRoot, previous);
                DesktopRuntime.RunNode(previousDir, "update.cjs", "--install-root " + DesktopRuntime.Quote(installRoot) + " --rollback --reason \"client did not start\"", true);
                // The port is read again because the previous version's desktop.json may name a
                // different one.
                versionDir = previousDir; port = DesktopRuntime.Port(versionDir);
                healthy = DesktopRuntime.StartClient(versionDir, port, previous);
                if (!clientOnly) ShowError("تعذر تشغيل التحديث الجديد، فأُعيدت النسخة السابقة. لم تتأثر بياناتك ولا مستنداتك المعلقة.");
            }
            else if (healthy && pending)
            {
                DesktopRuntime.RunNode(versionDir, "update.cjs", "--install-root " + DesktopRuntime.Quote(installRoot) + " --confirm", true);
            }
            // Client-only mode returns here, before any browser check or window.
            if (clientOnly)
            {
                return healthy ? 0 : 30;
            }
            if (healthy)
            {
                url = DesktopRuntime.AppUrl(port);
                // The update check runs only when desktop.json names an update manifest, and it is
                // not waited for; a failed start is ignored so the window still opens.
                if (DesktopRuntime.Text(DesktopRuntime.ReadJson(DesktopRuntime.Script(versionDir, "desktop.json")), "updateManifestUrl") != null)
                {
                    try { DesktopRuntime.RunNode(versionDir, "update.cjs", "--install-root " + DesktopRuntime.Quote(installRoot) + " --check", false); }
                    catch (Win32Exception) { }
                }
            }
            else ShowError("تعذر تشغيل برنامج الحسابات على هذا الجهاز؛ سيفتح ALNORIX عبر الإنترنت دون العمل المحلي.\nأعد تشغيل الجهاز أو أعد التثبيت إن تكرر ذلك.");
        }
        else if (clientOnly) return 31;

        if (browser == null)
        {
            ShowError(
                "يتطلب تشغيل ALNORIX وجود Google Chrome أو Microsoft Edge.\n" +
                "ثبّت أحد المتصفحين من موقعه الرسمي ثم افتح ALNORIX مرة أخرى.");
            return 10;
        }
        try
        {
            // Disposing the Process releases only the handle; the browser keeps running and Main
            // returns 0 without waiting.
            using (Process.Start(BrowserHost.StartInfo(browser, url)))
            {
                return 0;
            }
        }
        catch (Exception failure)
        {
            // Only these three launch failures map to exit code 20; any other exception
            // propagates.
            if (!(failure is Win32Exception) && !(failure is InvalidOperationException) && !(failure is IOException)) throw;
            ShowError(
                "تعذر فتح ALNORIX. تأكد من أن المتصفح يعمل، ثم حاول مرة أخرى.\n" +
                "يمكنك الدخول مباشرة إلى https://alnorix.example من المتصفح.");
            return 20;
        }
    }

    /// <summary>
    /// Right alignment and right-to-left reading suit the Arabic messages; the box blocks until
    /// dismissed.
    /// </summary>
    private static void ShowError(string text)
    {
        MessageBox.Show(
            text,
            "ALNORIX",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information,
            MessageBoxDefaultButton.Button1,
            MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
    }
}
