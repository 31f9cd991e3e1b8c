/*
 * Integration tests that run the launcher's shell stubs against a throwaway install root and check
 * exit codes, files written under that root and the local service's health reply. Install lays out
 * a version and records its port, Start runs one launcher job, and DesktopRuntime helpers read the
 * results back. Dispose shuts down every recorded port and then deletes the root, so each test
 * must install through Install for its service to be stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>Each job of the launcher, started through stubs/start from an install root laid out by stubs/install.</summary>
public class JobTests : IDisposable
{
    /// <summary>
    /// Climbs four directories from the test binary folder to reach the stubs folder.
    /// </summary>
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    /// <summary>
    /// Ports passed to Install, in order; a port installed twice is shut down twice in Dispose.
    /// </summary>
    private readonly List<int> ports = new List<int>();

    /// <summary>
    /// Arguments are joined with single spaces and not quoted, so each must be free of spaces; the
    /// call blocks until the script exits and returns its exit code.
    /// </summary>
    private static int Run(string script, params object[] args)
    {
        using (Process process = Process.Start(new ProcessStartInfo("sh", Path.Combine(Stubs, script) + " " + string.Join(" ", args)) { UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    private void Install(string version, int port)
    {
        // Recorded before the install runs, so Dispose still tries to stop this port if the
        // assertion below fails.
        ports.Add(port);
        Assert.Equal(0, Run("install", root, version, port));
    }

    private int Start(string arg = "")
    {
        return Run("start", root, arg);
    }

    private string InRoot(string path)
    {
        return Path.Combine(root, path);
    }

    private string Desktop(string version, string file)
    {
        return DesktopRuntime.Script(DesktopRuntime.VersionDir(root, version), file);
    }

    private string Node(string version)
    {
        return DesktopRuntime.Node(DesktopRuntime.VersionDir(root, version));
    }

    private static string ServedVersion(int port)
    {
        return DesktopRuntime.Text(DesktopRuntime.Health(port), "version");
    }

    public void Dispose()
    {
        // Each service is asked to stop using the installation value from its own health reply,
        // not the test's root.
        foreach (int port in ports)
            DesktopRuntime.Shutdown(port, DesktopRuntime.Text(DesktopRuntime.Health(port), "installation"));
        Directory.Delete(root, true);
    }

    [Fact]
    public void CheckFindsBrowserAndRuntime()
    {
        Install("1.0.0", 42101);
        Assert.Equal(0, Start("--check"));
        File.Delete(Node("1.0.0"));
        // With the runtime deleted the check is expected to exit 11; deleting the browser as well
        // gives 10, so a missing browser is reported ahead of a missing runtime.
        Assert.Equal(11, Start("--check"));
        Directory.Delete(InRoot("browser"), true);
        Assert.Equal(10, Start("--check"));
        // A check must not leave a service running on the port.
        Assert.Null(DesktopRuntime.Health(42101));
    }

    [Fact]
    public void ClientOnlyStartsTheCurrentVersion()
    {
        Install("1.0.0", 42102);
        Assert.Equal(0, Start("--client-only"));
        Assert.Equal("1.0.0", ServedVersion(42102));
        DesktopRuntime.Shutdown(42102, root);
        File.Delete(Node("1.0.0"));
        // Exit 30 is expected when the current version cannot run, and 31 when current.json is
        // gone.
        Assert.Equal(30, Start("--client-only"));
        File.Delete(InRoot("current.json"));
        Assert.Equal(31, Start("--client-only"));
    }

    [Fact]
    public void StartOpensTheAppWindowWithTheLocalPort()
    {
        Install("1.0.0", 42103);
        // Written by the browser stub; its last line holds the arguments of the latest launch.
        string launches = InRoot("browser/Google/Chrome/Application/launches.log");
        Assert.Equal(0, Start());
        Assert.Equal("--app=https://alnorix.example/?alnorixApp=desktop&alnorixLocal=42103", File.ReadAllLines(launches).Last());
        File.Delete(InRoot("current.json"));
        Assert.Equal(0, Start());
        // Without current.json there is no local port, so the URL loses its local-port parameter
        // but the window still opens.
        Assert.Equal("--app=https://alnorix.example/?alnorixApp=desktop", File.ReadAllLines(launches).Last());
    }

    [Fact]
    public void PendingUpdateIsConfirmedOnceHealthy()
    {
        Install("1.1.0", 42104);
        File.WriteAllText(InRoot("current.json"), "{\"version\": \"1.1.0\", \"pending\": true}");
        Assert.Equal(0, Start("--client-only"));
        // A healthy start is expected to clear the pending flag and log the confirmation.
        Assert.Equal("False", DesktopRuntime.Text(DesktopRuntime.ReadJson(InRoot("current.json")), "pending"));
        Assert.Contains("confirm 1.1.0", File.ReadAllText(InRoot("update.log")));
    }

    [Fact]
    public void FailedUpdateIsRolledBack()
    {
        Install("1.0.0", 42105);
        Install("1.1.0", 42105);
        // Removing main.cjs keeps 1.1.0 from serving, so the launcher is expected to fall back to
        // the previous version named in current.json.
        File.Delete(Desktop("1.1.0", "main.cjs"));
        File.WriteAllText(InRoot("current.json"), "{\"version\": \"1.1.0\", \"pending\": true, \"previous\": \"1.0.0\"}");
        Assert.Equal(0, Start("--client-only"));
        Assert.Equal("1.0.0", DesktopRuntime.Text(DesktopRuntime.ReadJson(InRoot("current.json")), "version"));
        Assert.Equal("1.0.0", ServedVersion(42105));
    }

    [Fact]
    public void StartChecksForUpdates()
    {
        Install("1.0.0", 42106);
        // The update manifest URL points at the service's own health endpoint.
        File.WriteAllText(Desktop("1.0.0", "desktop.json"), "{\"port\": 42106, \"updateManifestUrl\": \"http://127.0.0.1:42106/alnorix/desktop/health\"}");
        Assert.Equal(0, Start());
        string log = InRoot("update.log");
        // The update check runs after Start returns, so the log is polled up to 100 times at 100
        // ms, about 10 seconds.
        for (int attempt = 0; attempt < 100 && !File.Exists(log); attempt++) Thread.Sleep(100);
        Assert.Equal("check: 1.0.0 offered", File.ReadAllText(log).Trim());
    }

    [Fact]
    public void StaleServiceIsReplaced()
    {
        Install("1.0.0", 42107);
        Assert.Equal(0, Start("--client-only"));
        // The second install targets the same port while the 1.0.0 service still runs; the next
        // start is expected to replace it.
        Install("1.1.0", 42107);
        Assert.Equal(0, Start("--client-only"));
        Assert.Equal("1.1.0", ServedVersion(42107));
    }
}
