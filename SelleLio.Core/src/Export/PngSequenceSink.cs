using System.Buffers.Binary;
using System.IO.Compression;

namespace SelleLio.Core.Export;

/// <summary>
/// The sink of <see cref="VideoCodec.Png16"/>: every frame becomes a numbered 16-bit RGB PNG
/// (<c>name_000000.png</c>, …) in a folder named after the chosen output file. Needs no
/// external tool, so export always has a working path.
/// </summary>
public sealed class PngSequenceSink : IVideoSink
{
    private readonly VideoExportSettings _settings;
    private readonly string _folder;
    private readonly string _name;
    private int _index;

    /// <summary>A sink for the frames of <paramref name="settings"/>; nothing is written before StartAsync.</summary>
    public PngSequenceSink(VideoExportSettings settings)
    {
        _settings = settings;
        var output = Path.GetFullPath(settings.OutputPath);
        _name = Path.GetFileNameWithoutExtension(output);
        _folder = Path.Combine(Path.GetDirectoryName(output)!, _name);
        OutputPath = FramePath(0);
    }

    /// <inheritdoc/>
    public FramePixelFormat PixelFormat => FramePixelFormat.Rgb48;

    /// <inheritdoc/>
    public string OutputPath { get; }

    private string FramePath(int index) => Path.Combine(_folder, $"{_name}_{index:D6}.png");

    /// <inheritdoc/>
    public Task StartAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(_folder);
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public async ValueTask WriteAsync(byte[] frame, CancellationToken ct)
    {
        var png = Encode(frame, _settings.Width, _settings.Height);
        await File.WriteAllBytesAsync(FramePath(_index++), png, ct);
    }

    /// <inheritdoc/>
    public Task FinishAsync() => Task.CompletedTask;

    /// <inheritdoc/>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// A 16-bit RGB PNG of an Rgb48 frame (little-endian samples, as the render loop fills it).
    /// </summary>
    private static byte[] Encode(byte[] rgb48, int width, int height)
    {
        int rowBytes = width * 6;
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
        {
            var row = new byte[rowBytes + 1];
            for (int y = 0; y < height; y++)
            {
                // Filter byte 0 (None), then the samples swapped to PNG's big-endian order.
                row[0] = 0;
                int src = y * rowBytes;
                for (int i = 0; i < rowBytes; i += 2)
                {
                    row[i + 1] = rgb48[src + i + 1];
                    row[i + 2] = rgb48[src + i];
                }
                z.Write(row);
            }
        }

        var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
        ihdr[8] = 16; // bit depth
        ihdr[9] = 2;  // colour type: RGB
        WriteChunk(png, "IHDR", ihdr);
        WriteChunk(png, "IDAT", raw.GetBuffer().AsSpan(0, (int)raw.Length));
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream s, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        s.Write(word);
        Span<byte> typeBytes = [(byte)type[0], (byte)type[1], (byte)type[2], (byte)type[3]];
        s.Write(typeBytes);
        s.Write(data);
        // The CRC covers the chunk type and data, not the length.
        uint crc = Crc32.Update(Crc32.Update(0xFFFFFFFFu, typeBytes), data) ^ 0xFFFFFFFFu;
        BinaryPrimitives.WriteUInt32BigEndian(word, crc);
        s.Write(word);
    }

    /// <summary>The CRC-32 of PNG chunks (polynomial 0xEDB88320), table-driven.</summary>
    private static class Crc32
    {
        private static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        public static uint Update(uint crc, ReadOnlySpan<byte> data)
        {
            foreach (var b in data) crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }
}
