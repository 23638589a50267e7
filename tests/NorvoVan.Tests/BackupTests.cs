using System.Security.Cryptography;
using NorvoVan.Core;
using NorvoVan.Infrastructure;
using Xunit;

namespace NorvoVan.Tests;

public class BackupTests
{
    /// <summary>A Recovery Key in the form RecoveryKeyService.GenerateAndRetainAsync shows (its DPAPI retention is Windows-only).</summary>
    static string RecoveryKey() => string.Join('-', Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).Chunk(4).Select(x => new string(x)));

    static async Task<byte[]> ReadAttachment(Office office, Guid id) { using var copy = new MemoryStream(); await office.Attachments.DecryptAsync(id, copy); return copy.ToArray(); }

    [Fact]
    public async Task BackupVerifiesAndRestoresTheWorkspace()
    {
        using var office = await new Office().OpenAsync();
        var backups = new BackupService(office.Paths, office.Keys, office.Clock);
        var customer = await office.Customers.CreateAsync(new CustomerDraft(AccountKind.Individual, "Grace Hopper", null, "Grace", "Hopper", "grace@example.com"));
        var attachment = await office.Attachments.EncryptAsync(new MemoryStream("receipt image"u8.ToArray()));
        var folder = Path.Combine(office.Paths.Root, "Backup folder");
        var key = RecoveryKey();
        await office.Security.SaveConfigurationAsync(true, folder, true, 7);

        var path = await backups.CreateAsync(folder, key);
        await office.Security.MarkBackupSuccessfulAsync();

        var verified = await backups.VerifyAsync(path, key);
        Assert.True(verified.IsValid, verified.Message);
        Assert.Equal(17, verified.SchemaVersion);
        var status = await office.Security.GetStatusAsync();
        Assert.Equal((office.Clock.UtcNow, office.Clock.UtcNow.AddDays(1)), (status.LastSuccessfulBackup, status.NextBackupDue));

        await office.Customers.UpdateAsync(customer, new CustomerDraft(AccountKind.Individual, "Changed Name", null, "Changed", "Name", "grace@example.com"));
        File.Delete(Path.Combine(office.Paths.AttachmentsDirectory, attachment.ToString("N") + ".sloa"));

        await backups.RestoreAsync(path, key, allowWithoutSafetyBackup: true);

        Assert.Equal("Grace Hopper", (await office.Customers.GetAsync(customer)).DisplayName);
        Assert.Equal("receipt image"u8.ToArray(), await ReadAttachment(office, attachment));
    }

    [Fact]
    public async Task DamagedOrWronglyKeyedBackupsAreRefusedAndRetentionKeepsTheNewest()
    {
        using var office = await new Office().OpenAsync();
        var backups = new BackupService(office.Paths, office.Keys, office.Clock);
        var customer = await office.Customers.CreateAsync(new CustomerDraft(AccountKind.Individual, "Alan Turing", null, "Alan", "Turing"));
        var folder = Path.Combine(office.Paths.Root, "Backups kept");
        var key = RecoveryKey();
        await office.Security.SaveConfigurationAsync(true, folder, true, 2);
        var paths = new List<string>();
        for (var i = 0; i < 3; i++) { paths.Add(await backups.CreateAsync(folder, key)); office.Clock.UtcNow = office.Clock.UtcNow.AddMinutes(1); }
        Assert.Equal(paths.Skip(1).Order(), Directory.GetFiles(folder, "*.slo-backup").Order());

        var wrongKey = await backups.VerifyAsync(paths[2], RecoveryKey());
        Assert.False(wrongKey.IsValid);
        Assert.Contains("Recovery Key is incorrect", wrongKey.Message);

        var damaged = Path.Combine(office.Paths.Root, "damaged.slo-backup");
        var bytes = await File.ReadAllBytesAsync(paths[2]);
        bytes[bytes.Length / 2] ^= 0xFF;
        await File.WriteAllBytesAsync(damaged, bytes);
        Assert.False((await backups.VerifyAsync(damaged, key)).IsValid);

        await office.Customers.UpdateAsync(customer, new CustomerDraft(AccountKind.Individual, "Kept Name", null, "Kept", "Name"));
        await Assert.ThrowsAsync<InvalidDataException>(() => backups.RestoreAsync(damaged, key, allowWithoutSafetyBackup: true));
        await Assert.ThrowsAsync<InvalidDataException>(() => backups.RestoreAsync(paths[2], RecoveryKey(), allowWithoutSafetyBackup: true));
        Assert.Equal("Kept Name", (await office.Customers.GetAsync(customer)).DisplayName);

        // A restore into another workspace that fails part-way leaves that workspace's database, key and attachments as they were.
        var licence = Path.Combine(office.Paths.SecurityDirectory, "Licensing", "entitlement.signed.json");
        Directory.CreateDirectory(Path.GetDirectoryName(licence)!);
        await File.WriteAllTextAsync(licence, "{}");
        var withLicence = await backups.CreateAsync(folder, key);
        using var other = await new Office().OpenAsync();
        var ada = await other.Customers.CreateAsync(new CustomerDraft(AccountKind.Individual, "Ada Lovelace", null, "Ada", "Lovelace"));
        var restore = new BackupService(other.Paths, other.Keys, other.Clock);
        var stray = other.Paths.AttachmentsDirectory + ".restore-safety-owned";
        await File.WriteAllTextAsync(stray, "");
        await Assert.ThrowsAnyAsync<IOException>(() => restore.RestoreAsync(withLicence, key, allowWithoutSafetyBackup: true));
        Assert.Equal("Ada Lovelace", (await other.Customers.GetAsync(ada))!.DisplayName);
        File.Delete(stray);
        Directory.CreateDirectory(Path.Combine(other.Paths.SecurityDirectory, "Licensing", "entitlement.signed.json"));
        await Assert.ThrowsAnyAsync<UnauthorizedAccessException>(() => restore.RestoreAsync(withLicence, key, allowWithoutSafetyBackup: true));
        Assert.Equal("Ada Lovelace", (await other.Customers.GetAsync(ada))!.DisplayName);

        var last = office.Clock.UtcNow;
        Assert.True(BackupService.IsAutomaticBackupDue(last, null));
        Assert.False(BackupService.IsAutomaticBackupDue(last.AddHours(23).AddMinutes(59), last));
        Assert.True(BackupService.IsAutomaticBackupDue(last.AddDays(1), last));
    }
}
