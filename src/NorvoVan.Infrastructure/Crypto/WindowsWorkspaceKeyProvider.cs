/*
 * Keeps the workspace key and named string secrets on disk, protected with Windows DPAPI for the
 * current user, and writes every file through AtomicFile so readers see the old file or the new
 * one, never a partial one. The key provider runs create and replace through one semaphore.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using NorvoVan.Core;

namespace NorvoVan.Infrastructure;

/// <summary>The 32-byte workspace key, kept DPAPI-protected for the current Windows user at <see cref="LocalPaths.ProtectedWorkspaceKeyPath"/>.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsWorkspaceKeyProvider : IWorkspaceKeyProvider
{
    private readonly LocalPaths paths;
    /// <summary>
    /// A single permit is shared by GetOrCreateAsync and StoreAsync, so two first callers cannot
    /// both find no file and write different keys.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public WindowsWorkspaceKeyProvider(LocalPaths paths) => this.paths = paths;

    /// <summary>Creates the key once; every call returns a fresh copy, which the caller zeroes.</summary>
    public async Task<byte[]> GetOrCreateAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            if (File.Exists(paths.ProtectedWorkspaceKeyPath))
                return DpapiProtection.Unprotect(await File.ReadAllBytesAsync(paths.ProtectedWorkspaceKeyPath, cancellationToken));
            // The new key is persisted before it is returned; if the write throws, no caller
            // receives an unsaved key.
            var key = RandomNumberGenerator.GetBytes(32);
            await WriteAsync(key, cancellationToken);
            return key;
        }
        finally { gate.Release(); }
    }

    /// <summary>Replaces the key, as a restore does when it installs the backup's key.</summary>
    public async Task StoreAsync(ReadOnlyMemory<byte> key, CancellationToken cancellationToken = default)
    {
        // The length is checked before waiting on the gate, so a wrong-sized key fails at once.
        if (key.Length != 32) throw new ArgumentException("The workspace key must be 32 bytes.", nameof(key));
        await gate.WaitAsync(cancellationToken);
        try { await WriteAsync(key.ToArray(), cancellationToken); }
        finally { gate.Release(); }
    }

    private async Task WriteAsync(byte[] key, CancellationToken cancellationToken)
    {
        var protectedBytes = DpapiProtection.Protect(key);
        await AtomicFile.WriteAsync(paths.ProtectedWorkspaceKeyPath, protectedBytes, cancellationToken);
    }
}

/// <summary>String secrets by key (licence tokens, the mailbox password), each DPAPI-protected in its own file under Security\Secrets.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSecretStore : ISecretStore
{
    private readonly LocalPaths paths;

    public WindowsSecretStore(LocalPaths paths) => this.paths = paths;

    public async Task StoreAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        var clear = System.Text.Encoding.UTF8.GetBytes(value);
        // The plaintext buffer is zeroed whether the write succeeds or throws.
        try { await AtomicFile.WriteAsync(PathFor(key), DpapiProtection.Protect(clear), cancellationToken); }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }

    public async Task<string?> RetrieveAsync(string key, CancellationToken cancellationToken = default)
    {
        var path = PathFor(key);
        if (!File.Exists(path)) return null;
        var clear = DpapiProtection.Unprotect(await File.ReadAllBytesAsync(path, cancellationToken));
        try { return System.Text.Encoding.UTF8.GetString(clear); }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }

    /// <summary>
    /// File.Delete does not throw for a missing file, so deleting an unknown name does nothing,
    /// provided the Secrets directory exists.
    /// </summary>
    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        File.Delete(PathFor(key));
        return Task.CompletedTask;
    }

    public Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default) => Task.FromResult(File.Exists(PathFor(key)));

    private string PathFor(string key)
    {
        // Null, empty or whitespace names are rejected here for all four operations.
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("A secret needs a name.", nameof(key));
        // Hashing turns any name into a 64-character uppercase hex file name, so separators or
        // invalid characters in a name never reach the path.
        var name = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)));
        return Path.Combine(paths.SecurityDirectory, "Secrets", name + ".dpapi");
    }
}
