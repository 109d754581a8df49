using System.Diagnostics;

namespace SelleLio.App;

/// <summary>
/// Abre una URL en el navegador predeterminado del usuario.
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
            // UseShellExecute abre la URL con la aplicación asociada del sistema.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Sin navegador que lo gestione / URL rechazada: no hay nada útil que hacer.
        }
    }
}
