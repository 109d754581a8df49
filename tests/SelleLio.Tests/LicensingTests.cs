/*
 * Tests licence activation, start-up revalidation and the trial size limit against a
 * LicenseService whose server URL is a local port that refuses connections. The in-memory
 * MemorySecretStore replaces the platform store, so a test can seed a stored licence or check that
 * none was written. LicensingTestKit supplies the refused port and a URL launcher that opens
 * nothing.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SelleLio.App;
using SelleLio.App.Licensing;
using SelleLio.Core.Localization;

namespace SelleLio.Tests;

/// <summary>
/// Culture-dependent tests share one xUnit collection and so run one at a time, which keeps the
/// localized messages compared here in the culture the test expects.
/// </summary>
[Collection(CultureCollection.Name)]
public class LicensingTests
{
    [Fact]
    public async Task ActivatingAKeyIsRefusedWithoutAServerAndLeavesTheTrial()
    {
        var store = new MemorySecretStore();
        var service = new LicenseService(store) { ServerUrl = "http://127.0.0.1:" + LicensingTestKit.ClosedPort() };
        var claims = new List<bool>();
        // Records IsLicensed at every status change, so the test can show the service never
        // reported itself licensed, even for a moment, during the failed attempt.
        service.StatusChanged += (_, _) => claims.Add(service.IsLicensed);
        var dialog = new LicenseViewModel(service, new LicensingTestKit.NoUrlLauncher()) { LicenseKey = "ABCD-1234-EFGH" };

        await dialog.ActivateCommand.ExecuteAsync(null);

        // Formatting the failure text with an empty detail gives the text the dialog's message
        // must begin with, whatever error text the service adds.
        Assert.StartsWith(Loc.Format("strLicenseActivationFailed", ""), dialog.Message);
        Assert.False(dialog.IsLicensed);
        Assert.False(service.IsLicensed);
        Assert.DoesNotContain(true, claims);
        Assert.Null(store.Read(LicenseService.LicenseSecret));
    }

    [Fact]
    public async Task AStoredLicenceSignedWithAnotherKeyIsRejectedAtStart()
    {
        using var foreignKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string Part(string json) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));
        var signed = Part("""{"alg":"ES256","typ":"JWT"}""") + "." +
                     Part($$"""{"product":"{{LicenseConfig.Product}}","key":"ABCD-1234-EFGH"}""");
        // The token is header and payload in base64url joined by a dot, signed with a freshly made
        // P-256 key. .NET's ECDsa.SignData returns the r‖s form that ES256 uses, so the token is
        // well formed and differs only in the key that signed it.
        var token = signed + "." + Base64Url.EncodeToString(foreignKey.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256));
        var store = new MemorySecretStore();
        store.Write(LicenseService.LicenseSecret, token);
        store.Write(LicenseService.CheckedSecret, DateTime.UtcNow.ToString("O"));

        var service = new LicenseService(store) { ServerUrl = "http://127.0.0.1:" + LicensingTestKit.ClosedPort() };
        await service.RevalidateAsync();

        Assert.False(service.IsLicensed);
    }

    [Theory]
    [InlineData(4000, 3000, 554, 416)]   // the pixel-count limit is the smaller one
    [InlineData(6000, 1000, 640, 106)]   // the long-side limit is the smaller one
    [InlineData(641, 1, 640, 2)]         // never below 2
    [InlineData(481, 479, 481, 479)]     // under both limits: unchanged, not upscaled
    [InlineData(0, 100, 0, 100)]         // no size: passed through
    public void TrialSizeTakesTheSmallerLimitInEvenSizesWithoutUpscaling(int width, int height, int trialWidth, int trialHeight)
    {
        Assert.Equal((trialWidth, trialHeight), LicenseConfig.TrialSize(width, height));
        // IsLimitedInTrial must be true exactly when TrialSize changes the size: 481 × 479 and 0 ×
        // 100 come back unchanged, so both give false.
        Assert.Equal((trialWidth, trialHeight) != (width, height), LicenseConfig.IsLimitedInTrial(width, height));
    }

    /// <summary>The secret store of a test: DPAPI exists only on Windows.</summary>
    private sealed class MemorySecretStore : ISecretStore
    {
        /// <summary>
        /// Read gives null for a name never written, Write overwrites an existing value, and Delete
        /// of an absent name does nothing.
        /// </summary>
        private readonly Dictionary<string, string> _secrets = [];
        public string? Read(string name) => _secrets.GetValueOrDefault(name);
        public void Write(string name, string value) => _secrets[name] = value;
        public void Delete(string name) => _secrets.Remove(name);
    }
}

/// <summary>Parts the licensing and update tests share.</summary>
static class LicensingTestKit
{
    /// <summary>A port on 127.0.0.1 that nothing listens on, so a request there is refused.</summary>
    public static int ClosedPort()
    {
        // Port 0 lets the OS pick a free port, and stopping the listener frees it again, so a
        // request there is refused unless something else takes the port meanwhile.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public sealed class NoUrlLauncher : IUrlLauncher
    {
        public void Open(string url) { }
    }
}
