/*
 * Creates, keeps and uses a recovery key that wraps the workspace key for backup.
 * GenerateAndRetainAsync makes 32 random bytes, shows them as sixteen dash-separated hex groups
 * and stores that text through DPAPI protection for GetRetainedAsync. WrapWorkspaceKeyAsync and
 * UnwrapWorkspaceKey turn the text into an AES-GCM key with PBKDF2-SHA256 and encrypt or decrypt
 * the workspace key with it.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using NorvoVan.Core;

namespace NorvoVan.Infrastructure;

/// <summary>
/// Salt, nonce, ciphertext and tag are base64 text, and UnwrapWorkspaceKey accepts only Version 1.
/// </summary>
public sealed record WrappedWorkspaceKey(int Version, string Salt, string Nonce, string Ciphertext, string Tag);

[SupportedOSPlatform("windows")]
public sealed class RecoveryKeyService
{
    /// <summary>
    /// The iteration count is not stored in WrappedWorkspaceKey, so changing it stops existing
    /// wrapped keys from unwrapping.
    /// </summary>
    public const int Iterations = 600_000;
    private LocalPaths paths; private IWorkspaceKeyProvider workspaceKeys;
    public RecoveryKeyService(LocalPaths paths, IWorkspaceKeyProvider workspaceKeys)
    {
        this.paths = paths;
        this.workspaceKeys = workspaceKeys;
    }

    public async Task<string> GenerateAndRetainAsync(CancellationToken cancellationToken = default)
    {
        var raw = RandomNumberGenerator.GetBytes(32);
        // 64 hex digits split into 16 groups of 4, such as "ABCD-EF01-…", 79 characters in all.
        var displayed = Format(raw);
        try
        {
            var protectedBytes = DpapiProtection.Protect(Encoding.UTF8.GetBytes(displayed));
            await AtomicFile.WriteAsync(paths.ProtectedRecoveryKeyPath, protectedBytes, cancellationToken);
            CryptographicOperations.ZeroMemory(protectedBytes);
            return displayed;
        }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }
    public async Task<string?> GetRetainedAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(paths.ProtectedRecoveryKeyPath)) return null;
        var b = DpapiProtection.Unprotect(await File.ReadAllBytesAsync(paths.ProtectedRecoveryKeyPath, cancellationToken));
        try { return Encoding.UTF8.GetString(b); } finally { CryptographicOperations.ZeroMemory(b); }
    }
    public async Task<WrappedWorkspaceKey> WrapWorkspaceKeyAsync(string recoveryKey, CancellationToken cancellationToken = default)
    {
        var key = await workspaceKeys.GetOrCreateAsync(cancellationToken);
        // A fresh salt and nonce for each wrap mean that wrapping the same key twice gives
        // different ciphertexts.
        var salt = RandomNumberGenerator.GetBytes(16); var nonce = RandomNumberGenerator.GetBytes(12);
        var derived = DeriveRecovery(recoveryKey, salt);
        var cipher = new byte[key.Length]; var tag = new byte[16];
        try
        {
            using var aes = new AesGcm(derived, 16);
            // The fixed associated data binds the ciphertext to this use, and UnwrapWorkspaceKey
            // must pass the same bytes.
            aes.Encrypt(nonce, key, cipher, tag, "SLO-BACKUP-WORKSPACE-KEY|v1"u8);
            return new(1, Convert.ToBase64String(salt), Convert.ToBase64String(nonce), Convert.ToBase64String(cipher), Convert.ToBase64String(tag));
        }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(derived); }
    }
    public static byte[] UnwrapWorkspaceKey(string recoveryKey, WrappedWorkspaceKey wrapped)
    {
        if (wrapped.Version != 1) throw new InvalidDataException("Unsupported recovery wrapping version.");
        var salt=Convert.FromBase64String(wrapped.Salt); var nonce=Convert.FromBase64String(wrapped.Nonce);
        var cipher=Convert.FromBase64String(wrapped.Ciphertext); var tag=Convert.FromBase64String(wrapped.Tag);
        var derived=DeriveRecovery(recoveryKey,salt); var clear=new byte[cipher.Length];
        // A wrong recovery key or any altered field fails the tag check. On success the returned
        // bytes are the workspace key, and the caller owns them.
        try { using var aes=new AesGcm(derived,16); aes.Decrypt(nonce,cipher,tag,clear,"SLO-BACKUP-WORKSPACE-KEY|v1"u8); return clear; }
        catch(CryptographicException) { CryptographicOperations.ZeroMemory(clear); throw new InvalidDataException("The Recovery Key is incorrect or the backup key data is damaged."); }
        finally { CryptographicOperations.ZeroMemory(derived); }
    }
    private static byte[] DeriveRecovery(string displayed, byte[] salt)
    {
        // Dashes are removed and case is folded, so "abcd-ef01…" and "ABCDEF01…" derive the same
        // key.
        var normalized = displayed.Replace("-", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        return Rfc2898DeriveBytes.Pbkdf2(Encoding.ASCII.GetBytes(normalized), salt, Iterations, HashAlgorithmName.SHA256, 32);
    }
    private static string Format(byte[] raw)
    {
        var hex = Convert.ToHexString(raw); return string.Join('-', Enumerable.Range(0,16).Select(i=>hex.Substring(i*4,4)));
    }
}
