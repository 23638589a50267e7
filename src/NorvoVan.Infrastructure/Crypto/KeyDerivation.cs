/*
 * Derives purpose-bound subkeys from a master secret with HKDF-SHA256, putting the purpose in a
 * versioned info string next to an optional salt.
 */
using System.Security.Cryptography;
using System.Text;

namespace NorvoVan.Infrastructure;
internal static class KeyDerivation
{
    public static byte[] Derive(ReadOnlySpan<byte> master, string purpose, int length = 32, ReadOnlySpan<byte> salt = default) => HKDF.DeriveKey(HashAlgorithmName.SHA256, master.ToArray(), length, salt.ToArray(), Encoding.UTF8.GetBytes("NorvoVan|" + purpose + "|v1"));
}
