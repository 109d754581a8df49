using System.Buffers.Binary;

namespace SelleLio.Core.Imaging;

/// <summary>Writes baseline uncompressed 16-bit TIFF files (little-endian, one strip, interleaved samples).</summary>
public static class TiffWriter
{
    /// <summary>Writes the image's planes (0..1) as a 16-bit TIFF, first row at the top.</summary>
    public static void Write16(string path, AstroImage image) =>
        Write16(path, image.Width, image.Height, image.Channels, (c, i) => image.Planes[c][i]);

    /// <summary>Writes a 16-bit TIFF of 1 or 3 channels; valueAt(channel, pixel index) gives 0..1.</summary>
    public static void Write16(string path, int width, int height, int channels, Func<int, int, float> valueAt)
    {
        const int EntryCount = 10;
        const int IfdOffset = 8;
        int ifdLength = 2 + EntryCount * 12 + 4;
        // The three BitsPerSample values of an RGB file don't fit in the entry and follow the IFD.
        int bitsOffset = IfdOffset + ifdLength;
        int dataOffset = bitsOffset + 8;
        long dataBytes = (long)width * height * channels * 2;

        var head = new byte[dataOffset];
        var s = head.AsSpan();
        s[0] = (byte)'I'; s[1] = (byte)'I';
        BinaryPrimitives.WriteUInt16LittleEndian(s[2..], 42);
        BinaryPrimitives.WriteUInt32LittleEndian(s[4..], IfdOffset);
        BinaryPrimitives.WriteUInt16LittleEndian(s[IfdOffset..], EntryCount);
        int e = IfdOffset + 2;
        void Entry(ushort tag, ushort type, uint count, uint value)
        {
            var d = head.AsSpan(e);
            BinaryPrimitives.WriteUInt16LittleEndian(d, tag);
            BinaryPrimitives.WriteUInt16LittleEndian(d[2..], type);
            BinaryPrimitives.WriteUInt32LittleEndian(d[4..], count);
            // A SHORT value sits in the first two bytes of the value field.
            if (type == 3 && count == 1) BinaryPrimitives.WriteUInt16LittleEndian(d[8..], (ushort)value);
            else BinaryPrimitives.WriteUInt32LittleEndian(d[8..], value);
            e += 12;
        }
        // Entries in ascending tag order, as TIFF requires.
        Entry(256, 4, 1, (uint)width);
        Entry(257, 4, 1, (uint)height);
        if (channels == 1) Entry(258, 3, 1, 16);
        else Entry(258, 3, 3, (uint)bitsOffset);
        Entry(259, 3, 1, 1);                               // no compression
        Entry(262, 3, 1, channels == 1 ? 1u : 2u);         // BlackIsZero or RGB
        Entry(273, 4, 1, (uint)dataOffset);
        Entry(277, 3, 1, (uint)channels);
        Entry(278, 4, 1, (uint)height);
        Entry(279, 4, 1, (uint)dataBytes);
        Entry(284, 3, 1, 1);                               // interleaved
        for (int k = 0; k < 3; k++) BinaryPrimitives.WriteUInt16LittleEndian(s[(bitsOffset + 2 * k)..], 16);

        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        fs.Write(head);
        var row = new byte[width * channels * 2];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            for (int c = 0; c < channels; c++)
            {
                float v = valueAt(c, y * width + x);
                // NaN counts as black.
                ushort u = float.IsNaN(v) ? (ushort)0 : (ushort)Math.Round(Math.Clamp(v, 0f, 1f) * 65535f);
                BinaryPrimitives.WriteUInt16LittleEndian(row.AsSpan(2 * (x * channels + c)), u);
            }
            fs.Write(row);
        }
    }
}
