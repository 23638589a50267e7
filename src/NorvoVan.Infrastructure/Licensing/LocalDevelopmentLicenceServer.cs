/*
 * Keeps licence state in memory and answers the licence API without a network. Activate finds a
 * definition by key hash and records the installation under that licence, up to its activation
 * limit. It then returns a signed entitlement payload and an activation token. Refresh and
 * Deactivate require the token, which is computed again from the licence id and installation id
 * instead of being stored. Grant changes a licence's products and raises its Generation for later
 * payloads. Setting Available to false makes the three API calls throw IOException.
 */
using System.Security.Cryptography;
using System.Text;
using NorvoVan.Core;
namespace NorvoVan.Infrastructure;
public sealed class LocalDevelopmentLicenceServer : ILicenceApi
{
    private readonly Dictionary<string, DevelopmentLicenceDefinition>licences;
    /// <summary>
    /// Maps licence id to the installation ids activated on it. A set is created the first time an
    /// installation activates on that licence.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>>activations=[];
    private readonly ECDsa signer;private readonly string keyId;
    public bool Available{get;set;}=true;public List<string>AuditEvents{get;}=[];
    public byte[]PublicKey=>signer.ExportSubjectPublicKeyInfo();
    public LocalDevelopmentLicenceServer(IEnumerable<DevelopmentLicenceDefinition>definitions,ECDsa signer,string keyId="phase11-development"){licences=definitions.ToDictionary(x=>x.LicenceId);this.signer=signer;this.keyId=keyId;}
    /// <summary>
    /// The key is trimmed and upper-cased before hashing, so " slo-7kmr-3txf-9wqh-6npd " hashes the
    /// same as ActiveCoreKey. The result is upper-case hex SHA-256.
    /// </summary>
    public static string HashKey(string key)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key.Trim().ToUpperInvariant())));
    /// <summary>
    /// An installation already in the set is issued again even at the limit. With a limit of 3 and
    /// three ids registered, a fourth id gets ACTIVATION_LIMIT while a repeat id succeeds.
    /// SingleOrDefault throws if two definitions share a hash.
    /// </summary>
    public Task<LicenceApiResult>ActivateAsync(LicenceActivationRequest r,CancellationToken ct=default){Ensure();var found=licences.Values.SingleOrDefault(x=>CryptographicOperations.FixedTimeEquals(Convert.FromHexString(x.KeyHash),Convert.FromHexString(HashKey(r.LicenceKey))));if(found is null)return Task.FromResult(new LicenceApiResult(false,"INVALID_KEY",null,null));var set=activations.GetValueOrDefault(found.LicenceId)??[];if(!set.Contains(r.InstallationId)&&set.Count>=found.MaxActivations)return Task.FromResult(new LicenceApiResult(false,"ACTIVATION_LIMIT",null,null));set.Add(r.InstallationId);activations[found.LicenceId]=set;AuditEvents.Add("ACTIVATED:"+found.LicenceId);return Task.FromResult(Issue(found,r.InstallationId));}
    /// <summary>
    /// All three checks must pass, so after Deactivate a correct token still gets NOT_ACTIVE.
    /// </summary>
    public Task<LicenceApiResult>RefreshAsync(LicenceRefreshRequest r,CancellationToken ct=default){Ensure();if(!licences.TryGetValue(r.LicenceId,out var found)||!ValidToken(r.LicenceId,r.InstallationId,r.ActivationToken)||!(activations.GetValueOrDefault(r.LicenceId)??[]).Contains(r.InstallationId))return Task.FromResult(new LicenceApiResult(false,"NOT_ACTIVE",null,null));return Task.FromResult(Issue(found,r.InstallationId));}
    /// <summary>
    /// Removal of an unregistered installation or unknown licence still returns DEACTIVATED.
    /// </summary>
    public Task<LicenceApiResult>DeactivateAsync(LicenceDeactivationRequest r,CancellationToken ct=default){Ensure();if(!ValidToken(r.LicenceId,r.InstallationId,r.ActivationToken))return Task.FromResult(new LicenceApiResult(false,"NOT_ACTIVE",null,null));(activations.GetValueOrDefault(r.LicenceId)??[]).Remove(r.InstallationId);return Task.FromResult(new LicenceApiResult(true,"DEACTIVATED",null,null));}
    /// <summary>
    /// Any entitlement with the same ProductId is replaced. An unknown licenceId throws
    /// KeyNotFoundException from the indexer.
    /// </summary>
    public void Grant(string licenceId,ProductEntitlement product){var found=licences[licenceId];found.Products.RemoveAll(x=>x.ProductId==product.ProductId);found.Products.Add(product);licences[licenceId]=found with {Generation=found.Generation+1};AuditEvents.Add("PRODUCT_GRANTED:"+licenceId+":"+product.ProductId);}
    private LicenceApiResult Issue(DevelopmentLicenceDefinition l,string installation){var p=new SignedEntitlementPayload(l.LicenceId,l.CustomerReference,l.Products,l.UpdatesMode,l.UpdatesUntil,l.Generation,l.MaxActivations,l.Standing,DateTimeOffset.UtcNow);return new LicenceApiResult(true,"OK",EntitlementVerifier.Sign(p,keyId,signer),TokenFor(l.LicenceId,installation));}
    /// <summary>
    /// The token is deterministic: every activation of the same pair yields the same value.
    /// </summary>
    private static string TokenFor(string licence,string installation)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{licence}|{installation}|phase11")));
    private static bool ValidToken(string licence,string installation,string token)=>CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(TokenFor(licence,installation)),Encoding.UTF8.GetBytes(token));
    /// <summary>
    /// Called first by each API method, before any state is read or changed.
    /// </summary>
    private void Ensure(){if(!Available)throw new IOException("Development licence service unavailable.");}
}
