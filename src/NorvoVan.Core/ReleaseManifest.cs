/*
 * Declares the release-manifest payload fields and a signed envelope that carries a key
 * identifier, the payload as a string, and its signature.
 */
namespace NorvoVan.Core;

/// <summary>Exact signed release-manifest contract.</summary>
public sealed record ReleaseManifestPayload(
    string ReleaseId,
    string Version,
    DateOnly ReleaseDate,
    UpdateClassification Classification,
    string MinimumCurrentVersion,
    DateOnly FeatureGenerationDate,
    string PackageUri,
    long PackageSize,
    string Sha256,
    string ReleaseNotes,
    int TargetSchemaVersion,
    ReleaseChannel Channel);

public sealed record SignedReleaseManifest(
    string KeyId,
    string Payload,
    string Signature);
