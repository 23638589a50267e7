/*
 * Links audit events into a hash chain. Each row's HMAC covers its own fields plus the previous
 * row's MAC, and the key is derived from the workspace key under the label "audit-mac".
 * BootstrapLegacyAsync gives sequence numbers and MACs to rows that have none, continuing after
 * the current highest sequence. CreateMacAsync computes the next link for a row the caller is
 * about to insert in its own transaction. VerifyAsync walks the chain from "GENESIS" and
 * recomputes every MAC. Each derived key and root key is zeroed after use.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvoVan.Core;

namespace NorvoVan.Infrastructure;

/// <summary> Chains audit events with an HMAC derived from the secure workspace key. </summary>
public sealed class AuditIntegrityService
{
  IWorkspaceKeyProvider keyProvider;
  public AuditIntegrityService(IWorkspaceKeyProvider keys) => keyProvider = keys;
  /// <summary>
  /// Loads every unsequenced row into memory first, then appends the rows to the chain in timestamp
  /// order.
  /// </summary>
  public async Task BootstrapLegacyAsync(SqliteConnection connection, CancellationToken cancellationToken = default)
  {
    List<(string Id, string Utc, string Type, string Entity, string Metadata)> records = [];
    await using (SqliteCommand cmd = connection.CreateCommand())
    {
      // Sorting by id after occurred_utc gives rows with equal timestamps a fixed, repeatable
      // order.
      cmd.CommandText = "SELECT id,occurred_utc,event_type,entity_reference,safe_metadata FROM audit_events WHERE sequence IS NULL ORDER BY occurred_utc,id";
      await using SqliteDataReader r = await cmd.ExecuteReaderAsync(cancellationToken);
      while (await r.ReadAsync(cancellationToken)) records.Add((r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4)));
    }
    // Returns before the workspace key is fetched when no unsequenced rows exist.
    if (records.Count == 0) return;
    byte[] key = await GetMacKeyAsync(cancellationToken);
    try
    {
      // Numbering continues from the highest existing sequence. If the highest is 5 and there are
      // three legacy rows, they get 6, 7 and 8. With no sequenced rows, MAX gives 0, so numbering
      // starts at 1.
      long sequence = Convert.ToInt64(await ScalarAsync(connection, "SELECT COALESCE(MAX(sequence),0) FROM audit_events", cancellationToken));
      // Returns null when no row is sequenced yet, and then the chain starts from "GENESIS".
      string previous = (string?)await ScalarAsync(connection, "SELECT event_mac FROM audit_events WHERE sequence=(SELECT MAX(sequence) FROM audit_events)", cancellationToken) ?? "GENESIS";
      // All updates share one transaction. If any update fails, the transaction is disposed
      // without a commit, and every row stays unsequenced.
      await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
      foreach (var record in records)
      {
        string mac = Compute(key, record.Id, ++sequence, record.Utc, record.Type, record.Entity, record.Metadata, previous);
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = (SqliteTransaction)transaction;
        cmd.CommandText = "UPDATE audit_events SET sequence=$sequence,integrity_version=1,previous_mac=$previous,event_mac=$mac WHERE id=$id";
        cmd.Parameters.AddWithValue("$sequence", sequence);
        cmd.Parameters.AddWithValue("$previous", previous);
        cmd.Parameters.AddWithValue("$mac", mac);
        cmd.Parameters.AddWithValue("$id", record.Id);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
        // Carries this row's MAC forward as the next row's previous_mac.
        previous = mac;
      }
      await transaction.CommitAsync(cancellationToken);
    }
    finally { CryptographicOperations.ZeroMemory(key); }
  }
  public async Task<AuditIntegrityStatus> VerifyAsync(SqliteConnection connection, CancellationToken cancellationToken = default)
  {
    // A single unsequenced row makes the whole log UnverifiedLegacy, and no MAC is checked in that
    // case.
    if (Convert.ToInt64(await ScalarAsync(connection, "SELECT COUNT(*) FROM audit_events WHERE sequence IS NULL", cancellationToken)) > 0) return AuditIntegrityStatus.UnverifiedLegacy;
    byte[] key = await GetMacKeyAsync(cancellationToken);
    try
    {
      string previous = "GENESIS"; long expected = 1;
      await using SqliteCommand cmd = connection.CreateCommand();
      cmd.CommandText = "SELECT id,sequence,occurred_utc,event_type,entity_reference,safe_metadata,previous_mac,event_mac FROM audit_events ORDER BY sequence";
      await using SqliteDataReader r = await cmd.ExecuteReaderAsync(cancellationToken);
      while (await r.ReadAsync(cancellationToken))
      {
        // Sequences must run 1, 2, 3 with no gaps. For example, 1, 2, 4 fails at 4. Each stored
        // previous_mac must also equal the MAC recomputed for the row before it.
        long seq = r.GetInt64(1); if (seq != expected++ || r.GetString(6) != previous) return AuditIntegrityStatus.Broken;
        string mac = Compute(key, r.GetString(0), seq, r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), previous);
        // Compares the decoded bytes in constant time. Invalid hex throws, and the catch below
        // turns that into Broken.
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(mac), Convert.FromHexString(r.GetString(7)))) return AuditIntegrityStatus.Broken;
        previous = mac;
      }
      return AuditIntegrityStatus.Valid;
    }
    catch { return AuditIntegrityStatus.Broken; }
    finally { CryptographicOperations.ZeroMemory(key); }
  }
  /// <summary>
  /// Reads the current chain tail inside the caller's transaction and returns the next sequence
  /// number, the previous MAC and the new MAC for the caller to store.
  /// </summary>
  public async Task<(long Sequence,string Previous,string Mac)> CreateMacAsync(SqliteConnection c, SqliteTransaction transaction, string id,string utc,string type,string entity,string metadata,CancellationToken ct)
  {
    await using var cmd=c.CreateCommand(); cmd.Transaction=transaction;
    cmd.CommandText="SELECT sequence,event_mac FROM audit_events WHERE sequence=(SELECT MAX(sequence) FROM audit_events)";
    await using var r=await cmd.ExecuteReaderAsync(ct);
    // On an empty table, the result is sequence 1 with previous "GENESIS", which matches where
    // VerifyAsync starts.
    long sequence=1; string previous="GENESIS"; if(await r.ReadAsync(ct)){sequence=r.GetInt64(0)+1;previous=r.GetString(1);}
    byte[] key=await GetMacKeyAsync(ct); try{return(sequence,previous,Compute(key,id,sequence,utc,type,entity,metadata,previous));}finally{CryptographicOperations.ZeroMemory(key);} 
  }
  async Task<byte[]> GetMacKeyAsync(CancellationToken ct)
  {
    byte[] root = await keyProvider.GetOrCreateAsync(ct);
    // Zeroes the root key once the 32-byte audit key is derived. Callers must zero the derived key
    // themselves.
    try { return KeyDerivation.Derive(root, "audit-mac", 32); }
    finally { CryptographicOperations.ZeroMemory(root); }
  }
  static string Compute(byte[] key,string id,long sequence,string utc,string type,string entity,string metadata,string previous)
  {
    // Joins a versioned prefix and the fields with newlines, formatting the sequence with the
    // invariant culture so the bytes are the same on every machine.
    string value=string.Join('\n',"SLO-AUDIT|1",id,sequence.ToString(CultureInfo.InvariantCulture),utc,type,entity,metadata,previous);
    // Returns 64 uppercase hex characters.
    return Convert.ToHexString(HMACSHA256.HashData(key,Encoding.UTF8.GetBytes(value)));
  }
  static async Task<object?> ScalarAsync(SqliteConnection c,string sql,CancellationToken ct){await using var cmd=c.CreateCommand();cmd.CommandText=sql;return await cmd.ExecuteScalarAsync(ct);}
}
