/*
 * Holds a snapshot of workspace health and backup settings: destination, timing, retention and
 * automation.
 */
namespace NorvoVan.Core;

public sealed record SecurityStatus(
    WorkspaceHealth WorkspaceHealth,
    bool RecoveryKeySaved,
    string? BackupDestination,
    DateTimeOffset? LastSuccessfulBackup,
    DateTimeOffset? NextBackupDue,
    int Retention,
    bool AutomaticBackupEnabled);
