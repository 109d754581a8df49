namespace SelleLio.App;

/// <summary>The system clipboard.</summary>
public interface IClipboardService
{
    /// <summary>Puts the text on the clipboard; false when the clipboard stayed locked.</summary>
    Task<bool> SetTextAsync(string text);
}
