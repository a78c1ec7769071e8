namespace VmctlAgent;

/// <summary>Uygulama–uzantı eşlemesinin saf kuralları (kayıt defteri okumadan).</summary>
static class AppExts
{
    /// <summary>".TXT", "txt " → "txt"; joker, boş ya da harf/rakam dışı karakterli değer null.</summary>
    public static string? Clean(string ext)
    {
        var e = ext.Trim().TrimStart('.').ToLowerInvariant();
        if (e.Length == 0 || e.Length > 32 || !e.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '+')) return null;
        return e;
    }

    /// <summary>Temizlenmiş, yinelenmeyen, sıralı uzantılar.</summary>
    public static string[] Normalize(IEnumerable<string> exts)
        => exts.Select(Clean).OfType<string>().Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();

    /// <summary>Komut satırı exe adını bir yolun dosya adı olarak içeriyor mu (örn. "C:\A\b.exe" "%1" → b.exe).</summary>
    public static bool CommandMentions(string command, string name)
    {
        for (int at = command.IndexOf(name, StringComparison.OrdinalIgnoreCase); at >= 0;
             at = command.IndexOf(name, at + 1, StringComparison.OrdinalIgnoreCase))
        {
            var before = at == 0 ? ' ' : command[at - 1];
            var after = at + name.Length == command.Length ? ' ' : command[at + name.Length];
            if (before is ' ' or '"' or '\\' or '/' && after is ' ' or '"') return true;
        }
        return false;
    }

    /// <summary>
    /// Paket tam adı (Ad_Sürüm_Mimari_Kaynak_Yayıncı) bu aileye (Ad_Yayıncı) mi ait.
    /// </summary>
    public static bool FullNameInFamily(string fullName, string family)
    {
        var parts = fullName.Split('_');
        return parts.Length == 5 && string.Equals(parts[0] + "_" + parts[4], family, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// shell:AppsFolder\… hedefi → masaüstü uygulaması için exe dosya adı, paketli uygulama
    /// (Aile!UygulamaKimliği) için aile ve uygulama kimliği; ikisi de değilse üçü null.
    /// </summary>
    public static (string? Exe, string? Family, string? Moniker) Split(string? target)
    {
        const string prefix = @"shell:AppsFolder\";
        var id = target != null && target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? target[prefix.Length..] : target ?? "";
        var bang = id.IndexOf('!');
        if (bang > 0 && bang < id.Length - 1) return (null, id[..bang], id[(bang + 1)..]);
        var file = id[(id.LastIndexOfAny(['\\', '/']) + 1)..];
        return file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && file.Length > 4 ? (file, null, null) : (null, null, null);
    }
}
