/*
 * Reads and writes a single row of backup and recovery-key settings in an encrypted SQLite
 * database, and reports it along with an integrity check. Each operation builds a fresh
 * EncryptedDatabaseEngine from the stored paths, key provider and clock, then opens its own
 * connection, so no connection is shared between calls. Saving upserts the settings for the first
 * workspace, and marking a backup stamps the current clock time.
 */
using Microsoft.Data.Sqlite;
using NorvoVan.Core;
using System.Data;

namespace NorvoVan.Infrastructure;

public sealed class SecurityStatusService : ISecurityStatusProvider
{
    private LocalPaths paths;
    private IWorkspaceKeyProvider keys;
    private IClock clock;

    public SecurityStatusService(LocalPaths paths, IWorkspaceKeyProvider keys, IClock clock)
    {
        this.paths = paths;
        this.keys = keys;
        this.clock = clock;
    }

    /// <summary>
    /// A new engine is created on every access, so GetStatusAsync builds two: one for the integrity
    /// check and one for the connection.
    /// </summary>
    private EncryptedDatabaseEngine Engine => new EncryptedDatabaseEngine(paths, keys, clock);

    public async Task<SecurityStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var health = await Engine.CheckIntegrityAsync(cancellationToken);
        await using var c = await Engine.OpenAsync(cancellationToken);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT recovery_key_confirmed,backup_destination,last_successful_backup_utc,automatic_backup_enabled,retention_count FROM security_settings LIMIT 1";
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        // With no settings row, defaults are returned: unconfirmed, no destination, no backup
        // times, retention 7, automatic off.
        if (!await r.ReadAsync(cancellationToken)) return new SecurityStatus(health, false, null, null, null, 7, false);
        var last = r.IsDBNull(2) ? (DateTimeOffset?)null : DateTimeOffset.Parse(r.GetString(2));
        var automatic = r.GetBoolean(3);
        // A next-backup time is given only when automatic backups are on and a last backup exists;
        // a last backup at 09:00 gives 09:00 the following day.
        return new SecurityStatus(health, r.GetBoolean(0), r.IsDBNull(1) ? null : r.GetString(1), last, automatic && last.HasValue ? last.Value.AddDays(1) : null, r.GetInt32(4), automatic);
    }

    public async Task SaveConfigurationAsync(bool confirmed, string? destination, bool automatic, int retention, CancellationToken cancellationToken = default)
    {
        await using var c = await Engine.OpenAsync(cancellationToken);
        await using var cmd = c.CreateCommand();
        // If business_workspace has no rows, the SELECT yields nothing and nothing is saved. The
        // conflict update leaves last_successful_backup_utc untouched.
        cmd.CommandText = "INSERT INTO security_settings(workspace_id,recovery_key_confirmed,backup_destination,automatic_backup_enabled,retention_count,updated_utc) SELECT id,$confirmed,$destination,$automatic,$retention,$utc FROM business_workspace LIMIT 1 ON CONFLICT(workspace_id) DO UPDATE SET recovery_key_confirmed=excluded.recovery_key_confirmed,backup_destination=excluded.backup_destination,automatic_backup_enabled=excluded.automatic_backup_enabled,retention_count=excluded.retention_count,updated_utc=excluded.updated_utc";
        cmd.Parameters.AddWithValue("$confirmed", confirmed);
        cmd.Parameters.AddWithValue("$destination", (object?)destination ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$automatic", automatic);
        // Retention is kept within 1 to 30, so 0 becomes 1 and 45 becomes 30.
        cmd.Parameters.AddWithValue("$retention", Math.Clamp(retention, 1, 30));
        // The round-trip "O" format is what DateTimeOffset.Parse reads back in GetStatusAsync.
        cmd.Parameters.AddWithValue("$utc", clock.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task MarkBackupSuccessfulAsync(CancellationToken cancellationToken = default)
    {
        await using var c = await Engine.OpenAsync(cancellationToken);
        await using var cmd = c.CreateCommand();
        // With no WHERE clause this stamps every row, and it records nothing if no settings row
        // exists yet.
        cmd.CommandText = "UPDATE security_settings SET last_successful_backup_utc=$utc,updated_utc=$utc";
        cmd.Parameters.AddWithValue("$utc", clock.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }
}
