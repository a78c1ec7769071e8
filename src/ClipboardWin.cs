/*
 * Reads and writes the Windows clipboard through user32 calls, converting between ClipContent and
 * native formats. Read takes UTF-16 text, then a file list kept to Z: paths, and only when there
 * are no files an image, preferring the registered PNG format over a DIB converted to PNG; the
 * result is trimmed by Limited. Write decodes the PNG and builds the file list before opening the
 * clipboard, then empties it and sets text, PNG plus a CF_DIB copy, and files with a copy drop
 * effect. Both close the clipboard in finally once Open has succeeded.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace VmctlAgent;

internal static class ClipboardWin {
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint RegisterClipboardFormatW(string format);

    /// <summary>
    /// Registered format ids are cached; zero means registration failed, so the getters retry on
    /// the next access and callers skip that format while it is zero.
    /// </summary>
    private static uint cfPng, cfDropEffect;
    private static uint CfPng => cfPng == 0 ? cfPng = RegisterClipboardFormatW("PNG") : cfPng;
    private static uint CfDropEffect => cfDropEffect == 0 ? cfDropEffect = RegisterClipboardFormatW("Preferred DropEffect") : cfDropEffect;

    // Pano baska surecler tarafindan kisa sureli acik tutulur: bekle, yeniden dene.
    private static bool Open(nint hwnd) {
        // Up to 10 tries 20 ms apart, about 200 ms in all.
        for (var i = 0; i < 10; i++) {
            if (Native.OpenClipboard(hwnd)) {
                return true;
            }

            Thread.Sleep(20);
        }

        return false;
    }

    /// <summary>
    /// Must run while the clipboard is open. Copies a block of at most maxBytes; the handle belongs
    /// to the clipboard, so it is only locked and unlocked here.
    /// </summary>
    private static unsafe byte[]? Get(uint format, long maxBytes) {
        var handle = Native.GetClipboardData(format);
        if (handle == IntPtr.Zero) {
            return null;
        }

        var size = (long)Native.GlobalSize(handle);
        if (size <= 0 || size > maxBytes) {
            return null;
        }

        var pointer = Native.GlobalLock(handle);
        if (pointer == IntPtr.Zero) {
            return null;
        }

        try {
            return new ReadOnlySpan<byte>((void*)pointer, (int)size).ToArray();
        } finally {
            Native.GlobalUnlock(handle);
        }
    }

    private static unsafe bool Set(uint format, ReadOnlySpan<byte> data) {
        // Allocates at least one byte so empty data still gets a block; it is freed here only when
        // locking or SetClipboardData fails.
        var handle = Native.GlobalAlloc(Native.GMemMoveable, (nuint)Math.Max(data.Length, 1));
        if (handle == IntPtr.Zero) {
            return false;
        }

        var pointer = Native.GlobalLock(handle);
        if (pointer == IntPtr.Zero) {
            Native.GlobalFree(handle);
            return false;
        }

        data.CopyTo(new Span<byte>((void*)pointer, data.Length));
        Native.GlobalUnlock(handle);
        // Basariyle ayarlanirsa pano handle'in sahibi olur.
        if (Native.SetClipboardData(format, handle) == IntPtr.Zero) {
            Native.GlobalFree(handle);
            return false;
        }

        return true;
    }

    public static ClipContent? Read(nint hwnd) {
        if (!Open(hwnd)) {
            return null;
        }

        try {
            var content = new ClipContent();

            // UTF-16 metin; ilk NUL karakterinde kesilir.
            if (Native.IsClipboardFormatAvailable(Native.CF_UNICODETEXT)) {
                // 8 MiB plus 2 allows 4 Mi UTF-16 characters and a terminator; an odd trailing
                // byte is dropped before decoding.
                var data = Get(Native.CF_UNICODETEXT, 8L * 1024 * 1024 + 2);
                if (data is not null) {
                    var raw = System.Text.Encoding.Unicode.GetString(data, 0, data.Length &~ 1);
                    var cut = raw.IndexOf('\0');
                    content.Text = ClipText.ToHost(cut >= 0 ? raw[..cut] : raw);
                }
            }

            if (Native.IsClipboardFormatAvailable(Native.CF_HDROP)) {
                var data = Get(Native.CF_HDROP, 4L * 1024 * 1024);
                if (data is not null) {
                    // Only paths on the share survive; if none do, Files stays null and images are
                    // read instead.
                    var paths = ClipCodec.ParseHDrop(data).Select(SharePaths.ToWire).OfType<string>().ToArray();
                    if (paths.Length > 0) {
                        content.Files = paths;
                    }
                }
            }

            // Once hazir PNG bicimi; yoksa DIB'den PNG uretilir.
            if (content.Files is null) {
                var havePng = false;
                if (CfPng != 0 && Native.IsClipboardFormatAvailable(CfPng)) {
                    var png = Get(CfPng, 5L * 1024 * 1024);
                    if (png is not null) {
                        content.Png = png;
                        havePng = true;
                    }
                }
                if (!havePng) {
                    // CF_DIBV5 is tried before CF_DIB; the 64 MiB plus 4 KiB cap covers the 16 Mi
                    // pixel limit of DibToRgba at 4 bytes each plus headers.
                    var dib = Native.IsClipboardFormatAvailable(Native.CF_DIBV5)
                        ? Native.CF_DIBV5
                        : Native.IsClipboardFormatAvailable(Native.CF_DIB) ? Native.CF_DIB : 0u;
                    if (dib != 0) {
                        var data = Get(dib, 64L * 1024 * 1024 + 4096);
                        if (data is not null) {
                            var rgba = ClipCodec.DibToRgba(data, out var width, out var height);
                            if (rgba is not null) {
                                var png = Png.Encode(rgba, width, height);
                                // A PNG encoded above the 5 MiB cap is logged and left out.
                                if (png.Length <= 5 * 1024 * 1024) {
                                    content.Png = png;
                                } else {
                                    Log.Write($"[pano] resim {width}x{height} PNG {png.Length} bayt: sinir asildi, gonderilmedi");
                                }
                            }
                        }
                    }
                }
            }

            return content.Limited();
        } finally {
            Native.CloseClipboard();
        }
    }

    /// <summary>
    /// Returns false when the clipboard cannot be opened or any text, image or file Set fails; the
    /// drop-effect Set does not affect the result.
    /// </summary>
    public static bool Write(nint hwnd, ClipContent content) {
        byte[]? dib = null;
        if (content.Png is not null) {
            // When the host PNG cannot be decoded, only the PNG format is written, with no CF_DIB
            // copy.
            var rgba = Png.Decode(content.Png, out var width, out var height);
            if (rgba is not null) {
                dib = ClipCodec.RgbaToDib(rgba, width, height);
            } else {
                Log.Write("[pano] host PNG cozulemedi; yalniz PNG bicimi yazilacak");
            }
        }

        byte[]? drop = null;
        if (content.Files is not null) {
            var paths = content.Files.Select(SharePaths.ToGuest).OfType<string>().ToList();
            if (paths.Count > 0) {
                drop = ClipCodec.BuildHDrop(paths);
            }
        }

        if (!Open(hwnd)) {
            return false;
        }

        try {
            // Clears every format left by the previous owner, so only the formats set below
            // remain.
            Native.EmptyClipboard();
            var ok = true;
            if (!string.IsNullOrEmpty(content.Text)) {
                // Line endings become CRLF and an explicit NUL terminator is appended, written as
                // raw UTF-16 bytes.
                var utf16 = ClipText.ToWindows(content.Text) + "\0";
                ok &= Set(Native.CF_UNICODETEXT, System.Runtime.InteropServices.MemoryMarshal.AsBytes(utf16.AsSpan()));
            }
            if (content.Png is not null) {
                if (CfPng != 0) {
                    ok &= Set(CfPng, content.Png);
                }
                if (dib is not null) {
                    ok &= Set(Native.CF_DIB, dib);
                }
            }
            if (drop is not null) {
                ok &= Set(Native.CF_HDROP, drop);
                // Kesim mi kopya mi: DWORD 1 = DROPEFFECT_COPY.
                if (CfDropEffect != 0) {
                    Set(CfDropEffect, BitConverter.GetBytes(1u));
                }
            }
            return ok;
        } finally {
            Native.CloseClipboard();
        }
    }
}
