using System.Diagnostics;
using System.IO;
using Loc = SelleLio.Core.Localization.Loc;

namespace SelleLio.Core.Astrometry;

/// <summary>Blind plate solving via the external ASTAP command-line program.</summary>
public static class AstapSolver
{
    public static IReadOnlyList<string> DefaultLocations
    {
        get
        {
            if (OperatingSystem.IsWindows())
                return ["C:\\Program Files\\astap\\astap_cli.exe", "C:\\Program Files\\astap\\astap.exe",
                        "C:\\Program Files (x86)\\astap\\astap_cli.exe", "C:\\Program Files (x86)\\astap\\astap.exe"];
            var home = Platform.ExecutableSearch.Home;
            if (OperatingSystem.IsMacOS())
                return ["/usr/local/bin/astap_cli", "/opt/homebrew/bin/astap_cli",
                        "/Applications/ASTAP.app/Contents/MacOS/astap_cli", "/Applications/ASTAP.app/Contents/MacOS/astap",
                        Path.Combine(home, "Applications", "ASTAP.app", "Contents", "MacOS", "astap")];
            return ["/opt/astap/astap_cli", "/opt/astap/astap", "/usr/local/bin/astap_cli", "/usr/local/bin/astap",
                    "/usr/bin/astap_cli", "/usr/bin/astap", Path.Combine(home, "astap", "astap_cli"), Path.Combine(home, "astap", "astap")];
        }
    }

    public static string? FindAstap()
    {
        var names = Platform.ExecutableSearch.FileNames("astap_cli", "astap");
        // Fixed paths are tried first, then "Program Files\astap" on every fixed drive; PATH is
        // searched only outside Windows.
        return DefaultLocations.Concat(Platform.ExecutableSearch.FixedDriveRoots()
                   .SelectMany(root => names.Select(exe => Path.Combine(root, "Program Files", "astap", exe))))
               .FirstOrDefault(File.Exists) ?? (OperatingSystem.IsWindows() ? null : Platform.ExecutableSearch.FindInPath(names));
    }

    /// <summary>An existing .wcs next to the image from an earlier solve.</summary>
    public static string? FindExistingWcs(string imagePath)
    {
        var sibling = Path.ChangeExtension(imagePath, ".wcs");
        return File.Exists(sibling) ? sibling : null;
    }

    /// <summary>Solve an image file directly with ASTAP.</summary>
    public static Task<AstapResult> SolveAsync(string imagePath, AstapOptions options,
        IProgress<string>? log = null, CancellationToken ct = default)
        => RunAsync(imagePath, imagePath, options, log, ct);

    /// <summary>Solve a built star-field helper image: render the star map as FITS,
    /// send it to ASTAP, and report the WCS against the stacked image. The helper
    /// file and its folder are deleted afterwards.</summary>
    public static async Task<AstapResult> SolveStarFieldAsync(
        Imaging.AstroImage image, AstapOptions options,
        IProgress<string>? log = null, CancellationToken ct = default)
    {
        if (!File.Exists(options.AstapPath))
            return new AstapResult(false, null, null, Loc.Format("strAstapNotFoundPath", options.AstapPath), -1);

        // A fresh GUID folder per run keeps parallel solves from sharing the helper file.
        var dir = Path.Combine(Path.GetTempPath(), "DeepFlight", "astap", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var helper = Path.Combine(dir, "sterne.fits");
        try
        {
            var stars = await Task.Run(
                () => StarFieldImage.Create(image, helper, 3000, ct), ct);
            log?.Report(Loc.Format("strLogHelperImage", stars));
            // Below 30 rendered stars the helper image is not sent to ASTAP; the result carries
            // code 2.
            if (stars < 30)
                return new AstapResult(false, null, null, Loc.Format("strAstapTooFewStars", stars), 2);
            // The solution is copied next to the stacked image, so pass its real path.
            return await RunAsync(helper, image.SourcePath, options, log, ct);
        }
        finally { try { Directory.Delete(dir, recursive: true); } catch { } }
    }

    private static async Task<AstapResult> RunAsync(string solvePath, string imagePath,
        AstapOptions options, IProgress<string>? log, CancellationToken ct)
    {
        if (!File.Exists(options.AstapPath))
            return new AstapResult(false, null, null, Loc.Format("strAstapNotFoundPath", options.AstapPath), -1);

        var outDir = Path.Combine(Path.GetTempPath(), "DeepFlight", "astap", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(outDir);
        // The folder and the result files in it are removed once the run ends, so none pile up.
        try
        {
            // ASTAP writes its result files using this base name plus its own extensions.
            var output = Path.Combine(outDir, Path.GetFileNameWithoutExtension(solvePath));

            var psi = new ProcessStartInfo(options.AstapPath)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            // Invariant culture keeps the decimal point a dot whatever the user's locale.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            psi.ArgumentList.Add("-f"); psi.ArgumentList.Add(solvePath);
            psi.ArgumentList.Add("-o"); psi.ArgumentList.Add(output);
            psi.ArgumentList.Add("-r"); psi.ArgumentList.Add(options.SearchRadiusDeg.ToString(inv));
            psi.ArgumentList.Add("-fov"); psi.ArgumentList.Add(options.FieldHeightDeg.ToString(inv));
            psi.ArgumentList.Add("-z"); psi.ArgumentList.Add(options.Downsample.ToString(inv));
            // Hints are passed only as a pair; with either missing the solve stays blind over the
            // search radius.
            if (options.RaHintDeg is { } ra && options.DecHintDeg is { } dec)
            {
                // ASTAP takes RA in hours, so degrees are divided by 15; e.g. 150° becomes 10 h.
                psi.ArgumentList.Add("-ra"); psi.ArgumentList.Add((ra / 15.0).ToString(inv));
                // ASTAP takes south polar distance, not declination: -90..+90 maps to 0..180, e.g. Dec
                // +20° becomes 110.
                psi.ArgumentList.Add("-spd"); psi.ArgumentList.Add((dec + 90.0).ToString(inv));
            }
            psi.ArgumentList.Add("-wcs");
            // Also has ASTAP write a .log, shown when the solve fails.
            psi.ArgumentList.Add("-log");

            log?.Report("ASTAP: " + options.AstapPath + " " + string.Join(' ', psi.ArgumentList.Select(Quote)));

            using var proc = new Process { StartInfo = psi };
            proc.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) log?.Report(e.Data); };
            proc.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) log?.Report(e.Data); };
            proc.Start();
            // Both streams are read asynchronously once the process starts, so a full pipe cannot
            // block the solver while we wait.
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            // Linked source, so the timeout and the caller's token cancel the same wait.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(options.Timeout);
            try
            {
                await proc.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                // Kill the whole process tree so no solver child keeps running or holds the temp
                // files.
                try { proc.Kill(true); } catch { }
                // Both the caller's token and the timeout land here; only the caller's cancellation is
                // rethrown, a timeout becomes a failed result.
                if (ct.IsCancellationRequested) throw;
                return new AstapResult(false, null, null, Loc.Get("strAstapTimeout"), -1);
            }

            int exit = proc.ExitCode;
            // Look in the output folder first, then next to the solved file.
            string? FindOutput(string ext)
                => Directory.EnumerateFiles(outDir, "*" + ext).FirstOrDefault()
                   ?? FirstExisting(Path.ChangeExtension(solvePath, ext));

            var keys = ReadIni(FindOutput(".ini"));
            var wcsPath = FindOutput(".wcs");
            // A missing .ini yields an empty key set, and PLTSOLVD then defaults to "T"; the exit code
            // and the .wcs file decide alone.
            if (exit != 0 || keys.GetValueOrDefault("PLTSOLVD", "T") != "T" || wcsPath is null)
            {
                // ASTAP explains failures in a log file; surface it so the user is not
                // left guessing whether a crash, a timeout or a bad solve happened.
                var astapLog = FindOutput(".log");
                if (astapLog is not null)
                    foreach (var l in File.ReadAllLines(astapLog))
                        if (!string.IsNullOrWhiteSpace(l)) log?.Report("ASTAP-Log: " + l);

                // ASTAP's own ERROR text wins over the generic exit-code text.
                var message = keys.GetValueOrDefault("ERROR") ?? ExitCodeText(exit);
                // The .wcs path is still returned on failure when one was written; one in the temp
                // folder is removed with it when the run ends.
                return new AstapResult(false, null, wcsPath, Loc.Format("strAstapNoSolution", message, exit), exit);
            }

            var wcs = Wcs.FromFile(wcsPath);
            // Copy the solution next to the image so the next run reuses it.
            var sidecar = Path.ChangeExtension(imagePath, ".wcs");
            // Paths are compared case-insensitively, so a file already next to the image is not copied
            // onto itself.
            if (!string.Equals(wcsPath, sidecar, StringComparison.OrdinalIgnoreCase))
            {
                // The copy failing is only logged; the result then points at the temp copy, removed
                // when the run ends, and still counts as solved with the WCS read above.
                try { File.Copy(wcsPath, sidecar, overwrite: true); wcsPath = sidecar; }
                catch (Exception ex) { log?.Report(Loc.Format("strLogWcsCopyFailed", ex.Message)); }
            }

            var warning = keys.GetValueOrDefault("WARNING");
            var summary = Loc.Format("strAstapSolved", wcs.CrVal1, wcs.CrVal2, wcs.PixelScaleArcsec,
                wcs.HasSip ? Loc.Get("strAstapWithSip") : "", string.IsNullOrEmpty(warning) ? "" : Loc.Format("strAstapWarning", warning));
            return new AstapResult(true, wcs, wcsPath, summary, exit);
        }
        finally { try { Directory.Delete(outDir, recursive: true); } catch { } }
    }

    /// <summary>ASTAP process convention of the main CLI (astap_cli.exe).</summary>
    public static string ExitCodeText(int code) => code switch
    {
        0 => Loc.Get("strAstapExit0"),
        1 => Loc.Get("strAstapExit1"),
        2 => Loc.Get("strAstapExit2"),
        16 => Loc.Get("strAstapExit16"),
        32 => Loc.Get("strAstapExit32"),
        33 => Loc.Get("strAstapExit33"),
        34 => Loc.Get("strAstapExit34"),
        _ => Loc.Get("strAstapExitUnknown")
    };

    private static string? FirstExisting(params string[] paths) => paths.FirstOrDefault(File.Exists);

    private static Dictionary<string, string> ReadIni(string? path)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (path is null) return d;
        foreach (var line in File.ReadAllLines(path))
        {
            var i = line.IndexOf('=');
            // Only lines with a key before the first '=' count; later duplicates overwrite earlier
            // ones, and keys ignore case.
            if (i > 0) d[line[..i].Trim()] = line[(i + 1)..].Trim();
        }
        return d;
    }

    /// <summary>
    /// Quoting is for the log line only; ArgumentList passes the arguments to the process.
    /// </summary>
    private static string Quote(string s) => s.Contains(' ') ? "\"" + s + "\"" : s;
}

/// <summary>Pure-math optics helpers shared by the solver paths.</summary>
public static class Optics
{
    /// <summary>Pixel scale in arc seconds per pixel.</summary>
    public static double PixelScaleArcsec(double focalLengthMm, double pixelSizeUm)
    {
        // Zero or negative optics give a scale of 0, which also makes FieldDeg 0.
        if (focalLengthMm <= 0 || pixelSizeUm <= 0) return 0;
        // 206.264806 is arcseconds per radian scaled for µm over mm; e.g. 3.76 µm at 500 mm gives
        // about 1.55"/px.
        return 206.264806 * pixelSizeUm / focalLengthMm;
    }

    /// <summary>Field width/height in degrees for the given pixel extent.</summary>
    public static double FieldDeg(double focalLengthMm, double pixelSizeUm, int pixels)
        => PixelScaleArcsec(focalLengthMm, pixelSizeUm) * pixels / 3600.0;
}
