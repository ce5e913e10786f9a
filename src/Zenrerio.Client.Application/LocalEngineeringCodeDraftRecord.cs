namespace Zenrerio.Client.Application;

/// <summary>
/// 本机工程代码草稿持久化记录。
/// </summary>
public sealed record LocalEngineeringCodeDraftRecord(
    string DraftId,
    string ProjectId,
    string ConversationId,
    string MessageId,
    string DirectoryPath,
    string ManifestJson,
    string ManifestHash,
    string ValidationStatus,
    int FindingCount,
    DateTimeOffset CreatedAt,
    string? IntegrityError = null);
