using System.Text.Json.Serialization;

namespace VmctlAgent;

// Source-generated JsonSerializerContext for the message shapes the agent
// serializes/deserializes at runtime.
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(AgentMsg))]
[JsonSerializable(typeof(WinInfo[]))]
[JsonSerializable(typeof(TrayInfo[]))]
internal partial class AgentJsonContext : JsonSerializerContext { }
