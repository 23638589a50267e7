/*
 * Checks release manifests signed with ECDSA over SHA-256 and produces signed ones. Verify picks a
 * public key by the manifest's KeyId, checks the signature over the raw Base64-decoded payload
 * bytes, and only then deserializes them. Sign builds the same three-part envelope from a payload,
 * a key id and a private key.
 */
using System.Security.Cryptography;
using System.Text.Json;
using NorvoVan.Core;
namespace NorvoVan.Infrastructure;
public sealed class ReleaseManifestVerifier{private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);private readonly IReadOnlyDictionary<string,byte[]> trusted;
public ReleaseManifestVerifier(IReadOnlyDictionary<string,byte[]> trustedKeys){trusted=trustedKeys;}
/// <summary>
/// An unlisted KeyId is rejected before any decoding or signature work, so only keys in the
/// injected dictionary can vouch for a payload.
/// </summary>
public ReleaseManifestPayload Verify(SignedReleaseManifest document){if(!trusted.TryGetValue(document.KeyId,out var publicKey))throw new CryptographicException("Unknown release signing key.");
var payload=Convert.FromBase64String(document.Payload);using var key=ECDsa.Create();key.ImportSubjectPublicKeyInfo(publicKey,out _);if(!key.VerifyData(payload,Convert.FromBase64String(document.Signature),HashAlgorithmName.SHA256))throw new CryptographicException("Release manifest signature is invalid.");return JsonSerializer.Deserialize<ReleaseManifestPayload>(payload,Json)??throw new CryptographicException("Release manifest is invalid.");}
/// <summary>
/// The payload is serialized once with the same web JSON options Verify uses, and those exact bytes
/// are both signed and Base64-encoded.
/// </summary>
public static SignedReleaseManifest Sign(ReleaseManifestPayload payload,string keyId,ECDsa key){var bytes=JsonSerializer.SerializeToUtf8Bytes(payload,Json);return new SignedReleaseManifest(keyId,Convert.ToBase64String(bytes),Convert.ToBase64String(key.SignData(bytes,HashAlgorithmName.SHA256)));}}
