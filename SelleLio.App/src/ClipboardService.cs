using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SelleLio.App;

public sealed class ClipboardService : IClipboardService
{
    /// <summary>
    /// Runs synchronously on the calling thread, so a retry stalls the caller for up to about 180
    /// ms.
    /// </summary>
    public Task<bool> SetTextAsync(string text) => Task.FromResult(SetText(text));

    private static bool SetText(string text)
    {
        const int attempts = 3;
        for (int i = 0; i < attempts; i++)
        {
            try
            {
                // copy: true keeps the text on the clipboard after this process exits.
                Clipboard.SetDataObject(text, copy: true);
                return true;
            }
            catch (ExternalException)
            {
                // Another process (or our own previous write) still holds the clipboard open — back off and
                // retry rather than failing the copy on a momentary lock.
                Thread.Sleep(60);
            }
        }
        // Reached only after three consecutive ExternalExceptions; other exception types propagate
        // to the caller.
        return false;
    }
}
