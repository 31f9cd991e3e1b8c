/*
 * Unit tests for launcher rules that need no processes: browser lookup, the app window start info,
 * version and port validation, JSON reading and argument quoting.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

public class RuleTests
{
    [Fact]
    public void BrowserSearchTakesTheFirstRootedCandidateThatExists()
    {
        string[] candidates = { "chrome.exe", "/first/chrome.exe", "/second/msedge.exe" };
        // The relative candidate is skipped even when the predicate accepts it, so the first
        // rooted match wins.
        Assert.Equal("/first/chrome.exe", BrowserHost.FindBrowser(candidates, path => true));
        Assert.Equal("/second/msedge.exe", BrowserHost.FindBrowser(candidates, path => path.Contains("msedge")));
        // Only the relative path passes the predicate here, and it is never taken, so the result
        // is null.
        Assert.Null(BrowserHost.FindBrowser(candidates, path => path == "chrome.exe"));
    }

    [Fact]
    public void AppWindowOpensTheUrlFromTheBrowserFolder()
    {
        var startInfo = BrowserHost.StartInfo("/opt/chrome/chrome.exe", DesktopRuntime.AppUrl(42000));
        Assert.Equal("/opt/chrome/chrome.exe", startInfo.FileName);
        Assert.Equal("--app=https://alnorix.example/?alnorixApp=desktop&alnorixLocal=42000", startInfo.Arguments);
        // The working directory is the folder holding the browser executable.
        Assert.Equal("/opt/chrome", startInfo.WorkingDirectory);
        Assert.Equal("--app=" + BrowserHost.AppUrl, BrowserHost.StartInfo("/opt/chrome/chrome.exe").Arguments);
    }

    [Fact]
    public void VersionIsThreeGroupsOfDigits()
    {
        Assert.Equal("1.20.300", DesktopRuntime.ValidVersion("1.20.300"));
        // Each is rejected: too few groups, path pieces, a backslash, or a five-digit group.
        foreach (string version in new[] { null, "1.2", "../1.2.3", "1.2.3/..", @"1\2.3.4", "12345.1.1" })
            Assert.Null(DesktopRuntime.ValidVersion(version));
    }

    [Fact]
    public void PortComesFromDesktopJsonWithinRange()
    {
        string versionDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string settings = DesktopRuntime.Script(versionDir, "desktop.json");
        // No desktop.json yet, so the default port is returned.
        Assert.Equal(DesktopRuntime.DefaultPort, DesktopRuntime.Port(versionDir));
        Directory.CreateDirectory(Path.GetDirectoryName(settings));
        try
        {
            var ports = new Dictionary<string, int>
            {
                { "1024", 1024 }, { "65535", 65535 },
                { "80", 41996 }, { "65536", 41996 }, { "\"abc\"", 41996 }, { "null", 41996 }
            };
            foreach (var port in ports)
            {
                File.WriteAllText(settings, "{\"port\": " + port.Key + "}");
                Assert.Equal(port.Value, DesktopRuntime.Port(versionDir));
            }
        }
        finally { Directory.Delete(versionDir, true); }
    }

    [Fact]
    public void JsonReadsAsNullWhenMissingOrMalformed()
    {
        string file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, "{\"version\" 1.0.0}");
            Assert.Null(DesktopRuntime.ReadJson(file));
            File.WriteAllText(file, "{\"version\": \"1.0.0\", \"pending\": true}");
            var json = DesktopRuntime.ReadJson(file);
            // JSON booleans come back as text "True" or "False".
            Assert.Equal("True", DesktopRuntime.Text(json, "pending"));
            Assert.Null(DesktopRuntime.Text(json, "previous"));
        }
        finally { File.Delete(file); }
        // The file has just been deleted, so a missing file also reads as null.
        Assert.Null(DesktopRuntime.ReadJson(file));
        Assert.Null(DesktopRuntime.Text(null, "version"));
    }

    [Fact]
    public void QuoteDropsEmbeddedQuotes()
    {
        // The embedded quotes are removed, the backslash is kept, and the whole value is wrapped
        // in one pair of quotes.
        Assert.Equal("\"/opt/a \\b\"", DesktopRuntime.Quote("/opt/\"a\" \\b\""));
    }
}
