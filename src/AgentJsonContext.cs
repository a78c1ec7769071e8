using System.Text.Json.Serialization;

namespace VmctlAgent;

[JsonSerializable(typeof(AgentMsg))]
[JsonSerializable(typeof(WinInfo[]))]
[JsonSerializable(typeof(TrayInfo[]))]
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal partial class AgentJsonContext : JsonSerializerContext { }
