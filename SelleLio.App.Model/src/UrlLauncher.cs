using System.Diagnostics;

namespace SelleLio.App;

/// <summary>
/// Opens a URL in the user's default browser.
/// </summary>
public sealed class UrlLauncher : IUrlLauncher
{
    public void Open(string url)
    {
        // A null or empty URL is ignored without starting a process.
        if (string.IsNullOrEmpty(url))
        {
            return;
        }

        // Only Win32Exception and InvalidOperationException are swallowed. Any other exception
        // reaches the caller.
        try
        {
            // UseShellExecute opens the URL with the system's associated application.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No browser to handle it / URL rejected: nothing useful to do.
        }
    }
}
