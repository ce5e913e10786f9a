/*
 * Three immutable records describe a standalone agent loop: a snapshot of the loop's progress, its
 * numeric limits, and its final outcome. Each one copies by hand what a positional record would
 * generate: a constructor that stores every argument in an init-only property, and a Deconstruct
 * that returns them in the same order. A change is made with a with-expression, which produces a
 * new instance instead of mutating the old one. Only the options record checks its values, and
 * only when Validate is called.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Zenrerio.Client.Cloud;

/// <summary>Durable memory and bounded progress for one standalone Engineering Agent loop.</summary>
public sealed record LegacyEngineeringAgentSessionState
{
    /// <summary>
    /// Copies every argument exactly as given, with no null or range checks. The last three
    /// parameters default to no terminal response, zero executed calls and the limit not exceeded,
    /// so a caller building a fresh state can leave them out.
    /// </summary>
    public LegacyEngineeringAgentSessionState(
        int NextRound,
        string CurrentRequest,
        IReadOnlyList<EngineeringAgentConversationTurn> Conversation,
        bool CurrentUserAddedToConversation,
        bool LegacyContractUsed,
        string? PendingAssistantMessage,
        IReadOnlyList<EngineeringAgentToolCall> PendingToolCalls,
        IReadOnlyList<EngineeringAgentToolResult> CompletedToolResults,
        IReadOnlyList<EngineeringAgentToolTrace> ToolTraces,
        LegacyEngineeringAgentTerminalResponse? TerminalResponse = null,
        int ExecutedToolCalls = 0,
        bool ToolLimitExceeded = false)
    {
        this.NextRound = NextRound;
        this.CurrentRequest = CurrentRequest;
        this.Conversation = Conversation;
        this.CurrentUserAddedToConversation = CurrentUserAddedToConversation;
        this.LegacyContractUsed = LegacyContractUsed;
        this.PendingAssistantMessage = PendingAssistantMessage;
        this.PendingToolCalls = PendingToolCalls;
        this.CompletedToolResults = CompletedToolResults;
        this.ToolTraces = ToolTraces;
        this.TerminalResponse = TerminalResponse;
        this.ExecutedToolCalls = ExecutedToolCalls;
        this.ToolLimitExceeded = ToolLimitExceeded;
    }

    public int NextRound { get; init; }

    public string CurrentRequest { get; init; }

    /// <summary>
    /// Record equality compares these list properties by reference. Two states whose lists hold the
    /// same items in different list instances are therefore not equal.
    /// </summary>
    public IReadOnlyList<EngineeringAgentConversationTurn> Conversation { get; init; }

    public bool CurrentUserAddedToConversation { get; init; }

    public bool LegacyContractUsed { get; init; }

    public string? PendingAssistantMessage { get; init; }

    public IReadOnlyList<EngineeringAgentToolCall> PendingToolCalls { get; init; }

    public IReadOnlyList<EngineeringAgentToolResult> CompletedToolResults { get; init; }

    public IReadOnlyList<EngineeringAgentToolTrace> ToolTraces { get; init; }

    public LegacyEngineeringAgentTerminalResponse? TerminalResponse { get; init; }

    public int ExecutedToolCalls { get; init; }

    public bool ToolLimitExceeded { get; init; }

    /// <summary>
    /// The outputs follow constructor order, and tuple deconstruction and positional patterns
    /// depend on it. A new property has to be added at the same position in both the constructor
    /// and this method.
    /// </summary>
    public void Deconstruct(
        out int NextRound,
        out string CurrentRequest,
        out IReadOnlyList<EngineeringAgentConversationTurn> Conversation,
        out bool CurrentUserAddedToConversation,
        out bool LegacyContractUsed,
        out string? PendingAssistantMessage,
        out IReadOnlyList<EngineeringAgentToolCall> PendingToolCalls,
        out IReadOnlyList<EngineeringAgentToolResult> CompletedToolResults,
        out IReadOnlyList<EngineeringAgentToolTrace> ToolTraces,
        out LegacyEngineeringAgentTerminalResponse? TerminalResponse,
        out int ExecutedToolCalls,
        out bool ToolLimitExceeded)
    {
        NextRound = this.NextRound;
        CurrentRequest = this.CurrentRequest;
        Conversation = this.Conversation;
        CurrentUserAddedToConversation = this.CurrentUserAddedToConversation;
        LegacyContractUsed = this.LegacyContractUsed;
        PendingAssistantMessage = this.PendingAssistantMessage;
        PendingToolCalls = this.PendingToolCalls;
        CompletedToolResults = this.CompletedToolResults;
        ToolTraces = this.ToolTraces;
        TerminalResponse = this.TerminalResponse;
        ExecutedToolCalls = this.ExecutedToolCalls;
        ToolLimitExceeded = this.ToolLimitExceeded;
    }
}

/// <summary>Validated guardrails for one standalone Engineering Agent loop.</summary>
public sealed record LegacyEngineeringAgentSessionOptions
{
    /// <summary>
    /// With the defaults, 8 rounds of up to 4 calls give 8 × 4 = 32, which equals the default
    /// MaxToolCalls.
    /// </summary>
    public LegacyEngineeringAgentSessionOptions(int MaxToolRounds = 8, int MaxCallsPerRound = 4, int MaxToolCalls = 32)
    {
        this.MaxToolRounds = MaxToolRounds;
        this.MaxCallsPerRound = MaxCallsPerRound;
        this.MaxToolCalls = MaxToolCalls;
    }

    public int MaxToolRounds { get; init; }

    public int MaxCallsPerRound { get; init; }

    public int MaxToolCalls { get; init; }

    /// <summary>
    /// Neither the constructor nor a with-expression runs these checks, so callers must call
    /// Validate themselves before trusting the limits. The bounds are inclusive: for the first two
    /// limits, 1 and 128 pass while 0 or 129 throw, and the exception names the property that
    /// failed.
    /// </summary>
    public void Validate()
    {
        if (MaxToolRounds is < 1 or > 128)
            throw new ArgumentOutOfRangeException(nameof(MaxToolRounds));
        if (MaxCallsPerRound is < 1 or > 128)
            throw new ArgumentOutOfRangeException(nameof(MaxCallsPerRound));
        // The total cap has the wider bound of 1024 and is never compared with MaxToolRounds ×
        // MaxCallsPerRound. For example, 2 rounds of 4 calls with a total of 32 still passes, even
        // though only 8 calls fit in those rounds.
        if (MaxToolCalls is < 1 or > 1024)
            throw new ArgumentOutOfRangeException(nameof(MaxToolCalls));
    }

    public void Deconstruct(out int MaxToolRounds, out int MaxCallsPerRound, out int MaxToolCalls)
    {
        MaxToolRounds = this.MaxToolRounds;
        MaxCallsPerRound = this.MaxCallsPerRound;
        MaxToolCalls = this.MaxToolCalls;
    }
}

/// <summary>Final result from the standalone stateful Engineering Agent loop.</summary>
public sealed record LegacyEngineeringAgentSessionResult
{
    /// <summary>
    /// Stores each argument unchecked, in the same order that Deconstruct returns them.
    /// </summary>
    public LegacyEngineeringAgentSessionResult(
        string Message,
        string ResponseId,
        long EventSequence,
        JsonElement Summary,
        IReadOnlyList<EngineeringAgentToolTrace> ToolTraces,
        bool LegacyContractUsed,
        bool ToolLimitReached,
        DateTimeOffset CompletedAt)
    {
        this.Message = Message;
        this.ResponseId = ResponseId;
        this.EventSequence = EventSequence;
        this.Summary = Summary;
        this.ToolTraces = ToolTraces;
        this.LegacyContractUsed = LegacyContractUsed;
        this.ToolLimitReached = ToolLimitReached;
        this.CompletedAt = CompletedAt;
    }

    public string Message { get; init; }

    public string ResponseId { get; init; }

    public long EventSequence { get; init; }

    /// <summary>
    /// A JsonElement read from a JsonDocument stops being usable once that document is disposed,
    /// unless it was cloned. Anything that keeps this summary past the document's lifetime
    /// therefore needs a cloned element.
    /// </summary>
    public JsonElement Summary { get; init; }

    public IReadOnlyList<EngineeringAgentToolTrace> ToolTraces { get; init; }

    public bool LegacyContractUsed { get; init; }

    public bool ToolLimitReached { get; init; }

    public DateTimeOffset CompletedAt { get; init; }

    /// <summary>
    /// Uses the constructor's parameter order, so positional deconstruction of a result follows the
    /// same sequence.
    /// </summary>
    public void Deconstruct(
        out string Message,
        out string ResponseId,
        out long EventSequence,
        out JsonElement Summary,
        out IReadOnlyList<EngineeringAgentToolTrace> ToolTraces,
        out bool LegacyContractUsed,
        out bool ToolLimitReached,
        out DateTimeOffset CompletedAt)
    {
        Message = this.Message;
        ResponseId = this.ResponseId;
        EventSequence = this.EventSequence;
        Summary = this.Summary;
        ToolTraces = this.ToolTraces;
        LegacyContractUsed = this.LegacyContractUsed;
        ToolLimitReached = this.ToolLimitReached;
        CompletedAt = this.CompletedAt;
    }
}
