using System.Text.Json;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.App;

/// <summary>
/// 客户端设置，由启动程序从工作区的 settings.json（snake_case）读取。
/// </summary>
public sealed record ClientSettings
{
    public required string TenantId { get; init; }
    public required string UserId { get; init; }
    public required string ProjectId { get; init; }
    public required string SessionId { get; init; }
    public required string DeviceId { get; init; }
    public string WorkerPipeName { get; init; } = "zenrerio-tia";
    public string? ProjectPath { get; init; }
    public string? EngineeringFilesPath { get; init; }

    /// <summary>Null or blank falls back to ZenrerioCloudEndpoint's environment variable and default.</summary>
    public string? CloudEndpoint { get; init; }

    public int AgentConversationRetentionDays { get; init; } = 30;

    public ZenrerioRequestIdentity CreateIdentity(string taskId) =>
        new(TenantId, UserId, ProjectId, SessionId, taskId, DeviceId);

    public static ClientSettings Load(string path) =>
        JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(path), ZenrerioJson.SerializerOptions)
        ?? throw new InvalidDataException("settings.json 为空。");
}
