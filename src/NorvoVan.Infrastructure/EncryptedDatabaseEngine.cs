/*
 * Opens and maintains a local SQLite workspace encrypted with a key from the key provider, keeping
 * the key buffer only for each call and zeroing it afterwards. EnsureEncryptedAsync converts a
 * plaintext database to an encrypted one if its header shows it is unencrypted, snapshots the file
 * before a schema upgrade, and then applies migrations. OpenAsync hands out configured
 * connections, and CheckIntegrityAsync builds on it to report health. Every connection string
 * comes from BuildConnectionString, so all connections, snapshots and staging copies use the same
 * key.
 */
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using NorvoVan.Core;
using SQLitePCL;

namespace NorvoVan.Infrastructure;

public sealed class EncryptedDatabaseEngine
{
    private LocalPaths paths; private IWorkspaceKeyProvider keys; private IClock clock;
    public EncryptedDatabaseEngine(LocalPaths paths, IWorkspaceKeyProvider keys, IClock clock)
    { this.paths = paths; this.keys = keys; this.clock = clock; }
    /// <summary>
    /// Set to 1 by the first caller, so later callers skip the native provider setup.
    /// </summary>
    private static int _initialized;
    public static void InitializeNativeProvider()
    { if (Interlocked.Exchange(ref _initialized, 1) == 0) Batteries_V2.Init(); }
    public async Task EnsureEncryptedAsync(CancellationToken cancellationToken = default)
    {
        InitializeNativeProvider(); paths.EnsureDirectories();
        byte[] key = await keys.GetOrCreateAsync(cancellationToken);
        // The finally block zeroes the key after success, failure or cancellation.
        try
        {
            // A file whose first 16 bytes don't match the plaintext SQLite header is treated as
            // already encrypted and skips conversion.
            if (File.Exists(paths.DatabasePath) && await IsPlainSqliteAsync(paths.DatabasePath, cancellationToken))
                await MigratePlaintextAsync(key, cancellationToken);
            // Snapshot the encrypted file the first time a build meets a schema
            // version it does not know.
            if (File.Exists(paths.DatabasePath))
                await SnapshotBeforeSchemaChangeAsync(key, cancellationToken);
            // Migrations always run, including on a new file that ReadWriteCreate has just
            // created.
            await new DatabaseMigrator(BuildConnectionString(paths.DatabasePath,key)).ApplyAsync(clock.UtcNow,cancellationToken);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
    // A snapshot only when this build's schema is strictly newer than anything
    // the file has seen - i.e. an update is about to run. Same builder + key,
    // so the copy is a normal encrypted workspace.
    private async Task SnapshotBeforeSchemaChangeAsync(byte[] key, CancellationToken ct)
    {
        const int supported = Migrations.CurrentVersion;
        using var probe = new SqliteConnection(BuildConnectionString(paths.DatabasePath, key));
        await probe.OpenAsync(ct);
        using (var existing = probe.CreateCommand())
        {
            // Without this table, the MAX(version) query below would fail, so a file that has
            // never been migrated gets no snapshot.
            existing.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='schema_migrations'";
            if (Convert.ToInt64(await existing.ExecuteScalarAsync(ct))==0) return; // no migrations table yet
        }
        using (var older = probe.CreateCommand())
        {
            older.CommandText="SELECT COALESCE(MAX(version),0) FROM schema_migrations";
            // With supported 7, a file at version 5 is snapshotted, while a file at 7, or at a
            // newer version such as 8, is not.
            if (Convert.ToInt32(await older.ExecuteScalarAsync(ct)) >= supported) return; // already current
        }
        var dir = paths.BackupsDirectory;
        // The GUID keeps repeated snapshots for the same schema version from overwriting each
        // other.
        var path = Path.Combine(dir, $"office-before-schema-{supported}-{Guid.NewGuid():N}.db");
        // On failure, clearing the pools releases handles on the partial copy so it can be deleted
        // before the exception is rethrown.
        try
        {
            using var target = new SqliteConnection(BuildConnectionString(path,key));
            await target.OpenAsync(ct);
            // Copies the open source database page by page into the target, which was opened with
            // the same key.
            probe.BackupDatabase(target);
            using var check=target.CreateCommand(); check.CommandText="PRAGMA integrity_check";
            if (!string.Equals(await check.ExecuteScalarAsync(ct) as string,"ok",StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Pre-update database checkpoint failed verification.");
        }
        catch { SqliteConnection.ClearAllPools(); if(File.Exists(path))File.Delete(path); throw; }
    }
    /// <summary>
    /// The caller owns the returned connection and must dispose it. Any failure other than
    /// cancellation is rethrown as a generic error, so the original exception is not passed on.
    /// </summary>
    public async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken = default)
    {
        InitializeNativeProvider();
        byte[] key = await keys.GetOrCreateAsync(cancellationToken);
        try
        {
            var c = new SqliteConnection(BuildConnectionString(paths.DatabasePath, key));
            await c.OpenAsync(cancellationToken);
            // foreign_keys is a per-connection setting, so it is applied on every open.
            // busy_timeout makes lock contention wait up to 5000 ms before failing.
            await ExecuteAsync(c, "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;", cancellationToken);
            return c;
        }
        catch (OperationCanceledException) { throw; }
        catch { throw new InvalidOperationException("The encrypted workspace could not be opened. The key may be invalid or the database may be damaged."); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
    /// <summary>
    /// "ok" maps to Healthy, any other result maps to Corrupt, and any failure to open or query
    /// maps to RecoveryRequired. Cancellation still propagates.
    /// </summary>
    public async Task<WorkspaceHealth> CheckIntegrityAsync(CancellationToken cancellationToken=default)
    {
        try
        {
            await using var c = await OpenAsync(cancellationToken); await using var cmd=c.CreateCommand();
            cmd.CommandText="PRAGMA integrity_check"; var result = await cmd.ExecuteScalarAsync(cancellationToken);
            return string.Equals((string?)result,"ok",StringComparison.OrdinalIgnoreCase)?WorkspaceHealth.Healthy:WorkspaceHealth.Corrupt;
        }
        catch(OperationCanceledException) { throw; }
        catch { return WorkspaceHealth.RecoveryRequired; }
    }
    /// <summary>
    /// The key is passed as uppercase hex, so the bytes 0x0A, 0xFF become "0AFF".
    /// </summary>
    public static string BuildConnectionString(string path, ReadOnlySpan<byte> key)
    {
        var b = new SqliteConnectionStringBuilder { DataSource=path, Mode=SqliteOpenMode.ReadWriteCreate, Cache=SqliteCacheMode.Private, Password=Convert.ToHexString(key) };
        return b.ToString();
    }
    /// <summary>
    /// A file shorter than 16 bytes returns false, so an empty file is never treated as plaintext.
    /// </summary>
    private static async Task<bool> IsPlainSqliteAsync(string path, CancellationToken ct)
    {
        byte[] header=new byte[16];
        await using var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete,4096,useAsync:true);
        int read=await s.ReadAsync(header,ct);
        return read==16 && "SQLite format 3\0"u8.SequenceEqual(header);
    }
    /// <summary>
    /// Works on a staging copy and replaces the original only after rekeying, migration and an
    /// integrity check all succeed, so a failure leaves the plaintext file untouched.
    /// </summary>
    private async Task MigratePlaintextAsync(byte[] key, CancellationToken ct)
    {
        var staging=paths.DatabasePath+".encryption-migration.staging-owned";
        // Removes a leftover staging file from an earlier failed run, because File.Copy below
        // would fail if it existed.
        if(File.Exists(staging)) File.Delete(staging);
        try
        {
            await using(var source=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=paths.DatabasePath,Mode=SqliteOpenMode.ReadWrite}.ToString()))
            {
                // Refuses to convert a file whose schema is newer than this build supports, before
                // anything is copied.
                await source.OpenAsync(ct); await using(var version=source.CreateCommand()) { version.CommandText="SELECT COALESCE(MAX(version),0) FROM schema_migrations"; var v=Convert.ToInt32(await version.ExecuteScalarAsync(ct)); if(v>Migrations.CurrentVersion) throw new InvalidOperationException($"Database schema {v} is newer than supported schema {Migrations.CurrentVersion}."); }
                // TRUNCATE writes all WAL content into the main file, so the copy taken next holds
                // every committed page.
                await using var checkpoint=source.CreateCommand(); checkpoint.CommandText="PRAGMA wal_checkpoint(TRUNCATE)"; await checkpoint.ExecuteNonQueryAsync(ct);
            }
            // Clearing the pools releases pooled handles so the file can be copied.
            SqliteConnection.ClearAllPools(); File.Copy(paths.DatabasePath,staging);
            await using(var source=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=staging,Mode=SqliteOpenMode.ReadWrite}.ToString()))
            {
                // Rekeying the plaintext staging copy encrypts it with the workspace key.
                await source.OpenAsync(ct); await using var rekey=source.CreateCommand(); rekey.CommandText="PRAGMA rekey='"+Convert.ToHexString(key)+"'"; await rekey.ExecuteNonQueryAsync(ct);
            }
            SqliteConnection.ClearAllPools();
            await new DatabaseMigrator(BuildConnectionString(staging,key)).ApplyAsync(clock.UtcNow,ct);
            await using(var verify=new SqliteConnection(BuildConnectionString(staging,key))) { await verify.OpenAsync(ct); await using var c=verify.CreateCommand(); c.CommandText="PRAGMA integrity_check"; if(!string.Equals((string?)await c.ExecuteScalarAsync(ct),"ok",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Encrypted migration integrity verification failed."); }
            // Handles are released before the move so the staging file can replace the original.
            SqliteConnection.ClearAllPools(); File.Move(staging,paths.DatabasePath,overwrite:true);
            // The old WAL and SHM sidecars belong to the plaintext file and would not match the
            // new encrypted one.
            foreach(var sidecar in new[]{"-wal","-shm"}) { var p=paths.DatabasePath+sidecar; if(File.Exists(p)) File.Delete(p); }
        }
        catch(Exception) { SqliteConnection.ClearAllPools(); if(File.Exists(staging)) File.Delete(staging); throw; }
    }
    private static async Task ExecuteAsync(SqliteConnection c,string sql,CancellationToken ct)
    { await using var cmd=c.CreateCommand(); cmd.CommandText=sql; await cmd.ExecuteNonQueryAsync(ct); }
}
