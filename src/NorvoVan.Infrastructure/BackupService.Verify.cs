/*
 * Checks a backup archive without restoring anything. The checks run in a fixed order: format,
 * key, contents-list MAC, database hash, each listed file, then no unlisted attachments. The first
 * failure returns a result naming what is wrong. Unreadable or malformed archives are caught and
 * reported with schema 0 and no creation time. Cancellation is not caught and reaches the caller.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using NorvoVan.Core;
namespace NorvoVan.Infrastructure;
public sealed partial class BackupService
{
    /// <summary>Opens an archive written by CreateAsync, unwraps its workspace key with the Recovery Key, and checks the manifest MAC and every listed SHA-256. Never throws for a bad backup: the result says what is wrong.</summary>
    public async Task<BackupVerification> VerifyAsync(string path,string recoveryKey,CancellationToken cancellationToken=default)
    {
        // A blank or missing path is reported before anything is opened.
        if(string.IsNullOrWhiteSpace(path)||!File.Exists(path))return new(false,"The backup file could not be found.",0,default);
        BackupHeader header;BackupManifest manifest;
        try
        {
            await using var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,true);using var zip=new ZipArchive(file,ZipArchiveMode.Read);
            header=await ReadJsonAsync<BackupHeader>(zip,"header.json",cancellationToken);manifest=await ReadJsonAsync<BackupManifest>(zip,"manifest.json",cancellationToken);
            // The product tag and both format versions must equal this reader's FormatVersion
            // exactly. A newer format is therefore refused rather than partly read.
            if(header.Product!="NorvoVan"||header.FormatVersion!=FormatVersion||manifest.FormatVersion!=FormatVersion)return new(false,"This file is not a NorvoVan backup this version can read.",manifest.SchemaVersion,header.CreatedUtc);
            // A wrong Recovery Key and damaged key data get the same message, because both surface
            // as the same exception types.
            byte[] key;try{key=RecoveryKeyService.UnwrapWorkspaceKey(recoveryKey,header.WrappedKey);}catch(Exception ex) when(ex is InvalidDataException or FormatException or ArgumentException){return new(false,"The Recovery Key is incorrect or the backup key data is damaged.",manifest.SchemaVersion,header.CreatedUtc);}
            // When present, the licence file is covered by the MAC and hash-checked like an
            // attachment, but it is not counted among the attachments below.
            var listed=manifest.Licence is null?manifest.Attachments:[.. manifest.Attachments,manifest.Licence];
            // The MAC is checked before any hash, so the lengths and hashes compared next come
            // from an authenticated list. The comparison takes fixed time, and the key is wiped in
            // finally whether or not it matched.
            try{if(!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(ManifestMac(key,manifest.SchemaVersion,manifest.DatabaseSha256,listed)),Convert.FromHexString(manifest.IntegrityMac)))return new(false,"The backup contents list has been changed or damaged.",manifest.SchemaVersion,header.CreatedUtc);}finally{CryptographicOperations.ZeroMemory(key);}
            // Hashes are hex text compared ignoring case, so upper- and lower-case digests agree.
            var database=zip.GetEntry("database/office.db");if(database is null||!string.Equals(await HashEntryAsync(database,cancellationToken),manifest.DatabaseSha256,StringComparison.OrdinalIgnoreCase))return new(false,"The backed-up database is missing or damaged.",manifest.SchemaVersion,header.CreatedUtc);
            // Length is compared before hashing, so an entry with the wrong size is rejected
            // without reading its contents.
            foreach(var entry in listed){var item=zip.GetEntry(entry.Path);if(item is null||item.Length!=entry.Length||!string.Equals(await HashEntryAsync(item,cancellationToken),entry.Sha256,StringComparison.OrdinalIgnoreCase))return new(false,$"The backed-up file {entry.Path} is missing or damaged.",manifest.SchemaVersion,header.CreatedUtc);}
            // The number of entries under attachments/ must equal the manifest's attachment count.
            // An extra file added to the archive fails verification even when every listed file
            // matched.
            if(zip.Entries.Count(x=>x.FullName.StartsWith("attachments/",StringComparison.Ordinal))!=manifest.Attachments.Count)return new(false,"The backup holds files its contents list does not name.",manifest.SchemaVersion,header.CreatedUtc);
        }
        catch(Exception ex) when(ex is InvalidDataException or IOException or System.Text.Json.JsonException or FormatException or NotSupportedException){return new(false,"The backup file is damaged or is not a NorvoVan backup.",0,default);}
        // The creation time is shown converted to local time, as day/month/year with a 24-hour
        // clock.
        return new(true,$"Backup verified: created {header.CreatedUtc.ToLocalTime():dd/MM/yyyy HH:mm}, {manifest.Attachments.Count} attachment(s).",manifest.SchemaVersion,header.CreatedUtc);
    }
}
