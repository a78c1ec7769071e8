/*
 * Holds one window's data as a record whose properties map to short JSON keys through
 * JsonPropertyName, so System.Text.Json reads and writes those keys instead of the C# property
 * names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VmctlAgent;

record WinInfo
{
    /// <summary>
    /// The key strings set the JSON format, so a property can be renamed but changing a key changes
    /// the JSON output.
    /// </summary>
    [JsonPropertyName("id")]    public long   Id    { get; set; }
    [JsonPropertyName("x")]     public long   X     { get; set; }
    [JsonPropertyName("y")]     public long   Y     { get; set; }
    [JsonPropertyName("w")]     public long   W     { get; set; }
    [JsonPropertyName("h")]     public long   H     { get; set; }
    /// <summary>
    /// Title starts as an empty string rather than null when nothing assigns it.
    /// </summary>
    [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
    // nullable fields below are omitted from JSON when null
    [JsonPropertyName("z")]     public long    Z     { get; set; }
    [JsonPropertyName("state")] public string? State { get; set; }
    [JsonPropertyName("kind")]  public string? Kind  { get; set; }
    [JsonPropertyName("owner")] public long?   Owner { get; set; }
    [JsonPropertyName("proc")]  public string? Proc  { get; set; }
    [JsonPropertyName("fs")]    public bool?   Fs    { get; set; }
    [JsonPropertyName("top")]   public bool?   Top   { get; set; }
    [JsonPropertyName("ntf")]   public bool?   Ntf   { get; set; }
    /// <summary>
    /// A null array and an empty array are distinct values here.
    /// </summary>
    [JsonPropertyName("cards")] public long[]? Cards { get; set; }
    [JsonPropertyName("efb")]   public long[]? Efb   { get; set; }
    [JsonPropertyName("cbb")]   public long[]? Cbb   { get; set; }
    [JsonPropertyName("cap")]   public long[]? Cap   { get; set; }
}
