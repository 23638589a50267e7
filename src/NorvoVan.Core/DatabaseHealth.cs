/*
 * Declares the database health contract: schema version, creating, verifying and listing backups,
 * recording backup failures and running maintenance.
 */
namespace NorvoVan.Core;
public interface IDatabaseHealthService
{
    Task<int> GetSchemaVersionAsync(CancellationToken ct=default);
    Task<int> CreateBackupAsync(string path,CancellationToken ct=default);
    Task<IReadOnlyList<string>> VerifyBackupAsync(string backupPath,CancellationToken ct=default);
    Task<IReadOnlyList<BackupRecord>> GetBackupHistoryAsync(CancellationToken ct=default);
    Task RecordBackupFailureAsync(string path,string reason,CancellationToken ct=default);
    Task RunMaintenanceAsync(CancellationToken ct=default);
}

/// <summary>
/// Keeps the creation time and result of a backup as strings, next to its size in bytes.
/// </summary>
public sealed record BackupRecord(
    string CreatedLocal,
    string Path,
    long ByteSize,
    string Result,
    string ActorUserId);
