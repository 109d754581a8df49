/*
 * Checks localization in two ways. One test scans the app's C# and XAML sources for every string
 * key they use and requires each key in both the English and the German resx file. The other
 * switches the culture through Loc and checks both the translated text and the culture's number
 * format.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using SelleLio.Core.Localization;
using SelleLio.Core.Localization.Generated;

namespace SelleLio.Tests;

[Collection(CultureCollection.Name)]
public class LocalizationTests
{
    [Fact]
    public void EveryKeyTheSourcesUseHasAnEnglishAndAGermanEntry()
    {
        string root = TestPaths.RepoRoot;
        var used = new SortedSet<string>(StringComparer.Ordinal);
        // Covers the .cs and .xaml files of the three source projects and skips the generated
        // files under obj folders.
        foreach (var dir in new[] { "SelleLio.App", "SelleLio.Core", "SelleLio.App.Model" })
            foreach (var file in Directory.EnumerateFiles(Path.Combine(root, dir), "*.*", SearchOption.AllDirectories)
                         .Where(f => f.EndsWith(".cs") || f.EndsWith(".xaml"))
                         .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")))
            {
                // Each of the four regex alternatives has one capture group. Skip(1) drops group
                // 0, the whole match, and the first successful group is the key. Loc.Get("strFoo")
                // matches at the L of Loc, before the quote, so the third alternative yields
                // strFoo.
                string text = File.ReadAllText(file);
                // Keys in quotes, S.strX constants, any literal handed to Loc, and XAML's {app:Loc strX}.
                foreach (Match m in Regex.Matches(text, @"""(str[A-Z]\w*)""|\bS\.(str\w+)|Loc\.\w+\(\s*""(\w+)""|\{app:Loc (str\w+)\}"))
                    used.Add(m.Groups.Values.Skip(1).First(g => g.Success).Value);
            }
        // A floor on the count stops a regex or path mistake from passing the test with almost no
        // keys.
        Assert.True(used.Count > 300);

        string resx = Path.Combine(root, "SelleLio.Core", "src", "Localization");
        foreach (var name in new[] { "Strings.resx", "Strings.de.resx" })
        {
            var keys = XDocument.Load(Path.Combine(resx, name)).Root!.Elements("data")
                .Select(d => (string)d.Attribute("name")!).ToHashSet();
            // A failure lists each missing key with the resx file it is missing from.
            Assert.Empty(used.Where(k => !keys.Contains(k)).Select(k => name + ": " + k));
        }
    }

    [Fact]
    public void SetCultureSwitchesTheLanguageAndFormatUsesItsNumbers()
    {
        try
        {
            Loc.SetCulture("en");
            Assert.Equal("ly", Loc.Get(S.strUnitLy));
            Assert.Contains("1.50", Loc.Format("strOverviewCameraAt", 1.5));
            Loc.SetCulture("de-DE");
            Assert.Equal("Lj", Loc.Get(S.strUnitLy));
            Assert.Equal("de", CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
            // {0:F2} takes the decimal comma of the culture set.
            Assert.Contains("1,50", Loc.Format("strOverviewCameraAt", 1.5));
        }
        finally
        {
            // Switching back to English even when an assertion fails leaves the culture the rest
            // of the collection expects.
            Loc.SetCulture("en");
        }
    }
}
