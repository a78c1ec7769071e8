/*
 * Defines the JSON shape of agent messages: one flat AgentMsg type whose nullable properties hold
 * the fields of different message kinds, plus small nested types for apps, display settings and
 * tray icons. Serialization goes through the source-generated AgentJsonContext, whose
 * WhenWritingNull option leaves unset properties out of the output. A sender fills only the fields
 * it needs, and a reader sees null for any field that was absent. Most integers use the default
 * strict number handling. The properties marked with LenientLong accept either a JSON number or a
 * numeric string, and turn anything unreadable into null instead of failing the whole message.
 */
using System.Text.Json.Serialization;

namespace VmctlAgent;

internal class AgentMsg
{
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("version")] public long? Version { get; set; }
    [JsonPropertyName("agent")] public string? Agent { get; set; }
    [JsonPropertyName("text")] public string? Text { get; set; }
    [JsonPropertyName("png")] public string? Png { get; set; }
    [JsonPropertyName("unixMs")] public long? UnixMs { get; set; }
    [JsonPropertyName("width")] public long? Width { get; set; }
    [JsonPropertyName("height")] public long? Height { get; set; }
    [JsonPropertyName("dpi")] public long? Dpi { get; set; }
    [JsonPropertyName("reduce")] public bool? Reduce { get; set; }
    [JsonPropertyName("seq")] public long? Seq { get; set; }
    [JsonPropertyName("hostname")] public string? Hostname { get; set; }
    [JsonPropertyName("ip")] public string? Ip { get; set; }
    [JsonPropertyName("osVersion")] public string? OsVersion { get; set; }
    [JsonPropertyName("gpu")] public string? Gpu { get; set; }
    [JsonPropertyName("clients")] public long? Clients { get; set; }
    [JsonPropertyName("files")] public string[]? Files { get; set; }
    [JsonPropertyName("tz")] public string? Tz { get; set; }
    [JsonPropertyName("tzOffsetMin")] public long? TzOffsetMin { get; set; }
    [JsonPropertyName("rtcUtc")] public bool? RtcUtc { get; set; }
    [JsonPropertyName("host")] public bool? Host { get; set; }
    [JsonPropertyName("visible")] public bool? Visible { get; set; }
    [JsonPropertyName("hotX")] public long? HotX { get; set; }
    [JsonPropertyName("hotY")] public long? HotY { get; set; }
    [JsonPropertyName("frames")] public string[]? Frames { get; set; }
    [JsonPropertyName("frameMs")] public long? FrameMs { get; set; }
    [JsonPropertyName("enabled")] public bool? Enabled { get; set; }
    [JsonPropertyName("share")] public string? Share { get; set; }
    [JsonPropertyName("folders")] public string[]? Folders { get; set; }
    [JsonPropertyName("detail")] public string? Detail { get; set; }
    /// <summary>
    /// Id and the other LenientLong properties read both 42 and "42" as 42, and read 1.5, true or
    /// "abc" as null. Properties without it, such as Version or Width, accept only JSON numbers, so
    /// a string there fails deserialization of the message.
    /// </summary>
    [JsonPropertyName("id"), JsonConverter(typeof(LenientLong))] public long? Id { get; set; }
    [JsonPropertyName("action")] public string? Action { get; set; }
    [JsonPropertyName("x"), JsonConverter(typeof(LenientLong))] public long? X { get; set; }
    [JsonPropertyName("y"), JsonConverter(typeof(LenientLong))] public long? Y { get; set; }
    [JsonPropertyName("screenW"), JsonConverter(typeof(LenientLong))] public long? ScreenW { get; set; }
    [JsonPropertyName("screenH"), JsonConverter(typeof(LenientLong))] public long? ScreenH { get; set; }
    [JsonPropertyName("fg"), JsonConverter(typeof(LenientLong))] public long? Fg { get; set; }
    [JsonPropertyName("windows")] public WinInfo[]? Windows { get; set; }
    [JsonPropertyName("tb")] public long[]? Tb { get; set; }
    [JsonPropertyName("work")] public long[]? Work { get; set; }
    [JsonPropertyName("apps")] public AppInfo[]? Apps { get; set; }
    [JsonPropertyName("target")] public string? Target { get; set; }
    [JsonPropertyName("file")] public string? File { get; set; }
    [JsonPropertyName("size"), JsonConverter(typeof(LenientLong))] public long? Size { get; set; }
    [JsonPropertyName("path")] public string? Path { get; set; }
    [JsonPropertyName("kind")] public string? Kind { get; set; }
    [JsonPropertyName("vx")] public long? Vx { get; set; }
    [JsonPropertyName("vy")] public long? Vy { get; set; }
    [JsonPropertyName("vw")] public long? Vw { get; set; }
    [JsonPropertyName("vh")] public long? Vh { get; set; }
    [JsonPropertyName("px")] public long? Px { get; set; }
    [JsonPropertyName("py")] public long? Py { get; set; }
    [JsonPropertyName("pw")] public long? Pw { get; set; }
    [JsonPropertyName("ph")] public long? Ph { get; set; }
    [JsonPropertyName("count")] public long? Count { get; set; }
    [JsonPropertyName("adapter")] public string? Adapter { get; set; }
    [JsonPropertyName("app")] public string? App { get; set; }
    [JsonPropertyName("aumid")] public string? Aumid { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("phase")] public string? Phase { get; set; }
    [JsonPropertyName("ok")] public bool? Ok { get; set; }
    [JsonPropertyName("ack")] public bool? Ack { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("body")] public string? Body { get; set; }
    /// <summary>
    /// Items is a TrayInfo array. The context also registers TrayInfo[] and WinInfo[] on their own,
    /// so such arrays can be serialized without an AgentMsg around them.
    /// </summary>
    [JsonPropertyName("items")] public TrayInfo[]? Items { get; set; }
    [JsonPropertyName("button")] public string? Button { get; set; }
    [JsonPropertyName("coh")] public CohInfo? Coh { get; set; }
    [JsonPropertyName("command")] public string? Command { get; set; }
    [JsonPropertyName("args")] public string[]? Args { get; set; }
    [JsonPropertyName("shell")] public string? Shell { get; set; }
    [JsonPropertyName("cwd")] public string? Cwd { get; set; }
    [JsonPropertyName("timeoutMs"), JsonConverter(typeof(LenientLong))] public long? TimeoutMs { get; set; }
    [JsonPropertyName("exitCode"), JsonConverter(typeof(LenientLong))] public long? ExitCode { get; set; }
    [JsonPropertyName("stdout")] public string? Stdout { get; set; }
    [JsonPropertyName("stderr")] public string? Stderr { get; set; }
    [JsonPropertyName("timedOut")] public bool? TimedOut { get; set; }
    [JsonPropertyName("truncated")] public bool? Truncated { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("cmdline")] public string? Cmdline { get; set; }
    [JsonPropertyName("elevate")] public bool? Elevate { get; set; }
    [JsonPropertyName("game")] public bool? Game { get; set; }
    /// <summary>
    /// The JSON key "state" maps to the C# property RunState, so code reads and sets it under a
    /// different name than the one on the wire.
    /// </summary>
    [JsonPropertyName("state")] public string? RunState { get; set; }
    [JsonPropertyName("pid"), JsonConverter(typeof(LenientLong))] public long? Pid { get; set; }
    [JsonPropertyName("code"), JsonConverter(typeof(LenientLong))] public long? Code { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
}

/// <summary>Bir Başlat menüsü uygulaması: ad, shell:AppsFolder hedefi, base64 PNG küçük ikon ve desteklediği uzantılar.</summary>
internal class AppInfo
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("target")] public string? Target { get; set; }
    [JsonPropertyName("icon")] public string? Icon { get; set; }
    [JsonPropertyName("exts")] public string[]? Exts { get; set; }
}

/// <summary>"coh-config" ayarları: görev çubuğu, tam ekran algısı, kenar payları, ekranlar ve koyu tema.</summary>
internal class CohInfo
{
    [JsonPropertyName("taskbar")] public bool? Taskbar { get; set; }
    [JsonPropertyName("fs")] public bool? Fs { get; set; }
    [JsonPropertyName("l")] public long? L { get; set; }
    [JsonPropertyName("t")] public long? T { get; set; }
    [JsonPropertyName("r")] public long? R { get; set; }
    [JsonPropertyName("b")] public long? B { get; set; }
    [JsonPropertyName("scr")] public long[]? Scr { get; set; }
    [JsonPropertyName("dark")] public bool? Dark { get; set; }
}

/// <summary>Bildirim alanındaki bir simge; Png değişmediyse null gider, Ovf taşma alanındakiler için true.</summary>
internal class TrayInfo
{
    [JsonPropertyName("id")] public long? Id { get; set; }
    /// <summary>
    /// Tip starts as an empty string, so unlike the nullable fields it is still written, as
    /// "tip":"", when it is left unset.
    /// </summary>
    [JsonPropertyName("tip")] public string Tip { get; set; } = "";
    [JsonPropertyName("png")] public string? Png { get; set; }
    [JsonPropertyName("ovf")] public bool? Ovf { get; set; }
}

/// <summary>
/// Host bazı sayıları metin olarak da yollar: bir JSON sayısı ya da sayı içeren bir metin okunur,
/// başka her biçim (bool, nesne, dizi, kesirli ya da taşan sayı, bozuk metin) null olur, asla atmaz.
/// Yazarken düz sayı yazar.
/// </summary>
internal sealed class LenientLong : JsonConverter<long?>
{
    /// <summary>
    /// With HandleNull true, Read is also called for a JSON null token. That token falls into the
    /// default branch, where Skip does not move the reader, and the result is null.
    /// </summary>
    public override bool HandleNull => true;

    public override long? Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case System.Text.Json.JsonTokenType.Number:
                // TryGetInt64 rejects fractional numbers and values outside the long range, so 1.5
                // or 9223372036854775808 become null instead of throwing.
                return reader.TryGetInt64(out var n) ? n : null;
            case System.Text.Json.JsonTokenType.String:
                // AllowLeadingSign alone does not permit surrounding whitespace, which is why the
                // text is trimmed first. " -42 " becomes -42, while "1,000", "1.0" or "0x10" give
                // null. The invariant culture fixes the sign characters to + and -.
                return long.TryParse(reader.GetString()?.Trim(), System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : null;
            default:
                // Bool, object and array tokens are skipped so the reader ends on the last token
                // of the value, as a converter must. For an object or array, Skip moves to its
                // closing token; without it, the serializer would report that the converter read
                // too little.
                reader.Skip();
                return null;
        }
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, long? value, System.Text.Json.JsonSerializerOptions options)
    {
        // A null long? is written as JSON null. A value that was read from the string "42" is
        // written back as the number 42, so the string form does not round-trip.
        if (value is { } v) writer.WriteNumberValue(v);
        else writer.WriteNullValue();
    }
}
