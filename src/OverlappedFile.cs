using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace VmctlAgent;

/// <summary>
/// FILE_FLAG_OVERLAPPED ile açılmış port için durdurulabilir G/Ç. Her işlem
/// kendi olayı ve OVERLAPPED yapısıyla başlatılır ve GetOverlappedResult ile
/// beklenir; Cancel bekleyen G/Ç'yi iptal eder.
/// </summary>
internal sealed class OverlappedFile : IDisposable
{
    private readonly SafeFileHandle h;
    /// <summary>
    /// volatile, because Cancel sets it from another thread while Read and Write loop on it.
    /// </summary>
    private volatile bool closed;
    /// <summary>
    /// Holding the lock for the whole loop keeps concurrent writers from interleaving partial
    /// frames.
    /// </summary>
    private readonly object writeGate = new();   // tam-çerçeve-atomik yazma

    private OverlappedFile(SafeFileHandle h) => this.h = h;

    public static OverlappedFile? Open(string path, out int err)
    {
        SafeFileHandle sh = Native.CreateFileW(path,
            0xC0000000 /*GENERIC_READ|GENERIC_WRITE*/, 0, 0, Native.OPEN_EXISTING, Native.FILE_FLAG_OVERLAPPED, 0);
        err = sh.IsInvalid ? Marshal.GetLastWin32Error() : 0;
        if (sh.IsInvalid) { sh.Dispose(); return null; }
        return new OverlappedFile(sh);
    }

    /// 0 = dosya sonu (portun kapanması — bizim kapatmamız veya cihaz gitmiş).
    public int Read(byte[] buf, int off, int count)
    {
        // Reads that return 0 bytes are retried every 100 ms; only Cancel or Dispose ends the loop
        // with 0. An I/O error throws instead.
        while (!closed)
        {
            int got = Io(false, buf, off, count);
            if (got > 0) return got;
            // Veri yoksa kısa dinlenme, sonra yeniden dene.
            Thread.Sleep(100);
        }
        return 0;
    }

    public void Write(byte[] b)
    {
        lock (writeGate)
        {
            int o = 0;
            while (o < b.Length)
            {
                if (closed) throw new ObjectDisposedException("port");
                int n = Io(true, b, o, b.Length - o);
                // A zero-byte write would loop forever, so it is treated as an error.
                if (n <= 0) throw new IOException("port yazma 0 bayt");
                o += n;
            }
        }
    }

    private unsafe int Io(bool write, byte[] buf, int off, int count)
    {
        // Zero counts return immediately; &buf[off] would throw if off were at the end of the
        // array.
        if (count <= 0) return 0;
        bool addedRef = false;
        h.DangerousAddRef(ref addedRef);                 // Dispose etkin G/Ç sırasında tanıtıcıyı kapatmasın
        // The OVERLAPPED is kept in native memory so it cannot be moved while the kernel uses it;
        // it is freed only after the wait completes.
        NativeOverlapped* ov = (NativeOverlapped*)NativeMemory.AllocZeroed((nuint)sizeof(NativeOverlapped));
        nint evt = Native.CreateEventW(0, true, false, null);
        try
        {
            if (evt == 0) throw new Win32Exception();
            ov->EventHandle = evt;
            // The buffer stays pinned until GetOverlappedResult returns, because the kernel writes
            // into it until then.
            fixed (byte* p = &buf[off])
            {
                bool ok = write
                    ? Native.WriteFile(h, p, (uint)count, 0, ov)
                    : Native.ReadFile(h, p, (uint)count, 0, ov);
                if (!ok)
                {
                    int e = Marshal.GetLastWin32Error();
                    if (e != 997 /*ERROR_IO_PENDING*/) throw new Win32Exception(e);
                }
                // Waiting here makes each call synchronous from the caller's view; CancelIoEx ends
                // the wait with an error, which is thrown.
                if (!Native.GetOverlappedResult(h, ov, out uint done, true))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                return (int)done;
            }
        }
        finally
        {
            if (evt != 0) Native.CloseHandle(evt);
            NativeMemory.Free(ov);
            if (addedRef) h.DangerousRelease();
        }
    }

    public void Cancel()
    {
        // closed is set before cancelling, so Read loops see the flag once their pending I/O is
        // cancelled.
        closed = true;
        try { Native.CancelIoEx(h, 0 /*tanıtıcının TÜM G/Ç'leri*/); } catch { }
    }

    public void Dispose()
    {
        Cancel();
        h.Dispose();
    }
}
