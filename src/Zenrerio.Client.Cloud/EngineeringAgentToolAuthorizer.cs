using System.Text.Json;

namespace Zenrerio.Client.Cloud;

/// <summary>
/// Allows only the tools a model request advertised, so a model cannot call a tool the Client
/// never offered in that turn. Names come from the request's "tools" and "available_tools" arrays
/// (tool objects with a "name", or plain names) and compare ordinally.
/// </summary>
public sealed class EngineeringAgentToolAuthorizer
{
    private readonly HashSet<string> _tools;

    private EngineeringAgentToolAuthorizer(HashSet<string> tools) => _tools = tools;

    public static EngineeringAgentToolAuthorizer FromModelRequest(JsonElement modelRequest)
    {
        var tools = new HashSet<string>(StringComparer.Ordinal);
        if (modelRequest.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in new[] { "tools", "available_tools" })
            {
                if (!modelRequest.TryGetProperty(property, out var list) || list.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }
                foreach (var item in list.EnumerateArray())
                {
                    var name = item.ValueKind == JsonValueKind.String
                        ? item.GetString()
                        : item.ValueKind == JsonValueKind.Object && item.TryGetProperty("name", out var nameNode) && nameNode.ValueKind == JsonValueKind.String
                            ? nameNode.GetString()
                            : null;
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        tools.Add(name);
                    }
                }
            }
        }
        return new EngineeringAgentToolAuthorizer(tools);
    }

    public bool CanUse(string tool) => _tools.Contains(tool);
}
