using System.Buffers.Binary;
using SelleLio.Core.Localization;

namespace SelleLio.Core.Imaging;

/// <summary>
/// Reads uncompressed TIFF files in strips: 8- or 16-bit integer or 32-bit float samples, 1 or 3
/// (extra samples such as alpha are dropped) per pixel, interleaved or planar. First row at the top.
/// </summary>
public static class TiffReader
{
    /// <summary>Reads the first image of the file, values normalised to 0..1 (integers by their type's range).</summary>
    public static AstroImage Read(string path)
    {
        byte[] b = File.ReadAllBytes(path);
        if (b.Length < 8 || !(b[0] == b[1] && (b[0] == 'I' || b[0] == 'M')))
            throw new InvalidDataException(Loc.Format("strErrTiffFile", "II/MM"));
        bool le = b[0] == 'I';
        ushort U16(long o) => le ? BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan((int)o)) : BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan((int)o));
        uint U32(long o) => le ? BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan((int)o)) : BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan((int)o));
        if (U16(2) != 42) throw new InvalidDataException(Loc.Format("strErrTiffFile", "42"));

        long ifd = U32(4);
        var tags = new Dictionary<ushort, uint[]>();
        int count = U16(ifd);
        for (int k = 0; k < count; k++)
        {
            long e = ifd + 2 + 12L * k;
            ushort tag = U16(e), type = U16(e + 2);
            uint cnt = U32(e + 4);
            // SHORT (3) and LONG (4) arrays; values that fit in four bytes sit in the entry itself.
            int size = type == 3 ? 2 : type == 4 ? 4 : 0;
            if (size == 0) continue;
            long at = cnt * size <= 4 ? e + 8 : U32(e + 8);
            var values = new uint[cnt];
            for (int i = 0; i < cnt; i++) values[i] = size == 2 ? U16(at + 2L * i) : U32(at + 4L * i);
            tags[tag] = values;
        }
        uint Tag(ushort t, uint fallback) => tags.TryGetValue(t, out var v) && v.Length > 0 ? v[0] : fallback;

        int width = (int)Tag(256, 0), height = (int)Tag(257, 0);
        int spp = (int)Tag(277, 1);
        int bits = (int)Tag(258, 1);
        uint format = Tag(339, 1);
        if (Tag(259, 1) != 1) throw new InvalidDataException(Loc.Format("strErrTiffFile", "Compression=" + Tag(259, 1)));
        if (!tags.TryGetValue(273, out var offsets) || !tags.TryGetValue(279, out var lengths))
            throw new InvalidDataException(Loc.Format("strErrTiffFile", "StripOffsets"));
        bool isFloat = format == 3 && bits == 32;
        if (!isFloat && !(format == 1 && bits is 8 or 16))
            throw new InvalidDataException(Loc.Format("strErrTiffFile", $"BitsPerSample={bits}, SampleFormat={format}"));

        // The strips follow each other in order, so joined they give the rows (or, planar, the planes).
        int bytesPer = bits / 8;
        var data = new byte[(long)width * height * spp * bytesPer];
        long pos = 0;
        for (int k = 0; k < offsets.Length && pos < data.Length; k++)
        {
            int len = (int)Math.Min(lengths[k], data.Length - pos);
            Array.Copy(b, offsets[k], data, pos, len);
            pos += len;
        }

        bool planar = Tag(284, 1) == 2;
        int channels = spp >= 3 ? 3 : 1;
        int n = width * height;
        var planes = new float[channels][];
        for (int c = 0; c < channels; c++)
        {
            var p = planes[c] = new float[n];
            for (int i = 0; i < n; i++)
            {
                long s = (planar ? (long)c * n + i : (long)i * spp + c) * bytesPer;
                var span = data.AsSpan((int)s, bytesPer);
                p[i] = bits switch
                {
                    8 => span[0] / 255f,
                    16 => (le ? BinaryPrimitives.ReadUInt16LittleEndian(span) : BinaryPrimitives.ReadUInt16BigEndian(span)) / 65535f,
                    _ => le ? BinaryPrimitives.ReadSingleLittleEndian(span) : BinaryPrimitives.ReadSingleBigEndian(span),
                };
            }
        }
        return new AstroImage(path, width, height, planes)
        {
            FitsRow1AtTop = true,
            FitsWidth = width,
            FitsHeight = height,
        };
    }
}
