using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Browser discovery and argument construction for the local app host. Kept
/// separate from the entry point so the search order and the app-window
/// arguments are testable without launching a browser.
/// </summary>
internal static class BrowserHost
{
    internal const string AppUrl = "https://alnorix.example/?alnorixApp=desktop";

    /// <summary>
    /// Chrome is preferred over Edge, and for each browser the per-machine installs come before the
    /// per-user one; the first existing path wins.
    /// </summary>
    internal static string[] CandidatePaths()
    {
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new string[]
        {
            Path.Combine(programFiles, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(programFilesX86, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(localAppData, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(programFilesX86, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(programFiles, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(localAppData, @"Microsoft\Edge\Application\msedge.exe")
        };
    }

    /// <summary>First candidate that is an absolute path to an existing file.</summary>
    internal static string FindBrowser(string[] candidates, Func<string, bool> exists)
    {
        foreach (string candidate in candidates)
        {
            // An unrooted candidate is rejected even if it exists, because relative paths would
            // resolve against the current directory, which varies.
            if (Path.IsPathRooted(candidate) && exists(candidate))
                return candidate;
        }
        // Null means neither browser was found; the caller turns that into exit code 10.
        return null;
    }

    /// <summary>
    /// Chrome/Edge "app mode" arguments: a window without normal browser chrome.
    /// </summary>
    internal static ProcessStartInfo StartInfo(string browser)
    {
        return StartInfo(browser, AppUrl);
    }

    /// <summary>
    /// The whole URL follows "--app=" with no quoting, so it must not contain spaces.
    /// </summary>
    internal static ProcessStartInfo StartInfo(string browser, string url)
    {
        return new ProcessStartInfo
        {
            FileName = browser,
            Arguments = "--app=" + url,
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(browser)
        };
    }
}
