/*
 * Defines the records for a backup archive: a header carrying the wrapped workspace key, per-file
 * entries with length and SHA-256, and a manifest with schema, database hash, attachments and an
 * integrity MAC.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using NorvoVan.Core;

namespace NorvoVan.Infrastructure;
public sealed record BackupHeader(string Product, int FormatVersion, DateTimeOffset CreatedUtc, WrappedWorkspaceKey WrappedKey);
public sealed record BackupFileEntry(string Path, long Length, string Sha256);
public sealed record BackupManifest(int FormatVersion,int SchemaVersion,string DatabaseSha256,IReadOnlyList<BackupFileEntry> Attachments,string IntegrityMac,BackupFileEntry? Licence=null);
