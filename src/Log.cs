using System.Runtime.InteropServices;
using System.Text;

namespace VmctlAgent;

/// <summary>
/// Günlük: %ProgramData%\vmctl\agent-&lt;kullanıcı&gt;.log (hizmet SYSTEM olarak, yardımcı kullanıcı
/// olarak yazar; her biri kendi dosyasına). Her satır zaman damgalıdır; 4 MiB'ı geçen dosya
/// .old'a taşınır. Geri çağrılardan da çağrılır: asla atmaz ve son Win32 hatasını bozmaz.
/// </summary>
internal static class Log
{
    private static readonly object gate = new();
    private static string? path;
    private const long MaxBytes = 4L * 1024 * 1024;

    public static void Write(string text)
    {
        // Apps.Launch reads the last error after logging, so the file calls below must not
        // replace it.
        int lastError = Marshal.GetLastPInvokeError();
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.ProcessId}] {text}{Environment.NewLine}";
            lock (gate)
            {
                path ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "vmctl",
                    $"agent-{Environment.UserName}.log");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var info = new FileInfo(path);
                if (info.Exists && info.Length > MaxBytes) File.Move(path, path + ".old", true);
                using var f = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                var bytes = Encoding.UTF8.GetBytes(line);
                f.Write(bytes, 0, bytes.Length);
            }
        }
        catch { /* günlük yazılamazsa yapılacak bir şey yok */ }
        finally { Marshal.SetLastPInvokeError(lastError); }
    }
}
