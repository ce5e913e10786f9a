namespace Zenrerio.Client.Application;

/// <summary>
/// 本机删除对话的结果。
/// </summary>
public sealed record LocalAgentConversationDeletionResult(
    bool Deleted,
    IReadOnlyList<LocalEngineeringCodeDraftRecord> EngineeringCodeDrafts);

/// <summary>
/// 本机清空全部对话的结果。
/// </summary>
public sealed record LocalAgentConversationPurgeResult(
    int ConversationCount,
    IReadOnlyList<LocalEngineeringCodeDraftRecord> EngineeringCodeDrafts);
