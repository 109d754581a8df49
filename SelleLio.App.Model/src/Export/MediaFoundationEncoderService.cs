using System.Diagnostics;
using SelleLio.Core.Export;
using SelleLio.Core.Localization;
using SelleLio.Core.Platform;

namespace SelleLio.App.Export;

/// <summary>
/// H.264 and HEVC export through ffmpeg: Media Foundation's hardware encoders (h264_mf,
/// hevc_mf) where ffmpeg has them, else the software ones (libx264, libx265).
/// </summary>
public sealed class MediaFoundationEncoderService : IVideoEncoderService
{
    // Per family in order of preference: Media Foundation first, software second.
    private static readonly string[] H264Encoders = ["h264_mf", "libx264"];
    private static readonly string[] HevcEncoders = ["hevc_mf", "libx265"];

    private VideoEncoders? _encoders;

    /// <summary>The ffmpeg executable; null when none was found.</summary>
    public string? FfmpegPath { get; init; } = FindFfmpeg();

    /// <summary>The usual install locations of ffmpeg on this platform.</summary>
    public static IReadOnlyList<string> DefaultLocations
    {
        get
        {
            if (OperatingSystem.IsWindows())
                return ["C:\\Program Files\\ffmpeg\\bin\\ffmpeg.exe", "C:\\ffmpeg\\bin\\ffmpeg.exe"];
            var home = ExecutableSearch.Home;
            if (OperatingSystem.IsMacOS())
                return ["/opt/homebrew/bin/ffmpeg", "/usr/local/bin/ffmpeg", Path.Combine(home, ".local", "bin", "ffmpeg")];
            return ["/usr/bin/ffmpeg", "/usr/local/bin/ffmpeg", Path.Combine(home, ".local", "bin", "ffmpeg")];
        }
    }

    /// <summary>
    /// ffmpeg as ASTAP and StarNet are found: the usual folders, "ffmpeg\bin" on every fixed
    /// drive, then PATH off Windows.
    /// </summary>
    public static string? FindFfmpeg()
    {
        var names = ExecutableSearch.FileNames("ffmpeg");
        return DefaultLocations.Concat(ExecutableSearch.FixedDriveRoots()
                   .SelectMany(root => names.Select(exe => Path.Combine(root, "ffmpeg", "bin", exe))))
               .FirstOrDefault(File.Exists) ?? (OperatingSystem.IsWindows() ? null : ExecutableSearch.FindInPath(names));
    }

    /// <inheritdoc/>
    public async Task<VideoEncoders> QueryAsync()
    {
        if (FfmpegPath is null || !File.Exists(FfmpegPath)) return _encoders = VideoEncoders.None;
        var psi = new ProcessStartInfo(FfmpegPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add("-hide_banner");
        psi.ArgumentList.Add("-encoders");
        using var process = Process.Start(psi)!;
        var stderr = process.StandardError.ReadToEndAsync();
        // ConfigureAwait(false): CreateSink may wait on this from the UI thread.
        string list = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
        await stderr.ConfigureAwait(false);
        await process.WaitForExitAsync().ConfigureAwait(false);
        // Lines read " V....D libx264   description"; the second field is the encoder name.
        var names = list.Split('\n')
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(f => f.Length > 1 && f[0].StartsWith('V'))
            .Select(f => f[1])
            .ToHashSet(StringComparer.Ordinal);
        return _encoders = new VideoEncoders(
            H264Encoders.Where(names.Contains).ToList(),
            HevcEncoders.Where(names.Contains).ToList());
    }

    /// <inheritdoc/>
    public IVideoSink CreateSink(VideoExportSettings settings)
    {
        var encoders = _encoders ?? QueryAsync().GetAwaiter().GetResult();
        var family = settings.Codec == VideoCodec.Hevc ? encoders.Hevc : encoders.H264;
        if (FfmpegPath is null || family.Count == 0)
            throw new InvalidOperationException(Loc.Get(settings.Codec == VideoCodec.Hevc ? "strEncoderNoHevc" : "strEncoderNoH264"));
        return new EncoderPipeSink(FfmpegPath, family[0], settings);
    }
}
