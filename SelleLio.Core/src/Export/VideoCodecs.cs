namespace SelleLio.Core.Export;

/// <summary>
/// Facts about each <see cref="VideoCodec"/>: file extension, stored name and the bitrate
/// ladder of the quality presets.
/// </summary>
public static class VideoCodecs
{
    /// <summary>True for the encoder-pipe codecs (H.264, HEVC), false for the PNG sequence.</summary>
    public static bool IsVideo(VideoCodec codec) => codec is VideoCodec.H264 or VideoCodec.Hevc;

    /// <summary>Output file extension with its dot: ".mp4" for video, ".png" for the sequence.</summary>
    public static string Extension(VideoCodec codec) => IsVideo(codec) ? ".mp4" : ".png";

    /// <summary>
    /// The codec a stored name (the enum's ToString, as AppSettings.ExportFormat keeps it)
    /// stands for; anything else gives H.264, the setting's default.
    /// </summary>
    public static VideoCodec Parse(string? text) =>
        Enum.GetValues<VideoCodec>().FirstOrDefault(c => c.ToString() == text, VideoCodec.H264);

    /// <summary>
    /// Bitrate in Mbit/s of a quality preset: bits per pixel and frame times pixels per second.
    /// HEVC needs about 60 % of H.264's rate for the same look. Custom is priced as High.
    /// </summary>
    public static double QualityBitrateMbps(VideoQuality quality, VideoCodec codec,
        int width, int height, double fps)
    {
        // Star fields are fine grain on a dark floor, so the ladder starts well above
        // the usual rates for camera footage.
        double bitsPerPixel = quality switch
        {
            VideoQuality.Highest   => 0.30,
            VideoQuality.Medium    => 0.10,
            VideoQuality.Small     => 0.06,
            VideoQuality.VerySmall => 0.035,
            _                      => 0.18,
        };
        if (codec == VideoCodec.Hevc) bitsPerPixel *= 0.6;
        double pixelsPerSecond = (double)Math.Max(1, width) * Math.Max(1, height) * Math.Max(1, fps);
        // Rounded to 0.1 Mbit/s so the hint and the encoder see the same number.
        return Math.Max(0.1, Math.Round(pixelsPerSecond * bitsPerPixel / 1e6, 1));
    }

    /// <summary>The bitrate an unset value gets: the High preset's, as EffectiveBitrateMbps falls back to.</summary>
    public static double AutoBitrateMbps(VideoCodec codec, int width, int height, double fps) =>
        QualityBitrateMbps(VideoQuality.High, codec, width, height, fps);
}
