using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace VmctlAgent;

[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(AgentMsg))]
[JsonSerializable(typeof(WinInfo[]))]
[JsonSerializable(typeof(TrayInfo[]))]
internal partial class AgentJsonContext : JsonSerializerContext;
