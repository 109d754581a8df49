namespace SelleLio.Tests;

/// <summary>Tests that set the process culture run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class CultureCollection
{
    public const string Name = "Culture";
}

static class TestPaths
{
    /// <summary>The checkout's root: the folder that holds SelleLio.slnx.</summary>
    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "SelleLio.slnx")))
                dir = dir.Parent;
            return dir?.FullName ?? throw new DirectoryNotFoundException("SelleLio.slnx not found above the test output");
        }
    }

    /// <summary>A fresh empty folder under the system's temp folder.</summary>
    public static string NewTempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "sellelio-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The built executable of a stand-in under stubs/ (stubs/NAME/NAME.csproj, built with the solution).
    /// </summary>
    public static string Stub(string name)
    {
        string bin = Path.Combine(RepoRoot, "stubs", name, "bin");
        string exe = OperatingSystem.IsWindows() ? name + ".exe" : name;
        return Directory.EnumerateFiles(bin, exe, SearchOption.AllDirectories)
                   .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
               ?? throw new FileNotFoundException($"stand-in {name} is not built", Path.Combine(bin, exe));
    }
}
