using SelleLio.Core.StarRemoval;

namespace SelleLio.Tests;

public class StarNetTests
{
    [Fact]
    public void ChangedLicenseTextGivesNewIdAndNoFileHasItsOwn()
    {
        string dir = TestPaths.NewTempDir();
        string exe = Path.Combine(dir, "starnet2");
        File.WriteAllText(exe, "");
        var none = StarNetLicense.Read(exe);
        File.WriteAllText(Path.Combine(dir, "LICENSE.txt"), "Terms\r\nVersion 2.0\r\n");
        var first = StarNetLicense.Read(exe);
        File.WriteAllText(Path.Combine(dir, "LICENSE.txt"), "Terms\nVersion 2.0\n");
        var sameText = StarNetLicense.Read(exe);
        File.WriteAllText(Path.Combine(dir, "LICENSE.txt"), "Other terms\nVersion 2.1\n");
        var changed = StarNetLicense.Read(exe);

        Assert.False(none.HasText);
        Assert.False(string.IsNullOrEmpty(none.Id));
        Assert.Equal("2.0", first.Revision);
        Assert.Equal(first.Id, sameText.Id);
        Assert.NotEqual(first.Id, changed.Id);
        Assert.NotEqual(none.Id, first.Id);
    }
}
