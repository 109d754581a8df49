using SkiaSharp;
using SelleLio.Core.Export;
using SelleLio.Core.Scene;

namespace SelleLio.App;

/// <summary>
/// Stamps the flight HUD onto a frame: label/value lines at one corner and a
/// journey progress bar, shared by the preview (over the render target) and the
/// offline encoder (over its frame buffer — BGRA for video, RGB48 for the PNG sequence).
/// All drawing goes through one Skia bitmap that is alpha-blended in, so the
/// same text path serves both containers.
/// </summary>
public sealed class FlightOverlayPainter : IFrameOverlay
{
    private static readonly SKTypeface LabelFace = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Normal) ?? SKTypeface.Default;
    private static readonly SKTypeface ValueFace = SKTypeface.FromFamilyName("Segoe UI", new SKFontStyle(SKFontStyleWeight.SemiBold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)) ?? SKTypeface.Default;

    private readonly FlightTelemetry _telemetry;
    private readonly FlightOverlayOptions _o;
    private readonly string _targetName;

    public FlightOverlayPainter(FlightTelemetry telemetry, FlightOverlayOptions options, string targetName)
    {
        _telemetry = telemetry;
        _o = options.Clone();
        _targetName = targetName;
    }

    public bool HasContent => _o.ShowSpeedC || _o.ShowSpeedPerSecond || _o.ShowTraveled || _o.ShowToTarget
                              || _o.ShowFromEarth || _o.ShowNearestStar || _o.ShowProgress;

    /// <summary>
    /// Renders the overlay panel at a canvas position. Dimensions scale
    /// with the frame height; position tracks the chosen corner.
    /// </summary>
    public (SKBitmap Panel, int X, int Y)? Render(double time, double referenceHeight, SKRectI area)
    {
        if (!HasContent || area.Width < 16 || area.Height < 16) return null;
        var s = _telemetry.Sample(time, _o);
        // Opacity is clamped to at least 0.1 so the setting alone cannot hide the panel; only the
        // telemetry fade can.
        double alpha = Math.Clamp(_o.Opacity, 0.1, 1) * s.Fade;
        // Scales a per-element opacity by the overall alpha; with Opacity 0.8 and Fade 0.5, A(0.5)
        // gives round(255*0.5*0.4) = 51.
        byte A(double a) => (byte)Math.Clamp(Math.Round(255 * a * alpha), 0, 255);

        // --- content ---
        if (alpha < 0.01) return null;
        var lines = FlightOverlayText.Lines(s, _o, _targetName);
        // Font size is a percentage of frame height, floored at 8 px; at 1080 px high and 2
        // percent this gives 21.6 px.
        float fontSize = (float)Math.Max(8, referenceHeight * Math.Clamp(_o.FontPercent, 0.5, 10) / 100.0);
        using var font = new SKFont(LabelFace, fontSize) { Subpixel = true, Edging = SKFontEdging.Antialias };
        using var valueFont = new SKFont(ValueFace, fontSize) { Subpixel = true, Edging = SKFontEdging.Antialias };

        // --- layout metrics ---
        float pad = fontSize * 0.6f;
        float lineH = fontSize * 1.2f;
        float valueGap = fontSize * 1.35f; // value row advance, baked once and reused for drawing and panel height
        float labelW = 0, valueW = 0;
        foreach (var line in lines)
        {
            if (line.Label.Length > 0) labelW = Math.Max(labelW, font.MeasureText(line.Label));
            // Pin the width to the longest value the line can ever show, so a growing number can't slide the label.
            valueW = Math.Max(valueW, Math.Max(valueFont.MeasureText(line.Value), valueFont.MeasureText(line.Template)));
        }
        // The label column gets a one-line-height gutter only when some line has a label;
        // value-only panels have no gap.
        float gap = labelW > 0 ? lineH : 0;
        float textW = labelW + gap + valueW;
        float barGap = Math.Max(2, fontSize * 0.3f);
        // Give the progress bar a usable minimum width.
        if (_o.ShowProgress && textW < fontSize * 10) textW = fontSize * 10;
        // Each row advances by valueGap; the bar adds its thickness plus a 0.4 font-size spacer
        // only when text rows sit above it.
        float textH = lines.Count * valueGap
                      + (_o.ShowProgress ? barGap + (lines.Count > 0 ? fontSize * 0.4f : 0f) : 0);

        int pw = (int)Math.Ceiling(textW + 2 * pad);
        int ph = (int)Math.Ceiling(textH + 2 * pad);
        // Clamping to the area crops an oversize panel rather than shrinking its text.
        pw = Math.Min(pw, area.Width);
        ph = Math.Min(ph, area.Height);
        if (pw <= 0 || ph <= 0) return null;

        var panel = new SKBitmap(new SKImageInfo(pw, ph, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(panel))
        {
            canvas.Clear(SKColors.Transparent);

            // --- backdrop ---
            if (_o.Backdrop)
            {
                using var bg = new SKPaint { Color = new SKColor(0, 0, 0, A(0.5)), IsAntialias = true };
                canvas.DrawRoundRect(new SKRect(0, 0, pw, ph), fontSize * 0.4f, fontSize * 0.4f, bg);
            }
            using var labelPaint = new SKPaint { Color = new SKColor(255, 255, 255, A(1)), IsAntialias = true };
            using var valuePaint = new SKPaint { Color = new SKColor(215, 222, 235, A(0.85)), IsAntialias = true };
            using var outline = new SKPaint { Color = new SKColor(0, 0, 0, A(0.7)), IsAntialias = true };
            float outlineWidth = Math.Max(1, fontSize / 18);
            var vm = valueFont.Metrics;
            // Vertically centres the first baseline within its valueGap row using the value font's
            // ascent and descent.
            float y = pad - vm.Ascent + (valueGap - (vm.Descent - vm.Ascent)) / 2;
            float valueRight = pad + textW;
            foreach (var line in lines)
            {
                // Values are right-aligned against the column edge, so changing digit counts grow
                // leftward.
                float vx = valueRight - valueFont.MeasureText(line.Value);
                // The shadow is only drawn without a backdrop, where text may sit on bright stars.
                if (!_o.Backdrop)
                {
                    // Dark offset shadow: label then value.
                    if (line.Label.Length > 0)
                        canvas.DrawText(line.Label, pad + outlineWidth, y + outlineWidth, font, outline);
                    canvas.DrawText(line.Value, vx + outlineWidth, y + outlineWidth, valueFont, outline);
                }
                if (line.Label.Length > 0) canvas.DrawText(line.Label, pad, y, font, valuePaint);
                canvas.DrawText(line.Value, vx, y, valueFont, labelPaint);
                y += valueGap;
            }
            // --- progress bar ---
            if (_o.ShowProgress)
            {
                float barY = pad + lines.Count * valueGap + (lines.Count > 0 ? fontSize * 0.4f : 0f);
                var track = new SKRect(pad, barY, pad + textW, barY + barGap);
                using var trackPaint = new SKPaint { Color = new SKColor(255, 255, 255, A(0.25)), IsAntialias = true };
                canvas.DrawRoundRect(track, barGap / 2, barGap / 2, trackPaint);
                // Progress is clamped to 0..1 so the fill never spills outside the track.
                var fill = new SKRect(track.Left, track.Top, track.Left + (float)(track.Width * Math.Clamp(s.Progress, 0, 1)), track.Bottom);
                // Fills under half a pixel are skipped to avoid a stray rounded dot at the start.
                if (fill.Width > 0.5f) canvas.DrawRoundRect(fill, barGap / 2, barGap / 2, labelPaint);
            }
        }

        // --- corner placement in the frame ---
        int margin = (int)Math.Round(referenceHeight * 0.03);
        // BottomCenter centres horizontally and sits on the bottom row vertically, like the bottom
        // corners.
        int x = _o.Corner is OverlayCorner.BottomRight or OverlayCorner.TopRight
            ? area.Right - margin - pw
            : _o.Corner == OverlayCorner.BottomCenter ? area.Left + (area.Width - pw) / 2 : area.Left + margin;
        int py = _o.Corner is OverlayCorner.TopLeft or OverlayCorner.TopRight ? area.Top + margin : area.Bottom - margin - ph;
        // Keep the panel inside the area.
        x = Math.Clamp(x, area.Left, Math.Max(area.Left, area.Right - pw));
        py = Math.Clamp(py, area.Top, Math.Max(area.Top, area.Bottom - ph));

        return (panel, x, py);
    }

    /// <summary>
    /// Alpha-blends the panel into a finished frame in its own layout.
    /// </summary>
    public void Apply(byte[] frame, int width, int height, FramePixelFormat format, double time)
    {
        var rendered = Render(time, height, new SKRectI(0, 0, width, height));
        // Null means nothing to draw, so the frame is left untouched.
        if (rendered is not (var panel, var px, var py))
        {
            return;
        }

        // The panel bitmap is created per call and disposed here after blending.
        using var _ = panel;
        Blend(frame, width, height, format, panel, px, py);
    }

    /// <summary>Alpha-blends a premultiplied BGRA panel into either frame layout.</summary>
    public static void Blend(byte[] frame, int width, int height, FramePixelFormat format, SKBitmap panel, int px, int py)
    {
        // Pixels are read with RowBytes as the stride, since rows may be padded beyond width*4.
        var pixels = panel.GetPixelSpan();
        int pw = panel.Width, ph = panel.Height, rowBytes = panel.RowBytes;
        for (int yy = 0; yy < ph; yy++)
        {
            int fy = py + yy;
            if (fy < 0 || fy >= height) continue;
            for (int xx = 0; xx < pw; xx++)
            {
                int fx = px + xx;
                if (fx < 0 || fx >= width) continue;
                int si = yy * rowBytes + xx * 4;
                int pa = pixels[si + 3];
                // Fully transparent panel pixels leave the frame untouched, which skips most of
                // the panel's corners.
                if (pa == 0) continue;
                int inv = 255 - pa;
                if (format == FramePixelFormat.Bgra8)
                {
                    // The 8-bit path writes bytes 0..2 in the panel's BGRA order and leaves the
                    // frame's fourth byte unchanged.
                    int di = (fy * width + fx) * 4;
                    // Premultiplied over: src + dst*(1-a).
                    frame[di] = (byte)Math.Min(255, pixels[si] + (frame[di] * inv + 127) / 255);
                    frame[di + 1] = (byte)Math.Min(255, pixels[si + 1] + (frame[di + 1] * inv + 127) / 255);
                    frame[di + 2] = (byte)Math.Min(255, pixels[si + 2] + (frame[di + 2] * inv + 127) / 255);
                }
                else
                {
                    // Panel bytes are B,G,R, so index 2 goes to the red word and index 0 to the
                    // blue word.
                    int di = (fy * width + fx) * 6; // R,G,B as 16-bit little-endian
                    Mix16(frame, di, pixels[si + 2], inv);
                    Mix16(frame, di + 2, pixels[si + 1], inv);
                    Mix16(frame, di + 4, pixels[si], inv);
                }
            }
        }
    }

    /// <summary>
    /// Blends one 8-bit premultiplied channel into a 16-bit little-endian sample in place.
    /// </summary>
    private static void Mix16(byte[] f, int o, int src8, int inv)
    {
        int dst16 = f[o] | (f[o + 1] << 8);
        // Multiplying by 257 maps 8-bit to the full 16-bit range exactly: 255 becomes 65535; the
        // +127 rounds the scaled destination term.
        int r = Math.Min(0xFFFF, src8 * 257 + (dst16 * inv + 127) / 255);
        f[o] = (byte)r;
        f[o + 1] = (byte)(r >> 8);
    }
}
