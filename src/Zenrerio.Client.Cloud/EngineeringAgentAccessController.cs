/*
 * Meters and scopes an agent's tool calls for one turn, keeping a ledger of reservations keyed by
 * ToolCallId. Each new call is checked against scope and budget limits, recorded and checkpointed
 * before the supplied executor runs. Its result is then checked against content hashes, charged
 * against the limits and stored, so a replay with the same ID and arguments gets the stored result
 * back. The state is an immutable record that is replaced whole under one semaphore. ValidateState
 * re-checks the entire ledger after every change, and on construction checks it against the
 * inventory hash, explicit paths and content hashes given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Cloud;

/// <summary>
/// Client-enforced engineering read ledger. It is the authority gate before any local
/// project/TIA executor runs.
/// </summary>
public sealed class EngineeringAgentAccessController
{
    public const string ReadBudgetExceededErrorCode = "TOOL_READ_BUDGET_EXCEEDED";
    public const string ScopeDeniedErrorCode = "TOOL_SCOPE_DENIED";
    /// <summary>
    /// The explicit scope list is cut to this many paths after it is deduplicated and sorted. A
    /// stored list longer than this fails the canonical-form check in ValidateState.
    /// </summary>
    public const int MaxExplicitFilePaths = 12;
    /// <summary>
    /// Ledger capacity for a turn. TryCreateReservation refuses a new call once this many entries
    /// exist, and ValidateState rejects a checkpoint holding more.
    /// </summary>
    private const int MaxTrackedCalls = 64;

    /// <summary>
    /// Held only around ledger bookkeeping and released while the executor runs, so other calls can
    /// reserve or complete in the meantime.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly EngineeringAgentAccessLimits _limits;
    /// <summary>
    /// Never mutated in place: every change builds a new record with `with`, validates it and then
    /// assigns it.
    /// </summary>
    private EngineeringAgentAccessState _state;

    public EngineeringAgentAccessController(
        string? fileInventoryHash,
        IReadOnlyList<string>? explicitFilePaths = null,
        EngineeringAgentAccessState? initialState = null,
        int unmeteredToolCalls = 0,
        EngineeringAgentAccessLimits? limits = null,
        IReadOnlyDictionary<string, string>? explicitFileContentHashes = null)
    {
        // Same range that ValidateState enforces on restored checkpoints, so a constructed state
        // and a restored one obey one rule.
        if (unmeteredToolCalls is < 0 or > 1024)
            throw new ArgumentOutOfRangeException(nameof(unmeteredToolCalls));
        // Limits are checked before any state is built, so bad limits fail construction rather
        // than a later call.
        _limits = limits ?? new EngineeringAgentAccessLimits(12, 262_144, 5, 4, 100, 12);
        _limits.Validate();
        // NormalizeExplicitPaths throws ArgumentException on an invalid path. The content-hash
        // normalizer throws InvalidDataException on any key that is not already in canonical form.
        var explicitPaths = NormalizeExplicitPaths(explicitFilePaths ?? Array.Empty<string>());
        var explicitContentHashes = NormalizeExplicitContentHashes(explicitFileContentHashes
            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        // A fresh state sets BudgetLocked exactly when unmetered calls exist, which is the
        // equality ValidateState requires. A restored state passes through UpgradeInitialState
        // instead.
        _state = initialState is null
            ? new EngineeringAgentAccessState
            {
                FileInventoryHash = NormalizeInventoryHash(fileInventoryHash),
                ExplicitFilePaths = explicitPaths,
                ExplicitFileContentHashes = explicitContentHashes,
                BudgetLocked = unmeteredToolCalls > 0,
                UnmeteredToolCalls = unmeteredToolCalls
            }
            : UpgradeInitialState(initialState);
        // Validating against the constructor's own arguments means a checkpoint taken for another
        // inventory, file scope or content-hash set is rejected here. A blank inventory hash
        // becomes null on both sides.
        ValidateState(_state, NormalizeInventoryHash(fileInventoryHash), explicitPaths, explicitContentHashes);
    }

    /// <summary>
    /// Only a state at the legacy policy version is rewritten; any other version is returned
    /// unchanged and left to ValidateState. The upgrade clears content hashes. If the old state had
    /// explicit paths, it also locks the budget with at least one unmetered call. Example: 3
    /// explicit paths with UnmeteredToolCalls 0 becomes BudgetLocked true and UnmeteredToolCalls 1.
    /// That matches the exemption ValidateState grants to explicit paths with no content hashes.
    /// New calls are then refused, while replays of recorded IDs still work.
    /// </summary>
    private static EngineeringAgentAccessState UpgradeInitialState(EngineeringAgentAccessState state)
    {
        if (!string.Equals(state.PolicyVersion, EngineeringAgentAccessState.LegacyPolicyVersion, StringComparison.Ordinal))
            return state;
        var hadExplicitScope = (state.ExplicitFilePaths ?? Array.Empty<string>()).Count > 0;
        return state with
        {
            PolicyVersion = EngineeringAgentAccessState.CurrentPolicyVersion,
            ExplicitFileContentHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            BudgetLocked = state.BudgetLocked || hadExplicitScope,
            UnmeteredToolCalls = hadExplicitScope
                ? Math.Max(1, state.UnmeteredToolCalls)
                : state.UnmeteredToolCalls
        };
    }

    public EngineeringAgentAccessLimits Limits => _limits;

    /// <summary>
    /// Returns copies of the arrays, the dictionary and each JsonElement, so a checkpoint consumer
    /// holding the snapshot cannot alter the live ledger.
    /// </summary>
    public EngineeringAgentAccessState Snapshot() => CloneState(_state);

    /// <summary>
    /// Reserves (or replays) a Tool Call before execution. A changed replay never reaches the executor
    /// and cannot spend a second read. A checkpoint is written before a new reservation reaches the executor.
    /// </summary>
    public async Task<EngineeringAgentToolResult> ExecuteAsync(
        EngineeringAgentToolCall call,
        Func<EngineeringAgentToolCall, CancellationToken, Task<EngineeringAgentToolResult>> executeAsync,
        Action<EngineeringAgentAccessState> checkpoint,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(call);
        ArgumentNullException.ThrowIfNull(executeAsync);
        ArgumentNullException.ThrowIfNull(checkpoint);
        cancellationToken.ThrowIfCancellationRequested();

        // Cancellation is honoured while waiting for the gate; nothing has been recorded at that
        // point.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Compared with a stored hash to tell a true replay from a reused ID carrying
            // different arguments.
            var argumentsHash = HashArguments(call.Arguments);
            // SingleOrDefault relies on ValidateState's unique-ID rule; the ledger never holds two
            // entries with one ID.
            var existing = _state.Calls.SingleOrDefault(item =>
                string.Equals(item.ToolCallId, call.ToolCallId, StringComparison.Ordinal));
            EngineeringAgentAccessCallState reservation;
            if (existing is not null)
            {
                if (!string.Equals(existing.Tool, call.Tool, StringComparison.Ordinal)
                    || !string.Equals(existing.ArgumentsHash, argumentsHash, StringComparison.Ordinal))
                {
                    return ScopeFailure(call, "Client refused a replayed Tool Call whose tool or arguments changed.");
                }

                // A completed replay returns the stored result without running the executor and
                // without charging anything again.
                if (existing.CompletedResult is not null)
                    return CloneResult(existing.CompletedResult);
                // A pending entry, such as one restored from a checkpoint written before
                // completion, runs the executor again under the reservation it already has, with
                // no new charge.
                reservation = existing;
            }
            else
            {
                (reservation, var denied) = TryCreateReservation(call, argumentsHash);
                if (denied is not null)
                    return denied;
                // The reservation is validated, added and checkpointed while the gate is still held
                // and before the executor runs. After a restart the read is already counted, so it
                // cannot run unmetered; a reservation that fails validation is never kept.
                var reserved = _state with { Calls = _state.Calls.Append(reservation).ToArray() };
                ValidateState(reserved, reserved.FileInventoryHash, reserved.ExplicitFilePaths, reserved.ExplicitFileContentHashes);
                _state = reserved;
                // The checkpoint callback runs while the gate is held. If it throws, the
                // reservation stays in memory and the executor is not reached on this attempt.
                checkpoint(Snapshot());
            }
        }
        finally
        {
            _gate.Release();
        }

        // The executor runs outside the gate. If it throws or is cancelled, the reservation stays
        // pending and a later call with the same ID and arguments reuses it.
        var result = await executeAsync(call, cancellationToken);
        // The result must echo the call's ID and tool. A mismatch throws before anything is
        // stored, leaving the reservation pending.
        if (!string.Equals(result.ToolCallId, call.ToolCallId, StringComparison.Ordinal)
            || !string.Equals(result.Tool, call.Tool, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Agent Tool Result is not bound to its access reservation.");
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The index is looked up again because other calls may have replaced the state while
            // the executor ran.
            var index = FindCallIndex(call.ToolCallId);
            var reservation = _state.Calls[index];
            // If a concurrent replay of the same ID finished first, its stored result is returned
            // and this executor result is discarded.
            if (reservation.CompletedResult is not null)
                return CloneResult(reservation.CompletedResult);

            // Completion may turn a successful executor result into a stored failure. Whatever is
            // stored is what every later replay of this ID receives.
            var completed = CompleteReservation(call, reservation, result);
            var updated = _state.Calls.ToArray();
            updated[index] = completed;
            _state = _state with { Calls = updated };
            // The whole ledger is re-validated before checkpointing; a violation throws and is
            // never written out.
            ValidateState(_state, _state.FileInventoryHash, _state.ExplicitFilePaths, _state.ExplicitFileContentHashes);
            checkpoint(Snapshot());
            return CloneResult(completed.CompletedResult!);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns either a pending reservation or a failure result, never both; on failure the
    /// reservation slot is null and callers test the failure first.
    /// </summary>
    private (EngineeringAgentAccessCallState Reservation, EngineeringAgentToolResult? Failure) TryCreateReservation(
        EngineeringAgentToolCall call,
        string argumentsHash)
    {
        // Capacity and the legacy lock are checked before anything else, so they block every tool,
        // including unmetered ones.
        if (_state.Calls.Count >= MaxTrackedCalls)
            return (null!, BudgetFailure(call, "The per-turn Agent access ledger is full."));
        if (_state.BudgetLocked)
            return (null!, BudgetFailure(call, "This recovered turn contains unmetered historical reads; further tools are blocked."));

        // Tools are classified by exact name, or by the "tia." prefix for TIA reads. Any other
        // tool is still recorded but counts toward no page or read budget.
        var isInventory = string.Equals(call.Tool, "local.project.list_files", StringComparison.Ordinal);
        var isSearch = string.Equals(call.Tool, "local.project.search_text", StringComparison.Ordinal);
        var isFileRead = call.Tool is "local.project.read_file" or "local.project.read_file_chunk";
        var isTiaRead = call.Tool.StartsWith("tia.", StringComparison.Ordinal);
        var meteredFilesystemTool = isInventory || isSearch || isFileRead;
        // Only the filesystem tools are tied to the inventory hash; TIA reads skip this check.
        if (meteredFilesystemTool && !InventoryArgumentMatches(call.Arguments))
            return (null!, ScopeFailure(call, "The Tool Call inventory hash does not match the Client-bound engineering file inventory."));

        string? filePath = null;
        if (isFileRead)
        {
            if (!call.Arguments.TryGetValue("path", out var pathElement) || pathElement.ValueKind != JsonValueKind.String)
                return (null!, ScopeFailure(call, "The file Tool Call has no valid project-relative path."));
            try
            {
                // NormalizeRelativePath throws ArgumentException for rooted, empty, over-long,
                // control-character or dot-segment paths, and each of those becomes a scope
                // denial.
                filePath = NormalizeRelativePath(pathElement.GetString() ?? string.Empty);
            }
            catch (ArgumentException)
            {
                return (null!, ScopeFailure(call, "The file Tool Call path is outside the bound project scope."));
            }

            if (_state.ExplicitFilePaths.Count > 0
                && !_state.ExplicitFilePaths.Contains(filePath, StringComparer.OrdinalIgnoreCase))
            {
                return (null!, ScopeFailure(call, "The requested file was not in the explicit file scope named by the user."));
            }

            // The count includes the requested path and every path already read or exposed.
            // Example with a limit of 12 and 12 files recorded: re-reading one of them stays at 12
            // and passes, while a new file makes 13 and is refused.
            var distinct = DistinctFiles(_state).ToHashSet(StringComparer.OrdinalIgnoreCase);
            distinct.Add(filePath);
            if (distinct.Count > _limits.MaxDistinctFiles)
            {
                return (null!, ScopeFailure(call, $"The per-turn file scope is limited to {_limits.MaxDistinctFiles} distinct files."));
            }
        }

        // Page budgets count earlier flagged reservations whether pending, successful or failed,
        // because completion keeps the flags.
        if (isInventory && _state.Calls.Count(item => item.InventoryPage) >= _limits.MaxInventoryPages)
            return (null!, BudgetFailure(call, "The per-turn file inventory page budget was reached."));
        if (isSearch && _state.Calls.Count(item => item.SearchPage) >= _limits.MaxSearchPages)
            return (null!, BudgetFailure(call, "The per-turn engineering search page budget was reached."));
        if (isTiaRead && _state.Calls.Count(item => item.TiaRead) >= _limits.MaxTiaReadCalls)
            return (null!, BudgetFailure(call, "The per-turn TIA read budget was reached."));

        // A new reservation has no result and zero consumption, which is the only shape
        // ValidateState accepts for a pending entry.
        return (
            new EngineeringAgentAccessCallState(call.ToolCallId, call.Tool, argumentsHash, filePath,
                isInventory, isSearch, isTiaRead, null, 0, 0, null),
            null);
    }

    /// <summary>
    /// Builds the completed ledger entry. Consumption is charged only when the executor reported
    /// success and every binding, budget and scope check passes; otherwise the stored result is a
    /// failure and all counters stay zero.
    /// </summary>
    private EngineeringAgentAccessCallState CompleteReservation(
        EngineeringAgentToolCall call,
        EngineeringAgentAccessCallState reservation,
        EngineeringAgentToolResult result)
    {
        var cloned = CloneResult(result);
        var returned = 0;
        var searchResults = 0;
        IReadOnlyList<string> exposed = Array.Empty<string>();
        if (result.Success)
        {
            // Content binding is checked first, so a result naming the wrong file or hash is
            // refused before any characters are charged.
            var contentBindingError = ValidateToolResultContentBinding(reservation, result.Result);
            if (contentBindingError is not null)
            {
                cloned = ScopeFailure(call, contentBindingError);
            }
            else
            {
                // The charge is the length of the result's raw JSON text, the same measure
                // ValidateState recomputes from the stored result.
                returned = result.Result.GetRawText().Length;
                var totalReturned = _state.Calls.Sum(item => item.ReturnedCharacters);
                // Written as a subtraction against the remaining budget. Example: limit 1000, 900
                // already used, a 150-character result: 150 > 100, so it is refused and charged 0.
                if (returned > _limits.MaxReturnedCharacters - totalReturned)
                {
                    cloned = BudgetFailure(call, "The cumulative per-turn Tool Result character budget was reached.");
                    returned = 0;
                }
                else if (reservation.SearchPage)
                {
                    (searchResults, exposed) = ReadSearchExposure(result.Result);
                    var totalResults = _state.Calls.Sum(item => item.SearchResults);
                    if (searchResults > _limits.MaxSearchResults - totalResults)
                    {
                        cloned = BudgetFailure(call, "The cumulative per-turn engineering search result budget was reached.");
                        returned = 0;
                        searchResults = 0;
                        exposed = Array.Empty<string>();
                    }
                    else
                    {
                        // Exposed search paths join the distinct-file set, so a search can use up
                        // the same file budget that direct reads do.
                        var distinct = DistinctFiles(_state).ToHashSet(StringComparer.OrdinalIgnoreCase);
                        foreach (var path in exposed) distinct.Add(path);
                        var escapesExplicitScope = _state.ExplicitFilePaths.Count > 0
                            && exposed.Any(path => !_state.ExplicitFilePaths.Contains(path, StringComparer.OrdinalIgnoreCase));
                        if (escapesExplicitScope || distinct.Count > _limits.MaxDistinctFiles)
                        {
                            cloned = ScopeFailure(call, escapesExplicitScope
                                ? "Search results expanded beyond the explicit file scope named by the user."
                                : $"Search results expanded beyond the {_limits.MaxDistinctFiles}-file per-turn scope.");
                            returned = 0;
                            searchResults = 0;
                            exposed = Array.Empty<string>();
                        }
                    }
                }
                else if (reservation.InventoryPage && _state.ExplicitFilePaths.Count > 0)
                {
                    exposed = ReadInventoryExposure(result.Result);
                    if (exposed.Any(path => !_state.ExplicitFilePaths.Contains(path, StringComparer.OrdinalIgnoreCase)))
                    {
                        cloned = ScopeFailure(call, "File inventory results expanded beyond the explicit file scope named by the user.");
                        returned = 0;
                        exposed = Array.Empty<string>();
                    }
                }
            }
        }

        // The stored result is a clone, so the caller's JsonElement and the ledger share nothing.
        return reservation with
        {
            CompletedResult = CloneResult(cloned),
            ReturnedCharacters = returned,
            SearchResults = searchResults,
            ExposedFilePaths = exposed.ToArray()
        };
    }

    /// <summary>
    /// A call without an inventory_hash argument passes. A call that has one must carry a string
    /// equal to the bound hash, and when no hash is bound any supplied value fails.
    /// </summary>
    private bool InventoryArgumentMatches(IReadOnlyDictionary<string, JsonElement> arguments)
    {
        if (!arguments.TryGetValue("inventory_hash", out var value))
            return true;
        return value.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(_state.FileInventoryHash)
            && string.Equals(value.GetString(), _state.FileInventoryHash, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns an error message, or null when the result is acceptable. The optional hash map lets
    /// ValidateState check a checkpoint against its own stored hashes. With no content hashes
    /// bound, nothing is checked.
    /// </summary>
    private string? ValidateToolResultContentBinding(
        EngineeringAgentAccessCallState reservation,
        JsonElement result,
        IReadOnlyDictionary<string, string>? contentHashes = null)
    {
        contentHashes ??= _state.ExplicitFileContentHashes;
        if (contentHashes.Count == 0)
            return null;
        if (reservation.FilePath is not null)
        {
            // For file reads the result object itself must carry the matching path and
            // content_hash.
            return ValidateBoundResultObject(result, reservation.FilePath, contentHashes)
                ? null
                : "File Tool Result path or content_hash does not match the user-selected file content.";
        }

        // Search and inventory results are bound item by item through their arrays; TIA and other
        // tools are not checked.
        var arrayName = reservation.SearchPage ? "matches" : reservation.InventoryPage ? "files" : null;
        if (arrayName is null)
            return null;
        if (result.ValueKind != JsonValueKind.Object
            || !result.TryGetProperty(arrayName, out var array)
            || array.ValueKind != JsonValueKind.Array)
        {
            return $"{arrayName} Tool Result is missing its content-bound item list.";
        }

        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty("path", out var path)
                || path.ValueKind != JsonValueKind.String)
            {
                return $"{arrayName} Tool Result contains an invalid file path.";
            }
            string normalized;
            try { normalized = NormalizeRelativePath(path.GetString() ?? string.Empty); }
            catch (ArgumentException) { return $"{arrayName} Tool Result contains a path outside the selected scope."; }
            if (!ValidateBoundResultObject(item, normalized, contentHashes))
                return $"{arrayName} Tool Result path or content_hash does not match the user-selected file content.";
        }
        return null;
    }

    /// <summary>
    /// The path comparison ignores case but the hash comparison is ordinal, and the hash must be
    /// well-formed SHA-256.
    /// </summary>
    private static bool ValidateBoundResultObject(
        JsonElement item,
        string expectedPath,
        IReadOnlyDictionary<string, string> contentHashes)
    {
        if (item.ValueKind != JsonValueKind.Object
            || !item.TryGetProperty("path", out var pathElement)
            || pathElement.ValueKind != JsonValueKind.String
            || !item.TryGetProperty("content_hash", out var hashElement)
            || hashElement.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        string normalizedPath;
        try { normalizedPath = NormalizeRelativePath(pathElement.GetString() ?? string.Empty); }
        catch (ArgumentException) { return false; }

        // FirstOrDefault on a dictionary yields a pair with a null key when nothing matches, which
        // the IsNullOrEmpty check below treats as an unbound path.
        var expected = contentHashes.FirstOrDefault(entry =>
            string.Equals(entry.Key, expectedPath, StringComparison.OrdinalIgnoreCase));
        if (!string.Equals(normalizedPath, expectedPath, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(expected.Key))
        {
            return false;
        }

        var contentHash = hashElement.GetString() ?? string.Empty;
        return IsSha256(contentHash) && string.Equals(contentHash, expected.Value, StringComparison.Ordinal);
    }

    /// <summary>
    /// Every array element counts as a result, even one without a usable path. Paths are
    /// deduplicated ignoring case, invalid ones are skipped and the rest are sorted. Example:
    /// matches "a.txt", "A.TXT" and "../x" give a count of 3 and the paths ["a.txt"].
    /// </summary>
    private static (int Count, IReadOnlyList<string> Paths) ReadSearchExposure(JsonElement result)
    {
        if (result.ValueKind != JsonValueKind.Object
            || !result.TryGetProperty("matches", out var matches)
            || matches.ValueKind != JsonValueKind.Array)
        {
            return (0, Array.Empty<string>());
        }
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var count = 0;
        foreach (var match in matches.EnumerateArray())
        {
            count++;
            if (match.ValueKind == JsonValueKind.Object
                && match.TryGetProperty("path", out var path)
                && path.ValueKind == JsonValueKind.String)
            {
                try { paths.Add(NormalizeRelativePath(path.GetString() ?? string.Empty)); }
                catch (ArgumentException) { }
            }
        }
        return (count, paths.OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToArray());
    }

    /// <summary>
    /// Elements without a string path are skipped. A path that fails normalization replaces the
    /// whole list with a single sentinel entry, which the caller's explicit-scope check then
    /// compares like any other path.
    /// </summary>
    private static IReadOnlyList<string> ReadInventoryExposure(JsonElement result)
    {
        if (result.ValueKind != JsonValueKind.Object
            || !result.TryGetProperty("files", out var files)
            || files.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files.EnumerateArray())
        {
            if (file.ValueKind == JsonValueKind.Object
                && file.TryGetProperty("path", out var path)
                && path.ValueKind == JsonValueKind.String)
            {
                try { paths.Add(NormalizeRelativePath(path.GetString() ?? string.Empty)); }
                catch (ArgumentException) { return new[] { "__invalid_inventory_path__" }; }
            }
        }
        return paths.OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Throws InvalidDataException at the first broken rule. Stored collections must already be
    /// canonical, meaning equal to their re-normalized form, and must also equal the values the
    /// controller was constructed with.
    /// </summary>
    private void ValidateState(
        EngineeringAgentAccessState state,
        string expectedInventoryHash,
        IReadOnlyList<string> expectedExplicitPaths,
        IReadOnlyDictionary<string, string> expectedExplicitContentHashes)
    {
        if (!string.Equals(state.PolicyVersion, EngineeringAgentAccessState.CurrentPolicyVersion, StringComparison.Ordinal))
            throw new InvalidDataException("Agent access checkpoint uses an unsupported policy version.");
        if (!string.Equals(NormalizeInventoryHash(state.FileInventoryHash), expectedInventoryHash, StringComparison.Ordinal))
            throw new InvalidDataException("Agent access checkpoint is bound to another file inventory.");
        if (state.ExplicitFilePaths is null || state.ExplicitFileContentHashes is null || state.Calls is null || state.Calls.Any(item => item is null))
            throw new InvalidDataException("Agent access checkpoint contains a null scope or Tool Call list.");
        var normalizedExplicit = NormalizeExplicitPaths(state.ExplicitFilePaths);
        if (!state.ExplicitFilePaths.SequenceEqual(normalizedExplicit, StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("Agent access checkpoint contains a non-canonical explicit file scope.");
        if (!normalizedExplicit.SequenceEqual(expectedExplicitPaths, StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("Agent access checkpoint is bound to another explicit file scope.");
        var normalizedContentHashes = NormalizeExplicitContentHashes(state.ExplicitFileContentHashes);
        if (!DictionaryEqual(state.ExplicitFileContentHashes, normalizedContentHashes))
            throw new InvalidDataException("Agent access checkpoint contains a non-canonical file content scope.");
        if (!DictionaryEqual(normalizedContentHashes, expectedExplicitContentHashes))
            throw new InvalidDataException("Agent access checkpoint is bound to other explicit file content.");
        // The one exemption from full content binding is an upgraded legacy state: explicit paths,
        // no hashes, and a locked budget with unmetered calls.
        if (!(normalizedExplicit.Count > 0 && state.ExplicitFileContentHashes.Count == 0
                && state.BudgetLocked && state.UnmeteredToolCalls > 0)
            && (normalizedExplicit.Count != normalizedContentHashes.Count
                || normalizedExplicit.Any(path => !normalizedContentHashes.ContainsKey(path))))
        {
            throw new InvalidDataException("Agent access checkpoint file paths are not fully content-bound.");
        }
        if (normalizedExplicit.Count == 0 && normalizedContentHashes.Count > 0)
            throw new InvalidDataException("Agent access checkpoint contains content hashes without an explicit file scope.");
        // BudgetLocked must be true exactly when UnmeteredToolCalls is above zero, within 0 to
        // 1024.
        if (state.UnmeteredToolCalls is < 0 or > 1024 || state.BudgetLocked != state.UnmeteredToolCalls > 0)
            throw new InvalidDataException("Agent access checkpoint has an invalid legacy budget lock.");
        if (state.Calls.Count > MaxTrackedCalls
            || state.Calls.Select(item => item.ToolCallId).Distinct(StringComparer.Ordinal).Count() != state.Calls.Count)
        {
            throw new InvalidDataException("Agent access checkpoint contains invalid or duplicate Tool Call IDs.");
        }

        foreach (var item in state.Calls)
        {
            if (string.IsNullOrWhiteSpace(item.ToolCallId) || string.IsNullOrWhiteSpace(item.Tool)
                || string.IsNullOrWhiteSpace(item.ArgumentsHash) || !IsSha256(item.ArgumentsHash)
                || item.ReturnedCharacters < 0 || item.SearchResults < 0)
            {
                throw new InvalidDataException("Agent access checkpoint contains an invalid Tool Call reservation.");
            }
            if (item.FilePath is not null && !string.Equals(item.FilePath, NormalizeRelativePath(item.FilePath), StringComparison.Ordinal))
                throw new InvalidDataException("Agent access checkpoint contains a non-canonical file path.");
            if (item.CompletedResult is not null)
            {
                if (!string.Equals(item.CompletedResult.ToolCallId, item.ToolCallId, StringComparison.Ordinal)
                    || !string.Equals(item.CompletedResult.Tool, item.Tool, StringComparison.Ordinal)
                    || item.CompletedResult.Result.ValueKind == JsonValueKind.Undefined)
                {
                    throw new InvalidDataException("Agent access checkpoint contains an unbound Tool Result.");
                }
            }
            if (item.CompletedResult is not null && item.CompletedResult.Success
                && ValidateToolResultContentBinding(item, item.CompletedResult.Result, state.ExplicitFileContentHashes) is not null)
            {
                throw new InvalidDataException("Agent access checkpoint contains a Tool Result outside its content binding.");
            }
            if (item.CompletedResult is not null)
            {
                // A stored success must have been charged exactly its raw JSON length. A stored
                // failure, including a budget or scope refusal, must have been charged nothing.
                if (item.CompletedResult.Success
                    ? item.ReturnedCharacters != item.CompletedResult.Result.GetRawText().Length
                    : item.ReturnedCharacters != 0)
                    throw new InvalidDataException("Agent access checkpoint contains inconsistent result consumption.");
            }
            if (item.CompletedResult is null
                && (item.ReturnedCharacters != 0 || item.SearchResults != 0 || (item.ExposedFilePaths?.Count ?? 0) != 0))
            {
                throw new InvalidDataException("Pending Agent access reservations cannot contain result consumption.");
            }
            foreach (var exposedPath in item.ExposedFilePaths ?? Array.Empty<string>())
            {
                if (!string.Equals(exposedPath, NormalizeRelativePath(exposedPath), StringComparison.Ordinal))
                    throw new InvalidDataException("Agent access checkpoint contains a non-canonical exposed file path.");
            }
        }
        // Totals are re-summed over the whole ledger, so a hand-edited or merged checkpoint cannot
        // exceed any limit.
        if (state.Calls.Sum(item => item.ReturnedCharacters) > _limits.MaxReturnedCharacters
            || state.Calls.Sum(item => item.SearchResults) > _limits.MaxSearchResults
            || state.Calls.Count(item => item.InventoryPage) > _limits.MaxInventoryPages
            || state.Calls.Count(item => item.SearchPage) > _limits.MaxSearchPages
            || state.Calls.Count(item => item.TiaRead) > _limits.MaxTiaReadCalls
            || DistinctFiles(state).Distinct(StringComparer.OrdinalIgnoreCase).Count() > _limits.MaxDistinctFiles)
        {
            throw new InvalidDataException("Agent access checkpoint exceeds the configured read budget.");
        }
        if (normalizedExplicit.Count > 0
            && DistinctFiles(state).Any(path => !normalizedExplicit.Contains(path, StringComparer.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("Agent access checkpoint expanded outside the explicit file scope.");
        }
    }

    /// <summary>
    /// Entries are only appended or replaced at the same index, so the ID reserved before the
    /// executor ran is expected to still be present.
    /// </summary>
    private int FindCallIndex(string toolCallId)
    {
        for (var index = 0; index < _state.Calls.Count; index++)
            if (string.Equals(_state.Calls[index].ToolCallId, toolCallId, StringComparison.Ordinal))
                return index;
        throw new InvalidDataException("Agent access reservation disappeared before completion.");
    }

    /// <summary>
    /// May yield duplicates, and ignores case only through its callers, which deduplicate
    /// case-insensitively.
    /// </summary>
    private static IEnumerable<string> DistinctFiles(EngineeringAgentAccessState state)
        => state.Calls.Select(item => item.FilePath).Where(path => path is not null)!.Select(path => path!)
            .Concat(state.Calls.SelectMany(item => item.ExposedFilePaths ?? Array.Empty<string>()));

    /// <summary>
    /// The cut to MaxExplicitFilePaths happens after sorting, so the alphabetically first paths are
    /// kept.
    /// </summary>
    private static IReadOnlyList<string> NormalizeExplicitPaths(IEnumerable<string> paths)
        => paths.Select(NormalizeRelativePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
            .Take(MaxExplicitFilePaths)
            .ToArray();

    /// <summary>
    /// Keys must already be in canonical relative form and values must be lowercase SHA-256.
    /// Anything else, or two keys differing only by case, throws instead of being repaired.
    /// </summary>
    private static IReadOnlyDictionary<string, string> NormalizeExplicitContentHashes(
        IEnumerable<KeyValuePair<string, string>> hashes)
    {
        var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, hash) in hashes)
        {
            var normalizedPath = NormalizeRelativePath(path);
            if (!string.Equals(path, normalizedPath, StringComparison.Ordinal) || !IsSha256(hash))
                throw new InvalidDataException("Agent explicit file content scope is invalid.");
            if (!normalized.TryAdd(normalizedPath, hash))
                throw new InvalidDataException("Agent explicit file content scope contains duplicate paths.");
        }
        return normalized;
    }

    /// <summary>
    /// Keys match ignoring case and values ordinally, using a linear scan of the right side for
    /// each key.
    /// </summary>
    private static bool DictionaryEqual(
        IReadOnlyDictionary<string, string> left,
        IReadOnlyDictionary<string, string> right)
    {
        if (left.Count != right.Count) return false;
        foreach (var (key, value) in left)
        {
            var matched = right.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(matched.Key) || !string.Equals(value, matched.Value, StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Backslashes become slashes and empty segments are dropped, so "src\\lib//a.txt" becomes
    /// "src/lib/a.txt". "." and ".." are rejected rather than resolved. The control-character check
    /// runs before trimming, so a leading tab is refused.
    /// </summary>
    private static string NormalizeRelativePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 1024 || path.Any(char.IsControl))
            throw new ArgumentException("Engineering file path is invalid.", nameof(path));
        var normalized = path.Trim().Replace('\\', '/');
        // Rootedness is judged by Path.IsPathRooted on the running platform, plus an explicit
        // check for a leading slash.
        if (Path.IsPathRooted(normalized) || normalized.StartsWith("/", StringComparison.Ordinal))
            throw new ArgumentException("Engineering file path must be project relative.", nameof(path));
        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0 || segments.Any(segment => segment is "." or ".."))
            throw new ArgumentException("Engineering file path is outside the project scope.", nameof(path));
        return string.Join('/', segments);
    }

    /// <summary>
    /// A blank value means no inventory is bound; any other value must be a well-formed SHA-256
    /// string after trimming.
    /// </summary>
    private static string? NormalizeInventoryHash(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var normalized = value.Trim();
        if (!IsSha256(normalized))
            throw new InvalidDataException("Agent file inventory hash is invalid.");
        return normalized;
    }

    /// <summary>
    /// The result uses the "sha256:" plus lowercase hex form that IsSha256 accepts, so argument
    /// hashes pass ValidateState.
    /// </summary>
    private static string HashArguments(IReadOnlyDictionary<string, JsonElement> arguments)
    {
        var element = JsonSerializer.SerializeToElement(arguments, ZenrerioJson.SerializerOptions);
        return "sha256:" + Convert.ToHexString(SHA256.HashData(ZenrerioJson.CanonicalBytes(element))).ToLowerInvariant();
    }

    /// <summary>
    /// Seven prefix characters plus 64 lowercase hex digits make 71; uppercase hex is rejected.
    /// </summary>
    private static bool IsSha256(string value)
        => value.Length == 71 && value.StartsWith("sha256:", StringComparison.Ordinal)
            && value[7..].All(character => (character is >= '0' and <= '9') || (character is >= 'a' and <= 'f'));

    private static EngineeringAgentAccessState CloneState(EngineeringAgentAccessState state)
        => state with
        {
            ExplicitFilePaths = state.ExplicitFilePaths.ToArray(),
            ExplicitFileContentHashes = new Dictionary<string, string>(
                state.ExplicitFileContentHashes,
                StringComparer.OrdinalIgnoreCase),
            Calls = state.Calls.Select(call => call with
            {
                CompletedResult = call.CompletedResult is null ? null : CloneResult(call.CompletedResult),
                ExposedFilePaths = (call.ExposedFilePaths ?? Array.Empty<string>()).ToArray()
            }).ToArray()
        };

    /// <summary>
    /// JsonElement.Clone makes the element independent of the document it came from, so stored
    /// results outlive the executor's JSON.
    /// </summary>
    private static EngineeringAgentToolResult CloneResult(EngineeringAgentToolResult result)
        => result with { Result = result.Result.Clone() };

    private static EngineeringAgentToolResult BudgetFailure(EngineeringAgentToolCall call, string message)
        => Failure(call, ReadBudgetExceededErrorCode, message);
    private static EngineeringAgentToolResult ScopeFailure(EngineeringAgentToolCall call, string message)
        => Failure(call, ScopeDeniedErrorCode, message);
    /// <summary>
    /// Failures carry Success false, a JSON body with the error code and message, and the same code
    /// and message as fields.
    /// </summary>
    private static EngineeringAgentToolResult Failure(EngineeringAgentToolCall call, string code, string message)
        => new(call.ToolCallId, call.Tool, false,
            JsonSerializer.SerializeToElement(new { error = code, message }, ZenrerioJson.SerializerOptions),
            code, message);
}
