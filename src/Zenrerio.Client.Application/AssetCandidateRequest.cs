/*
 * Holds one asset candidate's source bytes, runtime, compile report and consent data as a
 * positional record.
 */
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Application;

/// <summary>
/// Record equality compares SourceContent and ForbiddenIdentifiers by reference, not by contents;
/// the last three values default to null.
/// </summary>
public sealed record AssetCandidateRequest(
    string CandidateId,
    string AssetType,
    byte[] SourceContent,
    TiaRuntimeDescriptor Runtime,
    string PlcFamily,
    ClientCompileReport CompileReport,
    string UserConsentId,
    IReadOnlyList<string> ForbiddenIdentifiers,
    DateTimeOffset CreatedAt,
    string? SourceRelativePath = null,
    string? ObjectUri = null,
    string? CandidateName = null);
