using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelleLio.App;

/// <summary>
/// Persisted application settings (JSON) so the interface restores exactly where
/// the user left it. Loaded at startup, saved whenever the app closes.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Initialized to empty rather than null so bindings start with a blank path; a null from JSON
    /// is still accepted.
    /// </summary>
    public string? AstapPath { get; set; } = "";
    public double FieldHeightDeg { get; set; }
    public double SearchRadiusDeg { get; set; } = 30.0;
    public double MagLimit { get; set; } = 17.0;
    public int MaxStars { get; set; } = 100_000;

    public int Downsample { get; set; }
    public double NearPc { get; set; } = 30.0;
    public double FarPc { get; set; } = 10_000.0;
    public double FocalLengthMm { get; set; }
    public double PixelSizeUm { get; set; }
    public string TargetText { get; set; }

    /// <summary>Manual star rotation per image, in QUARTER TURNS clockwise; the
    /// key is the image file path. Persisted so fixed images open already correct.</summary>
    public Dictionary<string, int> ImageRotations { get; set; } = new();

    /// <summary>User-selected interface language ("en"/"de");
    /// empty = follow the Windows culture from Setup onward.</summary>
    public string? Language { get; set; } = "";

    /// <summary>Check the update feed for a newer version at startup.</summary>
    public bool AutoCheckUpdates { get; set; } = true;

    // --- StarNet++: external star removal --------------------------------
    /// <summary>Path of the StarNet++ executable.</summary>
    public string? StarNetPath { get; set; } = "";
    /// <summary>256 (sharpest, slowest) / 128 (faster) / 64 (quick preview).</summary>
    public int StarNetStride { get; set; } = 256;
    /// <summary>Linear input export reduces stars best (the non-linear one is for color).</summary>
    public bool StarNetLinear { get; set; } = true;
    /// <summary>Auto / Named (-i -o -s) / Positional (input output stride).</summary>
    public string StarNetArgStyle { get; set; } = "Auto";
    public string StarNetExtraArgs { get; set; } = "";
    /// <summary>Hash of the StarNet++ EULA text the user accepted; re-ask on change.</summary>
    public string? StarNetLicenseAccepted { get; set; } = "";

    // --- Catalog stars: Hipparcos naked-eye layer ------------------------
    /// <summary>Merge Hipparcos naked-eye stars into the displayed field, so
    /// constellations keep every named star even where Gaia is incomplete.</summary>
    public bool AddHipparcos { get; set; }
    public bool AddBrightStars { get; set; } = true;

    /// <summary>Hipparcos merge limit. Beyond ~9.0 the H catalog duplicates
    /// dense-field Gaia bright stars that its lower positional precision
    /// leaves uncovered, making their PSFs look sharper.</summary>
    public double HipparcosMagLimit { get; set; } = 9.0;

    // --- View --------------------------------------------------------------
    public bool LightMode { get; set; }

    // --- Stars & Rendering -------------------------------------------------
    /// <summary>Override of the PSF spread, in pixels (0 = automatic).</summary>
    public double FwhmOverride { get; set; }
    public string ScenePsf { get; set; } = "Moffat";
    public double MoffatBeta { get; set; } = 2.5;
    public double BackgroundDistancePc { get; set; }
    public double HaloExponent { get; set; } = 0.2;
    /// <summary>Exponent (0-1) of the distance fade.</summary>
    public double DepthGamma { get; set; } = 0.5;
    public double BackgroundGamma { get; set; } = 1.0;
    /// <summary>Index into RenderScales: 0 = 1/8, 1 = 1/4, 2 = 1/2, 3 = 1/1.</summary>
    public int RenderScaleIndex { get; set; } = 1;

    // --- Stars & Rendering (catalog star appearance) -----------------------
    public string StarColorSource { get; set; } = "Image";
    public double StarSaturation { get; set; } = 1.0;
    public double StarSize { get; set; } = 1.0;
    public double StarBrightness { get; set; } = 1.0;

    // --- Export ------------------------------------------------------------
    /// <summary>Index of the user-picked resolution preset in ExportPresets; the
    /// preset is restored by its width and height.</summary>
    public int ExportPresetIndex { get; set; } = 3; // 1080p
    public int ExportWidth { get; set; } = 1920;
    public int ExportHeight { get; set; } = 1080;
    public string ExportFormat { get; set; } = "H264";
    /// <summary>VideoQuality name; empty or unknown falls back to Custom with a bitrate, else High.</summary>
    public string ExportQuality { get; set; } = "";

    /// <summary>
    /// Zero-initialized numeric settings here rely on 0 meaning the automatic or unset choice.
    /// </summary>
    public int ExportFit { get; set; }
    public double ExportBitrate { get; set; }

    // --- Keyframes panel geometry ------------------------------------------
    // Zero = unset; the panel keeps its free-layout (Auto) until the user has
    // moved it.
    public double KeyframePanelLeft { get; set; }
    public double KeyframePanelTop { get; set; }
    public double KeyframePanelWidth { get; set; }
    public double KeyframePanelHeight { get; set; }

    /// <summary>True when no settings file existed at load time.</summary>
    [JsonIgnore]
    public bool IsFirstRun { get; private set; }

    public string LastFolder { get; set; }

    /// <summary>
    /// Monotonic migration counter: lets one-shot upgrades of pre-existing
    /// settings.json replace outdated shipped defaults without touching
    /// first-run users.
    /// </summary>
    private const int CurrentVersion = 2;
    /// <summary>
    /// Files written before versioning deserialize this as 0, which makes every migration step
    /// eligible.
    /// </summary>
    public int SettingsVersion { get; set; }

    public static AppSettings Load()
    {
        try
        {
            // A file that exists but fails to read or parse falls through to defaults; IsFirstRun
            // is then false, because the file is still there.
            if (File.Exists(FilePath))
                return (JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new()).Upgrade();
        }
        catch { }
        // Fresh defaults are stamped with the current version so Upgrade never rewrites them on a
        // later load.
        return new() { SettingsVersion = CurrentVersion, IsFirstRun = !File.Exists(FilePath) };
    }

    /// <summary>
    /// One-shot, monotonic migration of pre-existing settings files.
    /// No-op while SettingsVersion == CurrentVersion, so it is safe to call
    /// from Load() and still runs after a versioned bump.
    /// </summary>
    private AppSettings Upgrade()
    {
        // v1: raise the shipped defaults, only when the value is exactly the
        // old default so custom values are never touched.
        if (SettingsVersion < 1)
        {
            // Only the exact old shipped value is replaced; a user who picked 15.5 or 20 keeps it.
            if (MagLimit == 15.0) MagLimit = 17.0;
            if (MaxStars == 20_000) MaxStars = 100_000;
        }
        // v2: move the DeepFlight export target to 1920x1080 (1080p), only when
        // it is exactly the old 4K default so an explicit user choice is never
        // touched; the dropdown will open on the 1080p preset.
        if (SettingsVersion < 2 && ExportWidth == 3840 && ExportHeight == 2160)
        {
            ExportWidth = 1920;
            ExportHeight = 1080;
            ExportPresetIndex = 3; // 1080p
        }
        // Stamping the version after all steps makes every step run at most once per file; a later
        // load with version 2 skips both blocks.
        SettingsVersion = CurrentVersion;
        return this;
    }

    /// <summary>
    /// Errors are swallowed so closing the app never fails on an unwritable profile folder; the
    /// settings are simply not kept.
    /// </summary>
    public void Save() { try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); } catch { } }

    /// <summary>
    /// Resolves to the roaming application data folder, for example
    /// ...\AppData\Roaming\DeepFlight\settings.json.
    /// </summary>
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DeepFlight", "settings.json");
}
