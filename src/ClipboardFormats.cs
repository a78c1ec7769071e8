/*
 * Holds clipboard content as text, PNG bytes and share-relative file paths, and converts it
 * between the agent message form and Windows clipboard formats. ClipContent.FromMsg and ToMsg
 * handle messages. ClipText switches line endings between LF for the host and CRLF for Windows.
 * SharePaths maps paths on the Z: drive to slash-separated relative paths and back. ClipCodec
 * turns 24- or 32-bit DIBs into top-down RGBA and RGBA into a bottom-up 32-bit DIB, and packs or
 * unpacks DROPFILES file lists.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace VmctlAgent;

internal sealed class ClipContent {
    public string? Text;
    public byte[]? Png;
    public string[]? Files;   // paylasim icindeki goreli yollar (/ ayracli)

    public bool IsEmpty => string.IsNullOrEmpty(Text) && (Png is null || Png.Length == 0) && (Files is null || Files.Length == 0);

    /// <summary>
    /// Returns a copy in which each part over its cap becomes null on its own: text above 4 MiB of
    /// UTF-8, a PNG above 5 MiB, or a file list that is empty, has more than 256 entries or totals
    /// over 64 KiB of UTF-8. The other parts survive when one is dropped.
    /// </summary>
    public ClipContent Limited() => new() {
        Text = string.IsNullOrEmpty(Text) || Encoding.UTF8.GetByteCount(Text) > 4 * 1024 * 1024 ? null : Text,
        Png = Png is null || Png.Length == 0 || Png.Length > 5 * 1024 * 1024 ? null : Png,
        Files = Files is { Length: > 0 and <= 256 } && Files.Sum(f => Encoding.UTF8.GetByteCount(f)) <= 64 * 1024 ? Files : null,
    };

    /// <summary>
    /// Hashes text, file list and PNG bytes with SHA-256, so equal content gives the same hex key;
    /// null and empty text hash alike, as do a null and an empty file list or PNG.
    /// </summary>
    public string Key() {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(Encoding.UTF8.GetBytes($"t:{Text}\0f:{string.Join('\x01', Files ?? Array.Empty<string>())}\0p:"));
        if (Png is not null) {
            hash.AppendData(Png);
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// A PNG that is not valid Base64 is dropped silently instead of failing the message; text is
    /// normalized to LF, and files pass through unchecked.
    /// </summary>
    public static ClipContent FromMsg(AgentMsg msg) {
        byte[]? png = null;
        if (msg.Png is not null) {
            try {
                png = Convert.FromBase64String(msg.Png);
            } catch (FormatException) {
            }
        }
        return new ClipContent {
            Text = msg.Text is null ? null : ClipText.ToHost(msg.Text),
            Png = png,
            Files = msg.Files,
        };
    }

    public AgentMsg ToMsg() => new() {
        Type = "clipboard",
        Text = Text,
        Png = Png is null ? null : Convert.ToBase64String(Png),
        Files = Files,
    };
}

internal static class SharePaths {
    /// <summary>
    /// A path is valid only if it has at least one segment and every segment is non-empty, not . or
    /// .., and free of backslash, colon and NUL, so it cannot leave the share root or name a drive.
    /// </summary>
    private static bool Valid(string[] parts) =>
        parts.Length > 0 && parts.All(p => p.Length > 0 && p != "." && p != ".." && p.IndexOfAny(['\\', ':', '\0']) < 0);

    /// <summary>
    /// Matches the Z: prefix case-insensitively and trims trailing backslashes: Z:\docs\a.txt
    /// becomes docs/a.txt, while Z:\ alone leaves one empty segment and returns null.
    /// </summary>
    public static string? ToWire(string guestPath) {
        if (!guestPath.StartsWith(@"Z:\", StringComparison.OrdinalIgnoreCase)) {
            return null;
        }
        var parts = guestPath[@"Z:\".Length..].TrimEnd('\\').Split('\\');
        return Valid(parts) ? string.Join('/', parts) : null;
    }

    /// <summary>
    /// docs/a.txt becomes Z:\docs\a.txt; a leading or doubled slash yields an empty segment and
    /// returns null.
    /// </summary>
    public static string? ToGuest(string wire) {
        var parts = wire.Split('/');
        return Valid(parts) ? @"Z:\" + string.Join('\\', parts) : null;
    }
}

internal static class ClipCodec {
    // BITMAPV5HEADER/INFOHEADER -> RGBA. Hicbir pikselde alfa yoksa tum
    // pikseller opak sayilir.
    public static byte[]? DibToRgba(ReadOnlySpan<byte> dib, out int width, out int height) {
        width = height = 0;
        if (dib.Length < 40) {
            return null;
        }

        var headerSize = BinaryPrimitives.ReadInt32LittleEndian(dib);
        var bitmapWidth = BinaryPrimitives.ReadInt32LittleEndian(dib[4..]);
        var bitmapHeight = BinaryPrimitives.ReadInt32LittleEndian(dib[8..]);
        var bitCount = BinaryPrimitives.ReadUInt16LittleEndian(dib[14..]);
        var compression = BinaryPrimitives.ReadInt32LittleEndian(dib[16..]);
        var colorsUsed = BinaryPrimitives.ReadInt32LittleEndian(dib[32..]);

        // A height of int.MinValue is rejected because its absolute value overflows.
        if (headerSize < 40 || headerSize > dib.Length || bitmapWidth <= 0 || bitmapHeight == 0 || bitmapHeight == int.MinValue) {
            return null;
        }

        var topDown = bitmapHeight < 0;
        var rows = Math.Abs(bitmapHeight);
        // Caps the image at 16 << 20 = 16,777,216 pixels, which keeps width * rows * 4 within int
        // range.
        if ((long)bitmapWidth * rows > 16 << 20) {
            return null;
        }

        var redMask = 0x00ff0000u;
        var greenMask = 0x0000ff00u;
        var blueMask = 0x000000ffu;
        var alphaMask = 0u;
        var pixels = headerSize;

        // Compression 3 carries channel masks: headers of 52 bytes or more hold them inside, with
        // alpha only from 56 bytes; a plain 40-byte header is followed by three mask DWORDs that
        // are skipped before the pixels.
        if (compression == 3 && bitCount == 32) {
            if (headerSize >= 52) {
                redMask = ReadU32(dib, 40);
                greenMask = ReadU32(dib, 44);
                blueMask = ReadU32(dib, 48);
                alphaMask = headerSize >= 56 ? ReadU32(dib, 52) : 0u;
            } else {
                if (dib.Length < 52) {
                    return null;
                }
                redMask = ReadU32(dib, 40);
                greenMask = ReadU32(dib, 44);
                blueMask = ReadU32(dib, 48);
                pixels += 12;
            }
        } else if (compression != 0 || bitCount is not (24 or 32)) {
            return null;
        }

        // Skips a color table of colorsUsed four-byte entries; a negative count drives pixels
        // below zero and is rejected below.
        pixels += colorsUsed * 4;
        // Dort bayta hizali satirlar.
        var stride = ((bitmapWidth * bitCount + 31) / 32) * 4;
        // With masks inside a large header, three DWORDs that repeat the masks are also skipped,
        // but only when the pixel data still fits after them.
        if (compression == 3 && headerSize >= 52 && pixels >= 0 && pixels + 12L + (long)stride * rows <= dib.Length
            && ReadU32(dib, pixels) == redMask && ReadU32(dib, pixels + 4) == greenMask && ReadU32(dib, pixels + 8) == blueMask) {
            pixels += 12;
        }
        // Example: width 3 at 24 bits gives stride ((72 + 31) / 32) * 4 = 12, nine pixel bytes and
        // three padding; all rows must fit after pixels.
        if (pixels < 0 || pixels + (long)stride * rows > dib.Length) {
            return null;
        }

        var rgba = new byte[bitmapWidth * rows * 4];
        var any = false;
        for (var y = 0; y < rows; y++) {
            // DIB satirlari alttan uste; yukseklik negatifse ustten alta.
            var srcY = topDown ? y : rows - 1 - y;
            var row = dib.Slice(pixels + srcY * stride, stride);
            for (var x = 0; x < bitmapWidth; x++) {
                var dst = (y * bitmapWidth + x) * 4;
                if (bitCount == 24) {
                    rgba[dst] = row[x * 3 + 2];
                    rgba[dst + 1] = row[x * 3 + 1];
                    rgba[dst + 2] = row[x * 3];
                    rgba[dst + 3] = 255;
                } else {
                    var pixel = BinaryPrimitives.ReadUInt32LittleEndian(row[(x * 4)..]);
                    if (compression == 0) {
                        rgba[dst] = (byte)(pixel >> 16);
                        rgba[dst + 1] = (byte)(pixel >> 8);
                        rgba[dst + 2] = (byte)pixel;
                        rgba[dst + 3] = (byte)(pixel >> 24);
                    } else {
                        rgba[dst] = Ext(pixel, redMask);
                        rgba[dst + 1] = Ext(pixel, greenMask);
                        rgba[dst + 2] = Ext(pixel, blueMask);
                        rgba[dst + 3] = alphaMask != 0 ? Ext(pixel, alphaMask) : (byte)255;
                    }
                    if (rgba[dst + 3] != 0) {
                        any = true;
                    }
                }
            }
        }
        // A 32-bit bitmap whose alpha byte is zero everywhere would otherwise come out fully
        // transparent.
        if (!any) {
            for (var i = 3; i < rgba.Length; i += 4) {
                rgba[i] = 255;
            }
        }

        width = bitmapWidth;
        height = rows;
        return rgba;
    }

    private static uint ReadU32(ReadOnlySpan<byte> bytes, int at) => BinaryPrimitives.ReadUInt32LittleEndian(bytes[at..]);

    // Maske bitleri -> 0..255. Maske 0 ise 0.
    private static byte Ext(uint value, uint mask) {
        if (mask == 0) {
            return 0;
        }
        // Example: mask 0x3FF00000 gives shift 20 and max 1023, so field value 512 scales to 512 *
        // 255 / 1023 = 127; an 8-bit mask is copied as is.
        var shift = BitOperations.TrailingZeroCount(mask);
        var bits = (value & mask) >> shift;
        var max = mask >> shift;
        return max == 255 ? (byte)bits : (byte)(bits * 255 / max);
    }

    /// <summary>
    /// Writes a 40-byte header with one plane, 32 bits and compression left zero, then B, G, R, A
    /// pixels. A positive height means bottom-up, so with width 2 and height 2, pixel (0,0) lands
    /// at byte 40 + (1 * 2 + 0) * 4 = 48.
    /// </summary>
    public static byte[] RgbaToDib(ReadOnlySpan<byte> rgba, int width, int height) {
        var dib = new byte[40 + width * height * 4];
        BinaryPrimitives.WriteInt32LittleEndian(dib, 40);
        BinaryPrimitives.WriteInt32LittleEndian(dib.AsSpan(4), width);
        BinaryPrimitives.WriteInt32LittleEndian(dib.AsSpan(8), height);
        BinaryPrimitives.WriteUInt16LittleEndian(dib.AsSpan(12), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(dib.AsSpan(14), 32);
        BinaryPrimitives.WriteInt32LittleEndian(dib.AsSpan(20), width * height * 4);
        for (var y = 0; y < height; y++) {
            for (var x = 0; x < width; x++) {
                var src = (y * width + x) * 4;
                var dst = 40 + ((height - 1 - y) * width + x) * 4;
                dib[dst] = rgba[src + 2];
                dib[dst + 1] = rgba[src + 1];
                dib[dst + 2] = rgba[src];
                dib[dst + 3] = rgba[src + 3];
            }
        }
        return dib;
    }

    /// <summary>
    /// Builds DROPFILES: the list starts at offset 20 and fWide at offset 16 is 1 for UTF-16. Each
    /// path ends in NUL and one more NUL ends the list, so Z:\a and Z:\b become Z:\a NUL Z:\b NUL
    /// NUL.
    /// </summary>
    public static byte[] BuildHDrop(IReadOnlyList<string> guestPaths) {
        var list = new StringBuilder();
        foreach (var path in guestPaths) {
            list.Append(path).Append('\0');
        }
        list.Append('\0');
        var bytes = Encoding.Unicode.GetBytes(list.ToString());
        var data = new byte[20 + bytes.Length];
        BinaryPrimitives.WriteInt32LittleEndian(data, 20);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(16), 1);
        bytes.CopyTo(data, 20);
        return data;
    }

    /// <summary>
    /// Returns an empty list when the block is shorter than its 20-byte header or the list offset
    /// lies inside the header or past the end.
    /// </summary>
    public static List<string> ParseHDrop(ReadOnlySpan<byte> data) {
        var list = new List<string>();
        if (data.Length < 20) {
            return list;
        }
        var offset = BinaryPrimitives.ReadInt32LittleEndian(data);
        var wide = BinaryPrimitives.ReadInt32LittleEndian(data[16..]) != 0;
        if (offset < 20 || offset >= data.Length) {
            return list;
        }
        var rest = data[offset..];
        // fWide: UTF-16 ya da ANSI yol listesi. Encoding.Default .NET'te UTF-8'dir; ANSI listesi
        // sistemin ANSI kod sayfasıyla (CP_ACP) çözülür, Windows dışında o yoksa UTF-8 kalır.
        var ansi = CodePagesEncodingProvider.Instance.GetEncoding(0) ?? Encoding.Default;
        // UTF-16 decoding drops an odd trailing byte; the list ends at the first empty string, and
        // collection stops once the count passes 256.
        var strings = (wide ? Encoding.Unicode.GetString(rest[..(rest.Length &~ 1)]) : ansi.GetString(rest))
            .Split('\0');
        foreach (var path in strings) {
            if (path.Length == 0) {
                break;
            }
            list.Add(path);
            if (list.Count > 256) {
                break;
            }
        }
        return list;
    }
}

/// <summary>
/// Example: ToHost turns a\r\nb\rc into a\nb\nc, replacing CRLF before lone CR so a pair does not
/// become two line feeds.
/// </summary>
internal static class ClipText {
    // Host tarafinda satir sonu LF; Windows panosunda CRLF.
    public static string ToHost(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');

    // Once LF'ye indirgenir, boylece var olan CRLF ikilenmez.
    public static string ToWindows(string text) => ToHost(text).Replace("\n", "\r\n");
}
