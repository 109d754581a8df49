/*
 * Launches a new process from the current executable path, if that path is known, then shuts down
 * this WPF application either way.
 */
using System.Diagnostics;

namespace SelleLio.App;

public sealed class AppRestarter : IAppRestarter
{
    public void Restart()
    {
        string? exe = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(exe))
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
        System.Windows.Application.Current.Shutdown();
    }
}
