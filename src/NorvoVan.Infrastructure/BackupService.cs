/*
 * Creates and restores workspace backups as zip archives that hold a header with the workspace key
 * wrapped by a recovery key, an HMAC-sealed manifest of SHA-256 hashes, an encrypted database
 * snapshot, attachment files and an optional licence file. CreateAsync checks workspace health,
 * snapshots and hashes everything, writes the archive under a staging name, checks it with
 * VerifyAsync and only then gives it its final name and prunes old backups. RestoreAsync verifies
 * the archive, extracts it into a temporary tree, checks the staged database with the unwrapped
 * key, backs up the current workspace when it can, then swaps database, attachments and key,
 * rolling back on failure. Temporary paths end in ".staging-owned" so CleanupKnownStaging can find
 * leftovers.
 */
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Security.Principal; using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorvoVan.Core;
namespace NorvoVan.Infrastructure;
/// <summary>
/// Result of VerifyAsync; both CreateAsync and RestoreAsync throw with Message when IsValid is
/// false, and RestoreAsync also compares SchemaVersion with Migrations.CurrentVersion.
/// </summary>
public sealed record BackupVerification(bool IsValid, string Message, int SchemaVersion, DateTimeOffset CreatedUtc);
[SupportedOSPlatform("windows")]
public sealed partial class BackupService
{
    /// <summary>
    /// FormatVersion is written into both the header and the manifest of every archive.
    /// </summary>
    public const int FormatVersion = 1; LocalPaths paths; IWorkspaceKeyProvider keys; IClock clock;
    public BackupService(LocalPaths paths, IWorkspaceKeyProvider keys, IClock clock){this.paths=paths;this.keys=keys;this.clock=clock;}
    public async Task<string> CreateAsync(string destinationDirectory, string recoveryKey, CancellationToken cancellationToken=default)
    {
        // The folder is created if missing so the staging FileStream below can be opened inside
        // it.
        if(string.IsNullOrWhiteSpace(destinationDirectory))throw new ArgumentException("Choose a backup folder.",nameof(destinationDirectory));Directory.CreateDirectory(destinationDirectory);
        // An unhealthy workspace is refused before any file is written.
        var engine=new EncryptedDatabaseEngine(paths,keys,clock);if(await engine.CheckIntegrityAsync(cancellationToken)!=WorkspaceHealth.Healthy)throw new InvalidOperationException("Workspace health check failed; backup was not created.");
        // The name has one-second resolution, so a second backup in the same second to the same
        // folder fails: the staging file uses CreateNew and File.Move does not overwrite.
        var name=$"NorvoVan-{clock.LocalNow:yyyyMMdd-HHmmss}.slo-backup"; var final=Path.Combine(destinationDirectory,name); var staging=final+".staging-owned"; var snapshot=Path.Combine(paths.TempDirectory,Guid.NewGuid().ToString("N")+".encrypted-db.staging-owned");
        try
        {
            // SQLite's online backup copies the live database into a new file opened with the same
            // key, so the snapshot stays encrypted; the key bytes are zeroed even if the copy
            // fails.
            var key=await keys.GetOrCreateAsync(cancellationToken);try{await using var source=await engine.OpenAsync(cancellationToken);await using var target=new SqliteConnection(EncryptedDatabaseEngine.BuildConnectionString(snapshot,key));await target.OpenAsync(cancellationToken);source.BackupDatabase(target);}finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);}
            // Clearing pools drops pooled connections that still hold the snapshot file open, so
            // it can be hashed, added to the archive and deleted.
            SqliteConnection.ClearAllPools();
            // Only *.sloa files are taken, sorted ordinally so the archive order is stable; a
            // missing folder gives an empty list.
            var attachments=Directory.Exists(paths.AttachmentsDirectory)?Directory.EnumerateFiles(paths.AttachmentsDirectory,"*.sloa").OrderBy(x=>x,StringComparer.Ordinal).ToList():[];var entries=new List<BackupFileEntry>();foreach(var file in attachments)entries.Add(new("attachments/"+Path.GetFileName(file),new FileInfo(file).Length,await HashFileAsync(file,cancellationToken)));
            // The licence file is optional; when present it gets its own manifest slot but is
            // still included in the MAC.
            var licencePath=Path.Combine(paths.SecurityDirectory,"Licensing","entitlement.signed.json");BackupFileEntry? licence=null;if(File.Exists(licencePath))licence=new("licensing/entitlement.signed.json",new FileInfo(licencePath).Length,await HashFileAsync(licencePath,cancellationToken));
            // The MAC binds the schema version, database hash and every file entry; the key is
            // fetched again for this and zeroed right after.
            var dbHash=await HashFileAsync(snapshot,cancellationToken);var providerKey=await keys.GetOrCreateAsync(cancellationToken);string maced;try{maced=ManifestMac(providerKey,Migrations.CurrentVersion,dbHash,licence is null?entries:[.. entries,licence]);}finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(providerKey);}var manifest=new BackupManifest(FormatVersion,Migrations.CurrentVersion,dbHash,entries,maced,licence);
            // The workspace key is wrapped with the caller's recovery key; RestoreAsync unwraps it
            // from header.WrappedKey with the same recovery key.
            var recovery=new RecoveryKeyService(paths,keys);var wrapped=await recovery.WrapWorkspaceKeyAsync(recoveryKey,cancellationToken);var header=new BackupHeader("NorvoVan",FormatVersion,clock.UtcNow,wrapped);
            // Header and manifest are written first and every entry is stored uncompressed; the
            // archive is disposed before the file stream, so the zip directory is complete before
            // verification reads the file.
            await using(var file=new FileStream(staging,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None,65536,true))using(var zip=new ZipArchive(file,ZipArchiveMode.Create,true)){await WriteJsonAsync(zip,"header.json",header,cancellationToken);await WriteJsonAsync(zip,"manifest.json",manifest,cancellationToken);await AddFileAsync(zip,"database/office.db",snapshot,cancellationToken);foreach(var f in attachments)await AddFileAsync(zip,"attachments/"+Path.GetFileName(f),f,cancellationToken);if(licence is not null)await AddFileAsync(zip,licence.Path,licencePath,cancellationToken);}
            // The staged archive is checked end to end with the same recovery key, so an archive
            // that fails never reaches the final name.
            var verification=await VerifyAsync(staging,recoveryKey,cancellationToken);if(!verification.IsValid)throw new InvalidDataException(verification.Message);
            // Retention runs only after the new file has its final name, so the new backup counts
            // among those kept.
            File.Move(staging,final);ApplyRetention(destinationDirectory,(await new SecurityStatusService(paths,keys,clock).GetStatusAsync(cancellationToken)).Retention);return final;
        }
        finally{SqliteConnection.ClearAllPools();if(File.Exists(staging))File.Delete(staging);if(File.Exists(snapshot))File.Delete(snapshot);}
    }
    /// <summary>
    /// allowWithoutSafetyBackup lets a restore go ahead when the current workspace cannot be backed
    /// up first.
    /// </summary>
    public async Task RestoreAsync(string backupPath,string recoveryKey,bool allowWithoutSafetyBackup=false,CancellationToken cancellationToken=default)
    {
        // Backups from the current or an older schema are accepted; a newer schema is rejected
        // before anything is extracted.
        var verification=await VerifyAsync(backupPath,recoveryKey,cancellationToken);if(!verification.IsValid)throw new InvalidDataException(verification.Message);if(verification.SchemaVersion>Migrations.CurrentVersion)throw new InvalidDataException("This backup was created by a newer unsupported version.");
        var stagingRoot=Path.Combine(paths.TempDirectory,"restore-"+Guid.NewGuid().ToString("N")+".staging-owned");Directory.CreateDirectory(stagingRoot);var stagedDb=Path.Combine(stagingRoot,"Data","office.db");Directory.CreateDirectory(Path.GetDirectoryName(stagedDb)!);var stagedAttachments=Path.Combine(stagingRoot,"Attachments");Directory.CreateDirectory(stagedAttachments);byte[]? restoredKey=null;
        try
        {
            string? stagedLicence=null;
            // Entries with an empty Name are directory entries and are skipped; attachments are
            // extracted by file name only, and ExtractAsync uses CreateNew, so two entries with
            // the same name make the restore fail.
            await using(var file=new FileStream(backupPath,FileMode.Open,FileAccess.Read,FileShare.Read,65536,true))using(var zip=new ZipArchive(file,ZipArchiveMode.Read)){var header=await ReadJsonAsync<BackupHeader>(zip,"header.json",cancellationToken);restoredKey=RecoveryKeyService.UnwrapWorkspaceKey(recoveryKey,header.WrappedKey);await ExtractAsync(zip.GetEntry("database/office.db")!,stagedDb,cancellationToken);foreach(var entry in zip.Entries.Where(x=>x.FullName.StartsWith("attachments/",StringComparison.Ordinal)&&!string.IsNullOrEmpty(x.Name)))await ExtractAsync(entry,Path.Combine(stagedAttachments,entry.Name),cancellationToken);var licEntry=zip.GetEntry("licensing/entitlement.signed.json");if(licEntry is not null){stagedLicence=Path.Combine(stagingRoot,"Licensing","entitlement.signed.json");Directory.CreateDirectory(Path.GetDirectoryName(stagedLicence)!);await ExtractAsync(licEntry,stagedLicence,cancellationToken);}}
            // FixedKeyProvider hands the unwrapped key to a separate engine, so the staged
            // database is checked without touching the stored workspace key.
            var staged=LocalPaths.Under(stagingRoot);var stagedKeys=new FixedKeyProvider(restoredKey);var stagedEngine=new EncryptedDatabaseEngine(staged,stagedKeys,clock);if(await stagedEngine.CheckIntegrityAsync(cancellationToken)!=WorkspaceHealth.Healthy)throw new InvalidDataException("Restored database integrity check failed.");
            // The safety backup goes through CreateAsync with the retained recovery key into
            // BackupsDirectory, including its retention pass; when health or the retained key is
            // missing, the restore stops unless the caller allowed it.
            if(File.Exists(paths.DatabasePath)){var currentHealth=await new EncryptedDatabaseEngine(paths,keys,clock).CheckIntegrityAsync(cancellationToken);var currentKey=await new RecoveryKeyService(paths,keys).GetRetainedAsync(cancellationToken);if(currentHealth==WorkspaceHealth.Healthy&&currentKey is not null)await CreateAsync(paths.BackupsDirectory,currentKey,cancellationToken);else if(!allowWithoutSafetyBackup)throw new InvalidOperationException("A safety backup of the current workspace could not be made. Confirm restore without a safety backup before replacing it.");}
            // Releases pooled handles on the current database so it can be moved.
            SqliteConnection.ClearAllPools();
            var oldDb=paths.DatabasePath+".restore-safety-owned";var oldAttachments=paths.AttachmentsDirectory+".restore-safety-owned";
            // Leftover safety copies from an earlier attempt are removed, since the moves below
            // fail if their destinations exist.
            if(File.Exists(oldDb))File.Delete(oldDb);if(Directory.Exists(oldAttachments))Directory.Delete(oldAttachments,true);
            // The old key is read before it is replaced so a rollback can store it again; if
            // moving attachments fails, the database is moved back before rethrowing.
            var oldKey=await keys.GetOrCreateAsync(cancellationToken);if(File.Exists(paths.DatabasePath))File.Move(paths.DatabasePath,oldDb);if(Directory.Exists(paths.AttachmentsDirectory))try{Directory.Move(paths.AttachmentsDirectory,oldAttachments);}catch{if(File.Exists(oldDb))File.Move(oldDb,paths.DatabasePath);throw;}
            // Database, attachments, key and licence are replaced in that order and the safety
            // copies are deleted last; on any failure the catch removes the new files, moves the
            // old ones back and restores the old key with CancellationToken.None so cancellation
            // cannot skip that step.
            try{File.Move(stagedDb,paths.DatabasePath);Directory.Move(stagedAttachments,paths.AttachmentsDirectory);await keys.StoreAsync(restoredKey,cancellationToken);if(stagedLicence is not null){var dest=Path.Combine(paths.SecurityDirectory,"Licensing","entitlement.signed.json");Directory.CreateDirectory(Path.GetDirectoryName(dest)!);File.Copy(stagedLicence,dest,true);}if(File.Exists(oldDb))File.Delete(oldDb);if(Directory.Exists(oldAttachments))Directory.Delete(oldAttachments,true);}
            catch{if(File.Exists(paths.DatabasePath))File.Delete(paths.DatabasePath);if(Directory.Exists(paths.AttachmentsDirectory))Directory.Delete(paths.AttachmentsDirectory,true);if(File.Exists(oldDb))File.Move(oldDb,paths.DatabasePath);if(Directory.Exists(oldAttachments))Directory.Move(oldAttachments,paths.AttachmentsDirectory);await keys.StoreAsync(oldKey,CancellationToken.None);throw;}
            finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(oldKey);}
        }
        finally{if(restoredKey is not null)System.Security.Cryptography.CryptographicOperations.ZeroMemory(restoredKey);if(Directory.Exists(stagingRoot))Directory.Delete(stagingRoot,true);}
    }
    /// <summary>
    /// Roots are compared case-insensitively, e.g. "C:\Work" and "c:\Backups" give "C:\" and "c:\",
    /// which count as the same drive.
    /// </summary>
    public static bool IsSameSystemDrive(string workspaceRoot,string destination)=>string.Equals(Path.GetPathRoot(Path.GetFullPath(workspaceRoot)),Path.GetPathRoot(Path.GetFullPath(destination)),StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Due when there is no last backup or at least a full day has passed: 24h exactly is due,
    /// 23h59m is not.
    /// </summary>
    public static bool IsAutomaticBackupDue(DateTimeOffset now,DateTimeOffset? last)=>last is null||now-last.Value>=TimeSpan.FromDays(1);
    /// <summary>
    /// Newest files by creation time are kept; Math.Max keeps at least one, so retention 0 keeps
    /// one and retention 3 with five files deletes the two oldest.
    /// </summary>
    public static void ApplyRetention(string directory,int retention){foreach(var file in new DirectoryInfo(directory).GetFiles("*.slo-backup").OrderByDescending(x=>x.CreationTimeUtc).Skip(Math.Max(1,retention)))file.Delete();}
    public static int CleanupKnownStaging(LocalPaths paths)
    {
        // Only the temp and backups folders are scanned; each deleted file or directory adds one
        // to the count.
        var removed=0;foreach(var folder in (string[])[paths.TempDirectory,paths.BackupsDirectory])
        {
            if(!Directory.Exists(folder))continue;
            foreach(var entry in Directory.EnumerateFiles(folder,"*.staging-owned")){File.Delete(entry);removed++;}
            foreach(var entry in Directory.EnumerateDirectories(folder,"*.staging-owned")){Directory.Delete(entry,true);removed++;}
        }
        return removed;
    }
    /// <summary>
    /// The canonical text is "SLO-BACKUP|1|schema|dbHash|" then path:length:sha256 per file sorted
    /// ordinally by path, so entry order does not change the MAC; the MAC key is derived with a
    /// fixed label rather than using the workspace key directly, and the result is uppercase hex.
    /// </summary>
    static string ManifestMac(byte[] key,int schema,string db,IReadOnlyList<BackupFileEntry> files){var macKey=KeyDerivation.Derive(key,"backup-manifest");try{var canonical=$"SLO-BACKUP|1|{schema}|{db}|"+string.Join('|',files.OrderBy(x=>x.Path,StringComparer.Ordinal).Select(x=>$"{x.Path}:{x.Length}:{x.Sha256}"));return Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(macKey,System.Text.Encoding.UTF8.GetBytes(canonical)));}finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(macKey);}}
    /// <summary>
    /// Returns 64 uppercase hex characters, the same form stored in the manifest.
    /// </summary>
    static async Task<string> HashFileAsync(string path,CancellationToken ct){await using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,true);return Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream,ct));}
    /// <summary>
    /// Gives the same uppercase hex form as HashFileAsync, so an archive entry's hash can be
    /// compared with a manifest value as a string.
    /// </summary>
    static async Task<string> HashEntryAsync(ZipArchiveEntry entry,CancellationToken ct){await using var stream=entry.Open();return Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream,ct));}
    static async Task WriteJsonAsync<T>(ZipArchive zip,string name,T value,CancellationToken ct){var item=zip.CreateEntry(name,CompressionLevel.NoCompression);await using var stream=item.Open();await JsonSerializer.SerializeAsync(stream,value,cancellationToken:ct);}
    /// <summary>
    /// A missing entry or JSON that deserializes to null both raise InvalidDataException naming the
    /// entry.
    /// </summary>
    static async Task<T> ReadJsonAsync<T>(ZipArchive zip,string name,CancellationToken ct){var item=zip.GetEntry(name)??throw new InvalidDataException(name+" is missing.");await using var stream=item.Open();return await JsonSerializer.DeserializeAsync<T>(stream,cancellationToken:ct)?? throw new InvalidDataException(name+" is invalid.");}
    static async Task AddFileAsync(ZipArchive zip,string name,string path,CancellationToken ct){var item=zip.CreateEntry(name,CompressionLevel.NoCompression);await using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,true);await using var output=item.Open();await input.CopyToAsync(output,65536,ct);}
    /// <summary>
    /// Holds one fixed key and returns a fresh copy on each call, so a caller zeroing its copy does
    /// not wipe the held key; storing is not supported.
    /// </summary>
    sealed class FixedKeyProvider(byte[] key):IWorkspaceKeyProvider
    {
        public Task<byte[]> GetOrCreateAsync(CancellationToken cancellationToken=default)=>Task.FromResult(key.ToArray());
        public Task StoreAsync(ReadOnlyMemory<byte> value,CancellationToken cancellationToken=default)=>throw new NotSupportedException();
    }
    /// <summary>
    /// CreateNew never overwrites: an existing file at the target path raises IOException.
    /// </summary>
    static async Task ExtractAsync(ZipArchiveEntry entry,string path,CancellationToken ct){await using var input=entry.Open();await using var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true);await input.CopyToAsync(output,65536,ct);}
}
