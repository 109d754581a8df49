using System.Diagnostics;
using System.Globalization;
using SelleLio.Core.Export;
using SelleLio.Core.Localization;

namespace SelleLio.App.Export;

/// <summary>
/// An encoder-pipe sink: Bgra8 frames go as raw video through ffmpeg's standard input into an
/// MP4. The pipe is the backpressure; ffmpeg's error output is drained so it never blocks, and
/// its last lines explain a failure.
/// </summary>
public sealed class EncoderPipeSink : IVideoSink
{
    /// <summary>
    /// Only the last 12 stderr lines are kept. With -loglevel error the tail usually names the
    /// cause, and memory stays bounded however much ffmpeg prints.
    /// </summary>
    private const int KeptErrorLines = 12;

    private readonly string _ffmpeg;
    private readonly string _encoder;
    private readonly VideoExportSettings _settings;
    private readonly Queue<string> _errorLines = new();
    private Process? _process;
    private Stream? _input;
    private Task? _drain;

    /// <summary>A sink that will run <paramref name="ffmpeg"/> with <paramref name="encoder"/>.</summary>
    public EncoderPipeSink(string ffmpeg, string encoder, VideoExportSettings settings)
    {
        _ffmpeg = ffmpeg;
        _encoder = encoder;
        _settings = settings;
        // The path is resolved once here, so a relative path is fixed against the current
        // directory at construction and ffmpeg receives an absolute path.
        OutputPath = Path.GetFullPath(settings.OutputPath);
    }

    /// <inheritdoc/>
    public FramePixelFormat PixelFormat => FramePixelFormat.Bgra8;

    /// <inheritdoc/>
    public string OutputPath { get; }

    /// <inheritdoc/>
    public Task StartAsync(CancellationToken ct)
    {
        // Invariant culture keeps '.' as the decimal separator in the frame rate under a German
        // interface, so 29.97 never reaches ffmpeg as 29,97.
        var inv = CultureInfo.InvariantCulture;
        var psi = new ProcessStartInfo(_ffmpeg)
        {
            RedirectStandardInput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each item as its own argument, so an output path containing spaces
        // needs no quoting.
        foreach (var arg in new[]
                 {
                     "-hide_banner", "-loglevel", "error", "-y",
                     "-f", "rawvideo", "-pix_fmt", "bgra",
                     "-s", $"{_settings.Width}x{_settings.Height}",
                     "-framerate", _settings.Fps.ToString("R", inv),
                     "-i", "-",
                     "-c:v", _encoder,
                     "-b:v", (_settings.EffectiveBitrateMbps * 1e6).ToString("F0", inv),
                     // 4:2:0 is what every player decodes.
                     "-pix_fmt", "yuv420p",
                     "-movflags", "+faststart",
                     "-f", "mp4", OutputPath,
                 })
            psi.ArgumentList.Add(arg);
        _process = Process.Start(psi)!;
        _input = _process.StandardInput.BaseStream;
        _drain = Task.Run(async () =>
        {
            while (await _process.StandardError.ReadLineAsync() is { } line)
                lock (_errorLines)
                {
                    _errorLines.Enqueue(line);
                    // Once the queue exceeds 12 lines the oldest is dropped, so only the tail of a
                    // long error report survives.
                    if (_errorLines.Count > KeptErrorLines) _errorLines.Dequeue();
                }
        });
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public async ValueTask WriteAsync(byte[] frame, CancellationToken ct)
    {
        try
        {
            await _input!.WriteAsync(frame, ct);
        }
        catch (IOException)
        {
            // A broken pipe means ffmpeg has quit: its own words say why.
            await _process!.WaitForExitAsync(CancellationToken.None);
            // Awaiting the drain first guarantees every error line is queued before Failure reads
            // them.
            await _drain!;
            throw Failure();
        }
    }

    /// <inheritdoc/>
    public async Task FinishAsync()
    {
        // Closing stdin tells ffmpeg the input has ended. Without this ffmpeg keeps waiting for
        // frames and WaitForExitAsync never returns.
        try { await _input!.DisposeAsync(); }
        catch (IOException) { /* ffmpeg already gone; its exit code tells */ }
        await _process!.WaitForExitAsync();
        await _drain!;
        if (_process.ExitCode != 0) throw Failure();
    }

    private IOException Failure()
    {
        string text;
        lock (_errorLines) text = string.Join(Environment.NewLine, _errorLines).Trim();
        // When ffmpeg wrote nothing to stderr, the message falls back to its exit code.
        return new IOException(text.Length > 0 ? text : Loc.Format("strErrEncoderExit", _process!.ExitCode));
    }

    /// <inheritdoc/>
    public ValueTask DisposeAsync()
    {
        if (_process is not null)
        {
            try
            {
                // A process still running here means FinishAsync did not complete, for example
                // after a cancelled export, so the whole process tree is ended.
                if (!_process.HasExited) _process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException) { /* exited meanwhile */ }
            _process.Dispose();
            _process = null;
        }
        return ValueTask.CompletedTask;
    }
}
