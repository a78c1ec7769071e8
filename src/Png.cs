/*
 * Converts between raw 8-bit RGBA pixel buffers and PNG bytes. Encode writes the signature, an
 * IHDR header, one IDAT holding every row zlib-compressed behind a filter byte, and IEND, with
 * each chunk framed by Chunk using a CRC from CrcTable. Decode wraps DecodeCore so that any
 * exception becomes null. DecodeCore walks the chunks to collect the header, palette, transparency
 * and the joined IDAT data, checks them, and inflates the result. Each row is then rebuilt by
 * Unfilter against the previous rebuilt row and expanded to RGBA by Pixel and Sample.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace VmctlAgent;

/// <summary>
/// RGBA ↔ PNG. Yazılan: 8 bit RGBA, satır başına filtre 0, zlib sıkıştırma. Okunan: taramasız
/// (interlace yok) her standart renk türü ve bit derinliği (gri, RGB, palet + tRNS, gri+alfa,
/// RGBA; 1..16 bit), beş satır filtresiyle. Çözülemeyen girdi null döner.
/// </summary>
internal static class Png
{
    /// <summary>
    /// DecodeCore compares the first eight input bytes against this sequence and refuses anything
    /// else.
    /// </summary>
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];
    /// <summary>
    /// Table-driven CRC-32 with the reflected polynomial 0xEDB88320, as PNG chunks use; entry n is
    /// byte value n after eight shift-and-xor steps.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    /// <summary>
    /// rgba must hold w*h*4 bytes, with row y starting at y*w*4.
    /// </summary>
    public static byte[] Encode(byte[] rgba, int w, int h)
    {
        using var raw = new MemoryStream();
        // leaveOpen keeps raw readable after the zlib stream is disposed. Disposal writes the
        // final compressed block, so raw.ToArray has to come after this block closes.
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
        {
            for (var y = 0; y < h; y++)
            {
                // Filter type 0 stores the row unchanged, so no prediction step is needed when
                // writing.
                z.WriteByte(0);
                z.Write(rgba, y * w * 4, w * 4);
            }
        }
        // IHDR is 13 bytes; compression, filter and interlace (bytes 10 to 12) stay zero.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, w);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), h);
        header[8] = 8;      // bit derinliği
        header[9] = 6;      // RGBA
        using var png = new MemoryStream();
        png.Write(Signature);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    /// <summary>
    /// Chunk layout: big-endian data length, four ASCII type bytes, data, then a CRC over the type
    /// and data but not the length.
    /// </summary>
    private static void Chunk(Stream s, string type, byte[] data)
    {
        Span<byte> four = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(four, data.Length);
        s.Write(four);
        var typeBytes = Encoding.ASCII.GetBytes(type);
        s.Write(typeBytes);
        s.Write(data);
        // The CRC register starts at all ones and is inverted at the end.
        var crc = 0xFFFFFFFFu;
        foreach (var b in typeBytes.Concat(data)) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        BinaryPrimitives.WriteUInt32BigEndian(four, crc ^ 0xFFFFFFFFu);
        s.Write(four);
    }

    /// <summary>
    /// Truncated zlib data, an unknown filter or a palette index out of range all throw inside
    /// DecodeCore; here they become null with w and h reset to 0, so callers never see dimensions
    /// from a failed decode.
    /// </summary>
    public static byte[]? Decode(byte[] png, out int w, out int h)
    {
        w = h = 0;
        try { return DecodeCore(png, out w, out h); }
        catch (Exception)
        {
            w = h = 0;
            return null;
        }
    }

    private static byte[]? DecodeCore(byte[] png, out int w, out int h)
    {
        w = h = 0;
        if (png.Length < 8 || !png.AsSpan(0, 8).SequenceEqual(Signature)) return null;
        int depth = 0, color = -1, interlace = 0;
        byte[]? palette = null, trns = null;
        using var idat = new MemoryStream();
        // A chunk needs 8 bytes for its length and type, so a short tail ends the loop; 12 + len
        // also counts the 4-byte CRC.
        for (var at = 8; at + 8 <= png.Length;)
        {
            var len = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            var type = Encoding.ASCII.GetString(png, at + 4, 4);
            if (len < 0 || at + 12 + len > png.Length) return null;
            var data = png.AsSpan(at + 8, len);
            // Any IHDR shorter than 13 bytes is ignored, and a later IHDR overwrites an earlier
            // one. Unknown chunks are skipped, and nothing after IEND is read.
            if (type == "IHDR" && len >= 13)
            {
                w = BinaryPrimitives.ReadInt32BigEndian(data);
                h = BinaryPrimitives.ReadInt32BigEndian(data[4..]);
                depth = data[8]; color = data[9]; interlace = data[12];
            }
            else if (type == "PLTE") palette = data.ToArray();
            else if (type == "tRNS") trns = data.ToArray();
            else if (type == "IDAT") idat.Write(data);
            else if (type == "IEND") break;
            at += 12 + len;
        }
        // Samples per pixel by colour type: 0 gray, 2 RGB, 3 palette index, 4 gray+alpha, 6 RGBA.
        // Any other type gives 0 and is refused below.
        int channels = color switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
        // 16M piksel üst sınırı, DibToRgba'daki gibi.
        if (channels == 0 || interlace != 0 || w <= 0 || h <= 0 || (long)w * h > 16 * 1024 * 1024
            || depth is not (1 or 2 or 4 or 8 or 16) || (color == 3 && (palette == null || depth == 16))
            || (color is 2 or 4 or 6 && depth < 8)) return null;

        // Example: RGB at 8 bits with w=3 gives bitsPerPixel 24, bpp 3, stride 9. Gray at 1 bit
        // with w=10 gives bitsPerPixel 1, bpp 1 (filters look one byte back), stride (10+7)/8=2.
        int bitsPerPixel = channels * depth, bpp = Math.Max(1, bitsPerPixel / 8), stride = (w * bitsPerPixel + 7) / 8;
        // Each stored row is one filter byte plus stride bytes. ReadExactly throws if the inflated
        // data is shorter, and Decode turns that into null.
        var raw = new byte[(long)(stride + 1) * h];
        idat.Position = 0;
        using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.ReadExactly(raw);

        var cur = new byte[stride];
        // prev starts as zeros, because the first row has no row above it.
        var prev = new byte[stride];
        var rgba = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
        {
            var filter = raw[y * (stride + 1)];
            Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
            Unfilter(filter, cur, prev, bpp);
            for (var x = 0; x < w; x++) Pixel(cur, x, depth, color, palette, trns, rgba.AsSpan((y * w + x) * 4, 4));
            (cur, prev) = (prev, cur);
        }
        return rgba;
    }

    /// <summary>
    /// Works in place: a is the already-rebuilt byte bpp to the left, b the byte above, c the byte
    /// above-left, and neighbours before the row start count as 0. Byte addition wraps modulo 256.
    /// The average sums in int before halving.
    /// </summary>
    private static void Unfilter(byte filter, byte[] cur, byte[] prev, int bpp)
    {
        for (var i = 0; i < cur.Length; i++)
        {
            int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
            cur[i] += filter switch
            {
                0 => 0,
                1 => (byte)a,
                2 => (byte)b,
                3 => (byte)((a + b) / 2),
                4 => (byte)Paeth(a, b, c),
                _ => throw new InvalidDataException("filtre " + filter),
            };
        }
    }

    /// <summary>
    /// Returns whichever of a, b, c is nearest to a+b-c, with ties going to a, then b. Example
    /// a=10, b=20, c=15: p=15, pa=5, pb=5, pc=0, so c.
    /// </summary>
    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    /// <summary>Satırdaki i. örnek, 8 bite ölçeklenmiş (16 bitte üst bayt); ham değer raw'da.</summary>
    private static byte Sample(byte[] row, int i, int depth, out int raw)
    {
        if (depth == 16)
        {
            raw = row[i * 2] << 8 | row[i * 2 + 1];
            return row[i * 2];
        }
        if (depth == 8) return (byte)(raw = row[i]);
        var perByte = 8 / depth;
        // Sub-byte samples are packed most significant first. Example: depth 2, i=5 gives perByte
        // 4, so byte 1, shifted right by 8-2*2=4, masked with 3.
        raw = row[i / perByte] >> (8 - depth * (i % perByte + 1)) & ((1 << depth) - 1);
        // Scales to 0..255; depth 2 with raw 2 gives 2*255/3=170.
        return (byte)(raw * 255 / ((1 << depth) - 1));
    }

    private static void Pixel(byte[] row, int x, int depth, int color, byte[]? palette, byte[]? trns, Span<byte> o)
    {
        switch (color)
        {
            case 0:
                {
                    o[0] = o[1] = o[2] = Sample(row, x, depth, out var g);
                    // tRNS for gray holds a 16-bit value. It is compared with the unscaled sample,
                    // so it matches at the image's own bit depth.
                    o[3] = trns is { Length: >= 2 } && (trns[0] << 8 | trns[1]) == g ? (byte)0 : (byte)255;
                    break;
                }
            case 2:
                {
                    o[0] = Sample(row, x * 3, depth, out var r);
                    o[1] = Sample(row, x * 3 + 1, depth, out var g);
                    o[2] = Sample(row, x * 3 + 2, depth, out var b);
                    o[3] = trns is { Length: >= 6 } && (trns[0] << 8 | trns[1]) == r && (trns[2] << 8 | trns[3]) == g
                        && (trns[4] << 8 | trns[5]) == b ? (byte)0 : (byte)255;
                    break;
                }
            case 3:
                {
                    Sample(row, x, depth, out var i);
                    // An index past the palette throws, so Decode returns null.
                    if (i * 3 + 2 >= palette!.Length) throw new InvalidDataException("palet");
                    o[0] = palette[i * 3]; o[1] = palette[i * 3 + 1]; o[2] = palette[i * 3 + 2];
                    // For palette images, tRNS gives one alpha per entry; indices beyond its
                    // length stay opaque.
                    o[3] = trns != null && i < trns.Length ? trns[i] : (byte)255;
                    break;
                }
            case 4:
                o[0] = o[1] = o[2] = Sample(row, x * 2, depth, out _);
                o[3] = Sample(row, x * 2 + 1, depth, out _);
                break;
            default:
                // Only colour type 6 reaches here, because other types were refused in DecodeCore.
                for (var c = 0; c < 4; c++) o[c] = Sample(row, x * 4 + c, depth, out _);
                break;
        }
    }
}
