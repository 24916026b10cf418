// Part of the WebView2 stand-in (see README): the runtime is Debian's Chromium, found on PATH.
using System.Diagnostics;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment(string? userDataFolder) => UserDataFolder = userDataFolder;

    internal string? UserDataFolder { get; }

    /// <summary>Chromium's version; throws where chromium is not installed.</summary>
    public static string GetAvailableBrowserVersionString()
    {
        using var process = Process.Start(new ProcessStartInfo("chromium", "--version") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // "Chromium 156.0.8078.149 built on Debian …": the version is the second word.
        string[] words = output.Split(' ');
        if (process.ExitCode != 0 || words.Length < 2) throw new System.InvalidOperationException("Chromium no está disponible.");
        return words[1];
    }

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
        Task.FromResult(new CoreWebView2Environment(userDataFolder));
}
