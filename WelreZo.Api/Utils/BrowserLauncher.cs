using System.Diagnostics;

namespace WelreZo.Api.Utils;

/// <summary>Opens a URL in the system browser.</summary>
public static class BrowserLauncher
{
    /// <summary>Never throws where there is no browser.</summary>
    public static void Open(string url)
    {
        try
        {
            var start = OperatingSystem.IsWindows() ? new ProcessStartInfo(url) { UseShellExecute = true }
                : OperatingSystem.IsMacOS() ? new ProcessStartInfo("open", url)
                : new ProcessStartInfo("xdg-open", url);
            using var process = Process.Start(start);
        }
        catch (Exception)
        {
            // No browser here: the person opens the URL the start answer carries.
        }
    }
}
