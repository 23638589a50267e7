/*
 * Checks the encrypted workspace database and the contact normalization rules. The storage tests
 * tell an encrypted file from a plain one by comparing its first bytes with the plain SQLite
 * header. They rerun initialization to show it keeps an existing workspace, convert a plain
 * database while keeping its rows, and refuse a different key. The last test is pure and runs
 * without a workspace.
 */
using Microsoft.Data.Sqlite;
using NorvoVan.Core;
using NorvoVan.Infrastructure;
using Xunit;

namespace NorvoVan.Tests;

public class WorkspaceStorageTests
{
    [Fact]
    public async Task NewWorkspaceIsEncryptedAtCurrentSchemaAndReopensUnchanged()
    {
        using var w = await new Workspace().OpenAsync();
        Assert.Equal(17, await w.Repository.GetSchemaVersionAsync());
        // A plain SQLite file begins with this 15-byte header text; its absence shows the file is
        // encrypted.
        Assert.False((await File.ReadAllBytesAsync(w.Paths.DatabasePath)).AsSpan(0, 15).SequenceEqual("SQLite format 3"u8));
        var before = await w.Repository.GetWorkspaceAsync();

        // Running initialization a second time must keep the workspace id and the schema version.
        await w.Repository.InitializeAsync();

        var after = await w.Repository.GetWorkspaceAsync();
        Assert.Equal(before.WorkspaceId, after.WorkspaceId);
        Assert.Equal(17, await w.Repository.GetSchemaVersionAsync());
        Assert.Equal(WorkspaceHealth.Healthy, await w.Database.CheckIntegrityAsync());
    }

    [Fact]
    public async Task PlaintextDatabaseIsEncryptedWhenOpened()
    {
        using var w = new Workspace();
        // Prepares the native SQLite provider before the raw connection below is opened.
        EncryptedDatabaseEngine.InitializeNativeProvider();
        await using (var plain = new SqliteConnection($"Data Source={w.Paths.DatabasePath}"))
        {
            await plain.OpenAsync();
            await using var create = plain.CreateCommand();
            // Creates an empty schema_migrations table plus a table the schema does not define, so
            // the test can show initialization keeps foreign rows while migrating to version 17.
            create.CommandText = "CREATE TABLE schema_migrations(version INTEGER PRIMARY KEY, applied_utc TEXT NOT NULL); CREATE TABLE legacy_notes(text TEXT); INSERT INTO legacy_notes VALUES('kept');";
            await create.ExecuteNonQueryAsync();
        }
        // Releases the pooled handle on the plain file so that initialization can rewrite it.
        SqliteConnection.ClearAllPools();

        await w.Repository.InitializeAsync();

        Assert.False((await File.ReadAllBytesAsync(w.Paths.DatabasePath)).AsSpan(0, 15).SequenceEqual("SQLite format 3"u8));
        await using var c = await w.Database.OpenAsync();
        await using var read = c.CreateCommand();
        read.CommandText = "SELECT text FROM legacy_notes";
        // The pre-existing row survives both encryption and migration.
        Assert.Equal("kept", await read.ExecuteScalarAsync());
        Assert.Equal(17, await w.Repository.GetSchemaVersionAsync());
    }

    [Fact]
    public async Task WrongKeyCannotOpenTheWorkspace()
    {
        using var w = await new Workspace().OpenAsync();
        // A new TestKeys holds a different random key, so this engine cannot read the file.
        var stranger = new EncryptedDatabaseEngine(w.Paths, new TestKeys(), w.Clock);
        Assert.Equal(WorkspaceHealth.RecoveryRequired, await stranger.CheckIntegrityAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => stranger.OpenAsync());
    }

    [Fact]
    public void ContactValuesCompareInCanonicalForm()
    {
        // Emails compare after trimming and lower-casing.
        Assert.Equal(CustomerNormalization.Email(" Jane.Smith@Example.co.uk ").Canonical, CustomerNormalization.Email("jane.smith@example.co.uk").Canonical);
        // A domain with no dot suffix is flagged invalid, text without '@' gets no canonical form,
        // and a null email is not flagged invalid.
        Assert.Equal(ValidationState.InvalidFormat, CustomerNormalization.Email("jane.smith@example").Validation);
        Assert.Null(CustomerNormalization.Email("not an email").Canonical);
        Assert.NotEqual(ValidationState.InvalidFormat, CustomerNormalization.Email(null).Validation);

        // The +44 and (0) prefix collapse to a single leading 0 and punctuation is dropped. The
        // international and national spellings therefore share one canonical value, classified as
        // a UK mobile.
        var mobile = CustomerNormalization.Phone("+44 (0)7700 900-123");
        Assert.Equal(("07700900123", ValidationState.ValidFormat, "UkMobile"), (mobile.Canonical, mobile.Validation, mobile.Classification));
        Assert.Equal(mobile.Canonical, CustomerNormalization.Phone("07700 900123").Canonical);
        Assert.Equal("UkLandline", CustomerNormalization.Phone("020 7946 0958").Classification);
        // Numbers from other countries keep their country code, with the plus sign written as 00.
        Assert.Equal("0033123456789", CustomerNormalization.Phone("+33 1 23 45 67 89").Canonical);
        Assert.Equal(ValidationState.InvalidFormat, CustomerNormalization.Phone("call me").Validation);

        // Padding is trimmed and letters are upper-cased. The display form gets a space before the
        // last three characters and the canonical form has none.
        var postcode = CustomerNormalization.Postcode(" sw1a1aa ");
        Assert.Equal(("SW1A 1AA", "SW1A1AA", ValidationState.ValidFormat), (postcode.Display, postcode.Canonical, postcode.Validation));
        Assert.Equal(ValidationState.InvalidFormat, CustomerNormalization.Postcode("12345").Validation);

        Assert.Equal("example.co.uk", CustomerNormalization.Website("WWW.Example.co.uk/about").Classification);
        // Names compare lower-cased, with '&' read as 'and' and punctuation and extra spaces
        // removed.
        Assert.Equal("smith and sons ltd", CustomerNormalization.ComparisonName("  Smith & Sons, Ltd. "));
    }
}
