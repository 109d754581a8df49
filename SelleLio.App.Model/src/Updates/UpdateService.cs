/*
 * Checks an update feed for releases newer than the running build, downloads the pending update
 * and applies it with a restart, and turns each release's Markdown notes into plain text.
 * CheckAsync must run first: it resets and refills the cached update and the newer-release list,
 * which the version and notes properties, DownloadAsync and ApplyAndRestart then read. The release
 * list comes from the feed's releases JSON fetched directly over HTTP, apart from the update
 * manager's own check, so a list can exist even when the app is not installed. Notes for a version
 * are found by scanning "Version x.y.z" headings, first in that release's notes, then in the other
 * releases' notes.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Diagnostics;
using System.Reflection;
using SelleLio.Core.Localization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Velopack;

namespace SelleLio.App.Updates;

/// <summary>
/// Production Velopack-backed update service.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    private const string FeedUrl = "https://www.product-site.example/updates";

    /// <summary>
    /// The client is static and shared by every instance; the 20-second timeout bounds the
    /// release-list fetch.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string _feedUrl;
    private readonly UpdateManager? _manager;
    /// <summary>
    /// Set only by CheckAsync; null makes DownloadAsync and ApplyAndRestart throw.
    /// </summary>
    private UpdateInfo? _update;
    private IReadOnlyList<UpdateRelease> _newerReleases = [];

    /// <summary>
    /// A failed Velopack init leaves the manager null, so the service reports not installed instead
    /// of throwing from the constructor. The feed is the product's own unless another is given.
    /// </summary>
    public UpdateService(string feedUrl = FeedUrl)
    {
        _feedUrl = feedUrl;
        try
        {
            _manager = new UpdateManager(feedUrl);
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[Update] Velopack init failed: " + ex);
            _manager = null;
        }
    }

    public bool IsInstalled
    {
        // Any exception while querying the installation state is logged and reported as not
        // installed.
        get { try { return _manager != null && _manager.IsInstalled; } catch (Exception ex) { Debug.WriteLine("[Update] IsInstalled failed: " + ex); return false; } }
    }

    public static string CurrentVersion
    {
        get
        {
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var version = asm.GetName().Version;
            // ToString(3) gives Major.Minor.Build, e.g. 1.4.2; with no version the empty string
            // parses to null in ParseVersion, so every feed release then counts as newer.
            return version is null ? "" : version.ToString(3);
        }
    }

    public string? AvailableVersion => _update?.TargetFullRelease?.Version?.ToString();
    public string ReleaseNotes => _update?.TargetFullRelease?.NotesMarkdown ?? "";
    public IReadOnlyList<UpdateRelease> NewerReleases => _newerReleases;

    public async Task<bool> CheckAsync()
    {
        // Both are cleared first so a failing check leaves no result from an earlier one.
        _update = null;
        _newerReleases = [];
        Exception? listError = null;
        // A list-load failure is held back, not thrown, so an installed app can still ask the
        // manager.
        try { _newerReleases = await LoadNewerReleasesAsync(); }
        catch (Exception ex) { listError = ex; }

        if (!IsInstalled)
        {
            // Not installed: only the list-load error surfaces; otherwise false is returned even
            // though NewerReleases may hold entries.
            if (listError != null) throw listError;
            return false;
        }

        // Errors from the manager's check propagate to the caller.
        _update = await _manager!.CheckForUpdatesAsync();
        // When the feed list is empty or failed but the manager reports an update, one entry is
        // built from the manager's target version and notes.
        if (_update != null && _newerReleases.Count == 0 && AvailableVersion != null)
            _newerReleases = [new UpdateRelease(AvailableVersion, ExtractNotes(AvailableVersion, ReleaseNotes, []))];
        return _update != null;
    }

    public async Task DownloadAsync(Action<int> progress)
    {
        if (_update == null || _manager == null) throw new InvalidOperationException(Loc.Get("strNoUpdateAvailable"));
        await _manager.DownloadUpdatesAsync(_update, progress);
    }

    public void ApplyAndRestart()
    {
        if (_update == null || _manager == null) throw new InvalidOperationException(Loc.Get("strNoUpdateAvailable"));
        _manager.ApplyUpdatesAndRestart(_update.TargetFullRelease);
    }

    // --- multi-version notes -------------------------------------------------

    private async Task<IReadOnlyList<UpdateRelease>> LoadNewerReleasesAsync()
    {
        // The tick count makes each request URL distinct, so a cache in between does not hand back
        // an older list.
        var url = _feedUrl.TrimEnd('/') + "/releases.win.json?t=" + DateTime.UtcNow.Ticks;
        // A leading byte-order mark would break JSON parsing, so it is removed.
        var text = (await _http.GetStringAsync(url)).TrimStart('\uFEFF');
        var current = ParseVersion(CurrentVersion);
        var found = new List<(Version Version, string Raw, string Notes)>();

        using var doc = JsonDocument.Parse(text);
        // A document without an "Assets" array yields an empty list rather than an error.
        if (!doc.RootElement.TryGetProperty("Assets", out var assets) || assets.ValueKind != JsonValueKind.Array)
            return [];

        foreach (var asset in assets.EnumerateArray())
        {
            // Only full packages count; unparsable versions, versions not newer than the running
            // build and repeats of an already taken version are skipped, so the first asset per
            // version wins.
            if (!string.Equals(GetString(asset, "Type"), "Full", StringComparison.OrdinalIgnoreCase)) continue;
            var raw = GetString(asset, "Version");
            var version = ParseVersion(raw);
            if (raw == null || version == null) continue;
            if (current != null && version <= current) continue;
            if (found.Any(f => f.Version == version)) continue;
            found.Add((version, raw, GetString(asset, "NotesMarkdown") ?? ""));
        }
        // Newest first, so entry 0 is the latest release.
        found.Sort((a, b) => b.Version.CompareTo(a.Version));
        // Each release searches its own notes, then every found release's notes, so a section for
        // it kept in another release's notes is still found.
        return found.Select(r => new UpdateRelease(r.Raw, ExtractNotes(r.Raw, r.Notes, found.Select(f => f.Notes)))).ToList();
    }

    private static string? GetString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    private static Version? ParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Pre-release and build suffixes are cut and a missing build becomes 0, so "2.1-beta+5"
        // and "2.1.0" both give 2.1.0 and compare equal; the revision is dropped.
        var core = text!.Trim().Split(['-', '+'])[0];
        return Version.TryParse(core, out var v) ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0)) : null;
    }

    /// <summary>
    /// Uses the section for the requested version, falling back to the asset's own notes when per-version
    /// sections are absent, and never showing unrelated whole-release notes for a different version.
    /// </summary>
    private static string ExtractNotes(string version, string ownNotes, IEnumerable<string> otherNotes)
    {
        var wanted = ParseVersion(version);
        foreach (var markdown in new[] { ownNotes }.Concat(otherNotes))
        {
            if (string.IsNullOrWhiteSpace(markdown)) continue;
            var section = FindSection(markdown, wanted);
            if (section != null) return ToPlainText(section);
        }
        // With no matching section, own notes are shown whole only if they contain no "Version"
        // heading at all; notes split by version but lacking this one give the localized no-notes
        // text.
        return !string.IsNullOrWhiteSpace(ownNotes) &&
               !Regex.IsMatch(ownNotes, @"^\s*#{1,6}\s*Version\s", RegexOptions.IgnoreCase | RegexOptions.Multiline)
            ? ToPlainText(ownNotes)
            : Loc.Get("strNoReleaseNotes");
    }

    private static string? FindSection(string markdown, Version? wanted)
    {
        if (wanted == null) return null;
        // Group 2 is the heading's version after an optional "v": "## Version v1.3.0-rc1" captures
        // "1.3.0-rc1", which ParseVersion reads as 1.3.0.
        var rx = new Regex(@"^\s*(#{1,6})\s*Version\s+v?([0-9][0-9A-Za-z.\-+]*)", RegexOptions.IgnoreCase);
        var sb = new StringBuilder();
        var inside = false;
        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var match = rx.Match(raw);
            if (inside)
            {
                // A section ends at the next Version heading or a "---" rule; its own heading line
                // is never copied.
                if (match.Success || raw.Trim() == "---") break;
                sb.AppendLine(raw);
            }
            else if (match.Success && ParseVersion(match.Groups[2].Value) == wanted)
            {
                // The first heading whose version equals the wanted one starts the section; later
                // ones are not searched.
                inside = true;
            }
        }
        // A matched heading with an empty body returns null, so ExtractNotes tries the next notes
        // source.
        if (!inside) return null;
        var text = sb.ToString().Trim();
        return text.Length > 0 ? text : null;
    }

    private static string ToPlainText(string markdown)
    {
        var sb = new StringBuilder();
        var prevBlank = true;
        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            // Top-level "# " headings are dropped; levels 2 to 6 keep their text without the
            // hashes.
            if (line.StartsWith("# ")) continue;
            line = Regex.Replace(line, @"^\s*#{2,6}\s*", "");
            // "-" or "*" list markers become bullets, keeping the indentation.
            line = Regex.Replace(line, @"^(\s*)[-*]\s+", "$1• ");
            line = line.Replace("**", "").Replace("__", "").Replace("`", "");
            // Links keep only their text: "[docs](x)" becomes "docs".
            line = Regex.Replace(line, @"\[([^\]]+)\]\([^)]+\)", "$1");
            var blank = line.Trim().Length == 0;
            // prevBlank starts true, so leading blank lines are dropped and runs of blanks
            // collapse to one.
            if (blank && prevBlank) continue;
            sb.AppendLine(line);
            prevBlank = blank;
        }
        return sb.ToString().Trim();
    }
}
