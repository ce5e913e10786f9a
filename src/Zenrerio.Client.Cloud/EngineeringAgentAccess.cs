/*
 * Defines the budget limits for an engineering agent's tool access, the record kept for each tool
 * call, and the state of one package run. The run state holds its policy version, its explicit
 * file paths and their content hashes, and its list of per-call records. It also holds a
 * budget-lock flag and a count of unmetered calls. The limits record stands apart and checks
 * itself only when Validate is called.
 */
using Zenrerio.Client.Application;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Cloud;

/// <summary>
/// Immutable limits for engineering-agent tool access.
/// </summary>
public sealed record EngineeringAgentAccessLimits(
    int MaxDistinctFiles = 12,
    int MaxReturnedCharacters = 262144,
    int MaxInventoryPages = 5,
    int MaxSearchPages = 4,
    int MaxSearchResults = 100,
    int MaxTiaReadCalls = 12)
{
    /// <summary>
    /// Checks the limits in declaration order and throws for the first one out of range. The
    /// default values all pass.
    /// </summary>
    public void Validate()
    {
        if (MaxDistinctFiles is < 1 or > 64)
            throw new ArgumentOutOfRangeException(nameof(MaxDistinctFiles));
        // For example, 512 or 4_194_304 throws here, while the default 262144 passes.
        if (MaxReturnedCharacters is < 1024 or > 2_097_152)
            throw new ArgumentOutOfRangeException(nameof(MaxReturnedCharacters));
        if (MaxInventoryPages is < 1 or > 64)
            throw new ArgumentOutOfRangeException(nameof(MaxInventoryPages));
        if (MaxSearchPages is < 1 or > 64)
            throw new ArgumentOutOfRangeException(nameof(MaxSearchPages));
        if (MaxSearchResults is < 1 or > 1000)
            throw new ArgumentOutOfRangeException(nameof(MaxSearchResults));
        if (MaxTiaReadCalls is < 1 or > 128)
            throw new ArgumentOutOfRangeException(nameof(MaxTiaReadCalls));
    }
}

/// <summary>
/// The outcome and charges recorded for one tool call.
/// </summary>
public sealed record EngineeringAgentAccessCallState(
    string ToolCallId,
    string Tool,
    string ArgumentsHash,
    string FilePath,
    bool InventoryPage,
    bool SearchPage,
    bool TiaRead,
    EngineeringAgentToolResult? CompletedResult = null,
    int ReturnedCharacters = 0,
    int SearchResults = 0,
    IReadOnlyList<string>? ExposedFilePaths = null);

/// <summary>
/// The coordinator state of one engineering package run: its call history
/// and budget.
/// </summary>
public sealed record EngineeringAgentAccessState
{
    public const string CurrentPolicyVersion = "zenrerio.engineering-agent-access/v2";
    public const string LegacyPolicyVersion = "zenrerio.engineering-agent-access/v1";

    /// <summary>
    /// New states start on the current policy version, with empty, non-null collections.
    /// </summary>
    public EngineeringAgentAccessState()
    {
        PolicyVersion = CurrentPolicyVersion;
        ExplicitFilePaths = [];
        // Keys match without regard to case, so "A.cs" and "a.cs" share one entry. An init setter
        // can still replace this with a dictionary that compares differently.
        ExplicitFileContentHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Calls = [];
    }

    public string PolicyVersion { get; init; }

    public string? FileInventoryHash { get; init; }

    public IReadOnlyList<string> ExplicitFilePaths { get; init; }

    public IReadOnlyDictionary<string, string> ExplicitFileContentHashes { get; init; }

    public IReadOnlyList<EngineeringAgentAccessCallState> Calls { get; init; }

    public bool BudgetLocked { get; init; }

    public int UnmeteredToolCalls { get; init; }
}
