using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SelleLio.App.Licensing;

/// <summary>
/// Secrets protected with Windows DPAPI for the current user, one file per name under
/// ...\AppData\Local\DeepFlight\secrets. Off Windows DPAPI is not available: nothing is kept and
/// nothing is found.
/// </summary>
public sealed class DpapiSecretStore : ISecretStore
{
    private static readonly string _folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeepFlight", "secrets");

    /// <inheritdoc/>
    public string? Read(string name)
    {
        var path = PathOf(name);
        if (!OperatingSystem.IsWindows() || !File.Exists(path)) return null;
        try
        {
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
        }
        // A file another user or machine protected can't be opened here; it counts as absent.
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <inheritdoc/>
    public void Write(string name, string value)
    {
        if (!OperatingSystem.IsWindows()) return;
        Directory.CreateDirectory(_folder);
        File.WriteAllBytes(PathOf(name),
            ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
    }

    /// <inheritdoc/>
    public void Delete(string name)
    {
        var path = PathOf(name);
        if (File.Exists(path)) File.Delete(path);
    }

    private static string PathOf(string name) => Path.Combine(_folder, name + ".bin");
}
