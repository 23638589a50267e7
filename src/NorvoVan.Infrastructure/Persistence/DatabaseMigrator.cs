using Microsoft.Data.Sqlite;

namespace NorvoVan.Infrastructure;

/// <summary>
/// Brings one workspace database up to <see cref="Migrations.CurrentVersion"/>: each migration newer than the
/// highest recorded version runs once, in its own transaction, and is recorded in schema_migrations.
/// </summary>
internal sealed class DatabaseMigrator(string connectionString)
{
    public async Task ApplyAsync(DateTimeOffset utcNow, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        // A missing schema_migrations table reads as version 0, so migration 1, which creates that
        // table, runs first.
        var applied = await AppliedVersionAsync(connection, cancellationToken);

        // Only versions above the highest recorded one run, so an entry added below it is never
        // applied.
        foreach (var migration in Migrations.All.Where(x => x.Version > applied).OrderBy(x => x.Version))
        {
            // Disposing without a commit rolls back, so a failed migration leaves neither its
            // changes nor its record.
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
            await using (var change = connection.CreateCommand())
            {
                change.Transaction = transaction;
                change.CommandText = migration.Sql;
                await change.ExecuteNonQueryAsync(cancellationToken);
            }

            // The record is written after the change because for version 1 the table exists only
            // then.
            await using (var record = connection.CreateCommand())
            {
                record.Transaction = transaction;
                record.CommandText = "INSERT INTO schema_migrations(version, applied_utc) VALUES ($version, $utc)";
                record.Parameters.AddWithValue("$version", migration.Version);
                record.Parameters.AddWithValue("$utc", utcNow.ToString("O"));
                await record.ExecuteNonQueryAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }
    }

    private static async Task<int> AppliedVersionAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var exists = connection.CreateCommand();
        exists.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='schema_migrations'";
        if (Convert.ToInt64(await exists.ExecuteScalarAsync(cancellationToken)) == 0) return 0;
        await using var version = connection.CreateCommand();
        version.CommandText = "SELECT COALESCE(MAX(version), 0) FROM schema_migrations";
        return Convert.ToInt32(await version.ExecuteScalarAsync(cancellationToken));
    }
}
