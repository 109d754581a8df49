/*
 * Finds a StarNet executable and runs it as an external process to remove stars from an
 * AstroImage. FindStarNet gathers candidate folders, putting the starnet_dir from the Siril
 * configuration first and then folders matching *starnet* under common install roots along with
 * their direct subfolders. It returns the first existing executable and, off Windows, falls back
 * to PATH. RunAsync writes the image, optionally stretched, to a 16-bit TIFF in a fresh temp
 * folder. It calls RunProcessAsync once per command-line style until a non-empty output file
 * appears, then reads that file back and passes it to Conform, which checks the size, matches the
 * channel count and reverses the stretch.
 */
using System.Diagnostics;
using SelleLio.Core.Imaging;
using SelleLio.Core.Localization;
using SelleLio.Core.Platform;

namespace SelleLio.Core.StarRemoval;

/// <summary>
/// Sucht eine StarNet-Installation und führt StarNet als externes Programm auf einem Bild aus.
/// </summary>
public static class StarNetRunner
{
    /// <summary>
    /// Candidate file names are built by ExecutableSearch.FileNames. Within each folder they are
    /// tried in this order, so starnet2 wins over starnet++ when both exist.
    /// </summary>
    private static string[] ExeNames => ExecutableSearch.FileNames("starnet2", "starnet++", "starnet2-cli",
        "rgb_starnet++", "mono_starnet++");

    /// <summary>
    /// On Windows, every fixed drive root yields four parents: the root itself, Program Files,
    /// Program Files (x86) and Tools. Elsewhere the parents are home, home/Applications, /opt and
    /// /usr/local, with /Applications put first on macOS.
    /// </summary>
    private static IEnumerable<string> SearchParents()
    {
        if (OperatingSystem.IsWindows())
        {
            return from root in ExecutableSearch.FixedDriveRoots()
                   from p in new[] { root, Path.Combine(root, "Program Files"), Path.Combine(root, "Program Files (x86)"), Path.Combine(root, "Tools") }
                   select p;
        }
        var home = ExecutableSearch.Home;
        var list = new List<string> { home, Path.Combine(home, "Applications"), "/opt", "/usr/local" };
        if (OperatingSystem.IsMacOS()) list.Insert(0, "/Applications");
        return list;
    }

    /// <summary>
    /// Sucht <c>starnet*</c>-Programme: (1) Ordner <c>*starnet*</c> in den üblichen Installationsorten
    /// samt deren direkten Unterordnern, (2) das StarNet-Verzeichnis aus der Siril-Konfiguration
    /// (<c>starnet_dir=</c>), das zuerst geprüft wird.
    /// </summary>
    public static string? FindStarNet()
    {
        var dirs = new List<string>();
        foreach (var parent in SearchParents())
        {
            // Missing parents are skipped, and an unreadable parent is swallowed by the catch
            // below, so one bad drive does not stop the search.
            if (!Directory.Exists(parent)) continue;
            try
            {
                foreach (var d in Directory.EnumerateDirectories(parent, "*starnet*", ExecutableSearch.IgnoreCase))
                {
                    dirs.Add(d);
                    // Each matching folder is followed directly by its immediate subfolders, which
                    // keeps an exe found in the folder itself ahead of one found in its
                    // subfolders.
                    dirs.AddRange(SafeSubdirs(d));
                }
            }
            catch { /* Ordner nicht lesbar */ }
        }
        var sirilDir = SirilStarNetDir();
        // Inserting at index 0 makes the configured directory win over anything found by scanning.
        if (sirilDir != null) dirs.Insert(0, sirilDir);

        // The first existing file wins, going folder by folder and then name by name. An empty
        // list simply falls through to the PATH lookup.
        foreach (var dir in dirs)
        {
            foreach (var name in ExeNames)
            {
                var candidate = Path.Combine(dir, name);
                if (File.Exists(candidate)) return candidate;
            }
        }
        return OperatingSystem.IsWindows() ? null : ExecutableSearch.FindInPath(ExeNames);
    }

    private static IEnumerable<string> SirilConfigFiles()
    {
        var home = ExecutableSearch.Home;
        // Distinct drops duplicate entries where special folders resolve to the same path, so a
        // file is not checked twice.
        return new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "siril", "config.ini"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "siril", "config.ini"),
            Path.Combine(home, ".config", "siril", "config.ini"),
            Path.Combine(home, "Library", "Application Support", "siril", "config.ini"),
            Path.Combine(home, "Library", "Application Support", "org.siril.Siril", "siril", "config.ini"),
        }.Distinct();
    }

    /// <summary>Unterordner ohne rekursiven Abstieg (bewusst: keine teuren Tiefensuchen).</summary>
    private static IEnumerable<string> SafeSubdirs(string dir)
    {
        try { return Directory.EnumerateDirectories(dir).ToList(); }
        catch { return Array.Empty<string>(); }
    }

    private static string? SirilStarNetDir()
    {
        try
        {
            // Only the first config file that exists is read, even if it has no usable starnet_dir
            // and a later file would have one.
            var cfg = SirilConfigFiles().FirstOrDefault(File.Exists);
            if (cfg is null) return null;
            foreach (var line in File.ReadLines(cfg))
            {
                var t = line.Trim();
                if (t.StartsWith("starnet_dir=", StringComparison.OrdinalIgnoreCase))
                {
                    // A line such as starnet_dir="/opt/starnet" is trimmed, cut after the '=' and
                    // stripped of quotes, which leaves /opt/starnet. The match needs '=' directly
                    // after the key, and a value is returned only if that directory exists.
                    var d = t["starnet_dir=".Length..].Trim().Trim('"');
                    if (d.Length > 0 && Directory.Exists(d)) return d;
                }
            }
        }
        catch { /* Konfiguration egal */ }
        return null;
    }

    /// <summary>Läuft StarNet auf einem Bild und liefert das sternenlose Ergebnis.</summary>
    public static async Task<StarNetResult> RunAsync(AstroImage image,
                                                     StarNetOptions options,
                                                     IProgress<string>? log = null,
                                                     CancellationToken ct = default)
    {
        if (!File.Exists(options.ExePath))
            throw new FileNotFoundException(Loc.Format("strErrStarNetNotFound", options.ExePath));

        var sw = Stopwatch.StartNew();
        // A new GUID folder per run keeps parallel runs from sharing input.tif and starless.tif.
        var work = Path.Combine(Path.GetTempPath(), "DeepFlight", "starnet", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        var input  = Path.Combine(work, "input.tif");
        var output = Path.Combine(work, "starless.tif");

        try
        {
            // Strecken → 16-bit-TIFF.
            MtfStretch? stretch = null;
            // The stretch is derived from the median luminance and the target median. The same
            // stretch object is later passed to Conform so that its Inverse brings the result back
            // to the linear scale.
            if (options.StretchLinear)
            {
                var median = MtfStretch.MedianLuminance(image);
                stretch = MtfStretch.FromMedian(median, options.StretchTarget);
                log?.Report(Loc.FormatInvariant("strLogStarNetStretch", median, options.StretchTarget, stretch.Midtone));
            }
            log?.Report(Loc.Get("strLogStarNetWriteTiff"));
            await Task.Run(() =>
            {
                if (stretch is null)
                    TiffWriter.Write16(input, image);
                else
                    // Jeder Pixelwert wird beim Schreiben gestreckt.
                    TiffWriter.Write16(input, image.Width, image.Height, image.Channels,
                                       (c, i) => stretch.Forward(image.Planes[c][i]));
            }, ct);

            // Auto probiert beide Formen: benanntes -i/-o/-s zuerst, sonst positional input output stride.
            var styles = options.ArgStyle == StarNetArgStyle.Auto
                ? new[] { StarNetArgStyle.Named, StarNetArgStyle.Positional }
                : new[] { options.ArgStyle };

            // With Auto, the named form is tried first and the positional form only if the named
            // run left no usable file.
            StarNetArgStyle? used = null;
            foreach (var style in styles)
            {
                // A leftover file from a failed earlier attempt is removed, so it cannot be
                // mistaken for the result of the next style.
                if (File.Exists(output)) File.Delete(output);
                var exit = await RunProcessAsync(options, style, input, output, log, ct);
                // Success is judged only by a non-empty output file. The exit code is used solely
                // for the log message.
                if (File.Exists(output) && new FileInfo(output).Length > 0)
                {
                    used = style;
                    break;
                }
                log?.Report(Loc.Format("strLogStarNetNoOutput", exit, Describe(style)));
            }
            if (used is null)
                throw new InvalidOperationException(Loc.Get("strErrStarNetNoResult"));

            // Ergebnis einlesen, Größe/Charakter angleichen.
            log?.Report(Loc.Get("strLogStarNetReadResult"));
            var starless = await Task.Run(() =>
            {
                var raw = TiffReader.Read(output);
                return Conform(image, raw, stretch);
            }, ct);

            sw.Stop();
            log?.Report(Loc.Format("strLogStarNetDone", sw.Elapsed));
            return new StarNetResult(starless, sw.Elapsed, used.Value);
        }
        finally
        {
            // This runs on success and on any exception. Delete errors are ignored, while kept
            // folders are reported to the log instead.
            if (!options.KeepTempFiles)
                try { Directory.Delete(work, recursive: true); } catch { /* Temp-Müll egal */ }
            else
                log?.Report(Loc.Format("strLogStarNetTemp", work));
        }
    }

    /// <summary>Prüft die Größe des StarNet-Ergebnisses, gleicht die Kanalzahl an und nimmt die Streckung zurück.</summary>
    public static AstroImage Conform(AstroImage original, AstroImage raw, MtfStretch? stretch)
    {
        // StarNet output must match the original pixel size exactly, otherwise nothing is
        // returned.
        if (raw.Width != original.Width || raw.Height != original.Height)
            throw new InvalidDataException(Loc.Format("strErrStarNetSize", raw.Width, raw.Height, original.Width, original.Height));

        var planes = new float[original.Channels][];
        for (var c = 0; c < original.Channels; c++)
        {
            // Math.Min clamps the channel index. When a 3-channel original meets 1-channel output,
            // all three result planes come from raw plane 0.
            var src = raw.Planes[Math.Min(c, raw.Channels - 1)];
            // Mono-Original, aber RGB-Ausgabe: auf Luminanz mitteln.
            if (original.Channels == 1 && raw.Channels == 3)
            {
                src = new float[src.Length];
                for (var i = 0; i < src.Length; i++)
                    src[i] = (raw.Planes[0][i] + raw.Planes[1][i] + raw.Planes[2][i]) / 3f;
            }
            // dst is always a new array, so the returned image never shares planes with raw.
            var dst = new float[src.Length];
            if (stretch is null)
            {
                Array.Copy(src, dst, src.Length);
            }
            else
            {
                for (var i = 0; i < src.Length; i++)
                    dst[i] = stretch.Inverse(src[i]);
            }
            planes[c] = dst;
        }

        // Orientation, size and date metadata are copied from the original, so the starless image
        // lines up with it.
        return new AstroImage(original.SourcePath, original.Width, original.Height, planes)
        {
            FitsRow1AtTop = original.FitsRow1AtTop,
            DateObs       = original.DateObs,
            Rotation      = original.Rotation,
            FitsWidth     = original.FitsWidth,
            FitsHeight    = original.FitsHeight,
        };
    }

    /// <summary>
    /// Any style other than Positional, including Named, is shown as the literal flag form.
    /// </summary>
    private static string Describe(StarNetArgStyle s) => s switch
    {
        StarNetArgStyle.Positional => Loc.Get("strArgStylePositional"),
        _ => "-i/-o/-s",
    };

    // --- Prozess-Aufruf ------------------------------------------------

    private static async Task<int> RunProcessAsync(StarNetOptions o, StarNetArgStyle style,
                                                   string input, string output, IProgress<string>? log,
                                                   CancellationToken ct)
    {
        var psi = new ProcessStartInfo(o.ExePath)
        {
            UseShellExecute        = false,
            CreateNoWindow         = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            WorkingDirectory       = Path.GetDirectoryName(o.ExePath),
        };

        // Formatting with the invariant culture keeps the number free of culture-specific signs,
        // so 256 is passed as "256".
        var stride = o.Stride.ToString(System.Globalization.CultureInfo.InvariantCulture);
        switch (style)
        {
            case StarNetArgStyle.Positional:
                psi.ArgumentList.Add(input);
                psi.ArgumentList.Add(output);
                psi.ArgumentList.Add(stride);
                break;
            default:
                psi.ArgumentList.Add("-i");
                psi.ArgumentList.Add(input);
                psi.ArgumentList.Add("-o");
                psi.ArgumentList.Add(output);
                psi.ArgumentList.Add("-s");
                psi.ArgumentList.Add(stride);
                break;
        }

        // Extra arguments are appended after the style's own arguments.
        if (!string.IsNullOrWhiteSpace(o.ExtraArguments))
            foreach (var a in SplitArgs(o.ExtraArguments))
                psi.ArgumentList.Add(a);

        // Quote is used only for this log line. ArgumentList already passes each argument
        // separately to the process.
        log?.Report("StarNet: " + Path.GetFileName(o.ExePath) + " "
                    + string.Join(' ', psi.ArgumentList.Select(Quote)));

        using var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
        var lastReport = DateTime.MinValue;
        string? pending = null;
        // Handles both stdout and stderr. It logs at most one part every 2 seconds, and the newest
        // suppressed part is kept in pending and reported after exit.
        void OnOut(string? line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            // StarNet überschreibt häufig einzelne Zeilen ohne \n – nach \r aufteilen;
            // die Restzeile nicht verlieren: flush beim Prozess-Ende.
            foreach (var part in line.Split('\r', StringSplitOptions.RemoveEmptyEntries))
            {
                var now = DateTime.UtcNow;
                if ((now - lastReport).TotalSeconds >= 2) { log?.Report("StarNet> " + part.Trim()); lastReport = now; pending = null; }
                else pending = part.Trim();
            }
        }
        proc.OutputDataReceived += (_, e) => OnOut(e.Data);
        proc.ErrorDataReceived  += (_, e) => OnOut(e.Data);

        if (!proc.Start()) throw new InvalidOperationException(Loc.Get("strErrStarNetStart"));
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();

        // Timeout + Abbruch zusammengeführt.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source cancels on either the caller's token or the timeout. The catch below
        // tells the two apart by checking ct.
        timeout.CancelAfter(o.Timeout);
        try
        {
            await proc.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            // The whole process tree is killed on both paths, so no StarNet child keeps running
            // after a cancel or a timeout.
            try { proc.Kill(entireProcessTree: true); } catch { /* schon beendet */ }
            if (ct.IsCancellationRequested) throw;     // echter Abbruch
            throw new TimeoutException(Loc.Format("strErrStarNetTimeout", o.Timeout.TotalMinutes));
        }

        proc.WaitForExit();   // flusht die umgeleiteten Ausgabepuffer
        // pending is read only after the buffer flush above, so the last progress line is not
        // lost.
        if (pending is not null) log?.Report("StarNet> " + pending);
        return proc.ExitCode;
    }

    /// <summary>
    /// Only spaces trigger quoting, and embedded quotes are left as they are.
    /// </summary>
    private static string Quote(string a) => a.Contains(' ') ? "\"" + a + "\"" : a;

    /// <summary>Einfacher Split mit Anführungszeichen für Zusatz-Argumente.</summary>
    private static IEnumerable<string> SplitArgs(string s)
    {
        var cur = new System.Text.StringBuilder();
        var inQuote = false;
        foreach (var ch in s)
        {
            // Quotes toggle grouping and are dropped. For example, -x "a b" c yields -x, a b and
            // c. An empty pair "" yields nothing, and an unclosed quote groups the rest of the
            // string into one argument.
            if (ch == '"') { inQuote = !inQuote; continue; }
            if (char.IsWhiteSpace(ch) && !inQuote)
            {
                if (cur.Length > 0) { yield return cur.ToString(); cur.Clear(); }
                continue;
            }
            cur.Append(ch);
        }
        if (cur.Length > 0) yield return cur.ToString();
    }
}
