/*
 * Immutable result records for SQLite integrity checks, recovery attempts and backups; they carry
 * data only, with no logic of their own.
 */
using Microsoft.Data.Sqlite;
using Zenrerio.Client.Application;

namespace Zenrerio.Client.Persistence;

public sealed record SqliteIntegrityReport(
    bool IsHealthy,
    IReadOnlyList<string> Errors);

/// <summary>
/// Both optional paths default to null when a caller omits them.
/// </summary>
public sealed record SqliteRecoveryReport(
    string Status,
    string DatabasePath,
    string? QuarantineDirectory = null,
    string? RecoveredFrom = null);

public sealed record SqliteBackupReport(
    string BackupPath,
    long SizeBytes,
    DateTimeOffset CreatedAt,
    int RetainedBackupCount);
