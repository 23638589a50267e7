/*
 * Checks ECDSA-signed entitlement documents and drives licensing from them. EntitlementVerifier
 * picks a trusted public key by the document's key id, verifies the signature over the payload
 * bytes, and only then deserializes them; Sign builds the matching document. SignedLicenceService
 * activates, refreshes and deactivates through the licence API, verifies each returned entitlement
 * before caching the signed document on disk, and keeps the activation token, masked key and
 * installation id in the secret store. Every read reloads and re-verifies the cached file. A bad
 * signature surfaces as CryptographicException, which the entitlement check and the view turn into
 * a denial or a warning.
 */
using NorvoVan.Core;
using System.Security.Cryptography;
using System.Text.Json;
namespace NorvoVan.Infrastructure;
public sealed class EntitlementVerifier
{
 /// <summary>
 /// Sign and Verify share these Web defaults (camelCase names, case-insensitive reading) so that
 /// payloads written by one are read by the other.
 /// </summary>
 private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 /// <summary>
 /// Maps each key id to a DER SubjectPublicKeyInfo public key.
 /// </summary>
 private IReadOnlyDictionary<string,byte[]> Keys;
 public EntitlementVerifier(IReadOnlyDictionary<string,byte[]> trustedPublicKeys){Keys=trustedPublicKeys;}
 public SignedEntitlementPayload Verify(SignedEntitlementDocument document)
 {
  if(!Keys.TryGetValue(document.KeyId,out var public_key))throw new CryptographicException("Unknown entitlement signing key.");
  // Payload carries the exact signed bytes, so verification never depends on re-serializing the
  // object.
  byte[] data=Convert.FromBase64String(document.Payload),signature=Convert.FromBase64String(document.Signature);
  using var ecdsa=ECDsa.Create(); ecdsa.ImportSubjectPublicKeyInfo(public_key,out _);
  if(!ecdsa.VerifyData(data,signature,HashAlgorithmName.SHA256))throw new CryptographicException("Entitlement signature is invalid.");
  // Deserialization happens only after the signature passes; a JSON null payload is rejected as
  // invalid.
  return JsonSerializer.Deserialize<SignedEntitlementPayload>(data,Json) ?? throw new CryptographicException("Entitlement payload is invalid.");
 }
 public static SignedEntitlementDocument Sign(SignedEntitlementPayload payload,string keyId,ECDsa privateKey)
 {
  var data=JsonSerializer.SerializeToUtf8Bytes(payload,Json);
  var signature=privateKey.SignData(data,HashAlgorithmName.SHA256);
  return new(keyId,Convert.ToBase64String(data),Convert.ToBase64String(signature));
 }
}
public sealed class SignedLicenceService:ILicenceService,IAddonEntitlementProvider
{
 private const string Token="licence.activation-token", Installation="licence.installation-id", Masked="licence.masked-key";
 private LocalPaths Paths; private ISecretStore Secrets; private ILicenceApi Api; private EntitlementVerifier Verifier; private IClock Clock;
 public SignedLicenceService(LocalPaths paths,ISecretStore secrets,ILicenceApi api,EntitlementVerifier verifier,IClock clock){Paths=paths;Secrets=secrets;Api=api;Verifier=verifier;Clock=clock;}
 private string CachePath=>Path.Combine(Paths.SecurityDirectory,"Licensing","entitlement.signed.json");
 public async Task<LicenceApiResult> ActivateAsync(string key,CancellationToken ct=default)
 {
  if(string.IsNullOrWhiteSpace(key))return new(false,"KEY_REQUIRED",null,null);
  string installation=await InstallationId(ct);
  LicenceApiResult result;
  // The key is trimmed and upper-cased before sending. Any exception from the API is reported as
  // needing internet, and nothing is stored.
  try{result=await Api.ActivateAsync(new(key.Trim().ToUpperInvariant(),installation,AddonManager.OfficeVersion.ToString()),ct);}
  catch{return new(false,"FIRST_ACTIVATION_NEEDS_INTERNET",null,null);}
  // Failed or incomplete results are returned unchanged without touching local state.
  if(!result.Success || result.Entitlement is null || string.IsNullOrEmpty(result.ActivationToken))return result;
  // The entitlement is verified before anything is written, so a rejected signature leaves both
  // the cache and the token untouched.
  SignedEntitlementPayload payload;try{payload=Verifier.Verify(result.Entitlement);}catch(CryptographicException){return new(false,"ENTITLEMENT_INVALID",null,null);}await Store(result.Entitlement,ct); await Secrets.StoreAsync(Token,result.ActivationToken,ct);
  // Keeps only the last four characters, e.g. " abcd-12xy " becomes "•••• 12XY"; shorter keys are
  // shown whole.
  await Secrets.StoreAsync(Masked,"•••• "+key.Trim()[^Math.Min(4,key.Trim().Length)..].ToUpperInvariant(),ct);
  await Audit("LICENCE_ACTIVATED",payload,ct);
  return result;
 }
 public async Task<LicenceApiResult> RefreshAsync(CancellationToken ct=default)
 {
  var current=await Load(ct);
  if(current is null)return new(false,"NOT_ACTIVATED",null,null);
  var token=await Secrets.RetrieveAsync(Token,ct);
  if(token is null)return new(false,"NOT_ACTIVATED",null,null);
  try
  {
   var result=await Api.RefreshAsync(new(current.LicenceId,await InstallationId(ct),token,current.Generation),ct);
   if(result.Success && result.Entitlement is not null)
   {
    // If verification throws, Store is skipped and the catch below keeps the old cache.
    var next=Verifier.Verify(result.Entitlement); await Store(result.Entitlement,ct); await Audit("LICENCE_REFRESHED",next,ct);
    if(next.Generation!=current.Generation)await Audit("ENTITLEMENT_CHANGED",next,ct);
   }
   return result;
  }
  catch{await Audit("LICENCE_REFRESH_FAILED_SAFE",current,ct);return new(false,"REFRESH_FAILED_SAFE",null,null);}
 }
 public async Task<LicenceApiResult> DeactivateAsync(CancellationToken ct=default)
 {
  var p=await Load(ct); var token=await Secrets.RetrieveAsync(Token,ct);
  if(p is null||token is null)return new(false,"NOT_ACTIVATED",null,null);
  try
  {
   var r=await Api.DeactivateAsync(new(p.LicenceId,await InstallationId(ct),token),ct);
   // Audit runs before the cache is deleted because it needs the payload; the installation id and
   // masked key remain stored.
   if(r.Success){await Audit("DEVICE_DEACTIVATED",p,ct);await Secrets.DeleteAsync(Token,ct);if(File.Exists(CachePath))File.Delete(CachePath);}
   return r;
  }
  catch{return new(false,"DEACTIVATION_NEEDS_INTERNET",null,null);}
 }
 public async Task<bool> IsEntitledAsync(string entitlementKey,CancellationToken ct=default)
 {
  try
  {
   var p=await Load(ct);
   // Needs valid standing, an exact product id match and non-None ownership, plus either perpetual
   // ownership or an EntitledUntil on or after today's UTC date; a term product with no end date
   // is not entitled.
   return p is not null && p.Standing==LicenceStanding.Valid &&
    p.Products.Any(x=>x.ProductId==entitlementKey && x.Ownership!=ProductOwnership.None &&
     (x.Ownership==ProductOwnership.Perpetual || (x.EntitledUntil is {} until && until>=DateOnly.FromDateTime(Clock.UtcNow.Date))));
  }catch(CryptographicException){return false;}
 }
 public Task<bool> OwnsCoreAsync(CancellationToken ct=default)=>IsEntitledAsync("weltalia.office.core",ct);
 public async Task<bool> IsReleaseEligibleAsync(ReleaseKind kind,DateOnly releaseDate,CancellationToken ct=default)
 {
  var p=await Load(ct);
  if(p is null || !await OwnsCoreAsync(ct))return false;
  // Critical security releases need only core ownership, whatever the update coverage.
  if(kind==ReleaseKind.CriticalSecurity)return true;
  // A release dated the same day as FeatureUpdatesUntil still counts as eligible.
  return p.UpdatesMode==UpdateCoverageMode.Lifetime || p.FeatureUpdatesUntil is {} until && until>=releaseDate;
 }
 public async Task<LicenceView> GetViewAsync(CancellationToken ct=default)
 {
  try
  {
   var p=await Load(ct);
   if(p is null)return new("Not activated","","Not owned","Not available",new Dictionary<string,string>(),false,false,"Enter a licence key to activate Office.");
   // Throws if the payload lists a product id twice.
   var owned=p.Products.ToDictionary(x=>x.ProductId,x=>x.Ownership==ProductOwnership.None?"Not owned":"Owned");
   string updates=p.UpdatesMode==UpdateCoverageMode.Lifetime?"Lifetime updates":p.FeatureUpdatesUntil is {} u?$"Updates included until {u:dd MMMM yyyy}":"Optional updates plan not currently active. Your installed version will continue working.";
   string state=p.Standing==LicenceStanding.Valid?"Activated":"Licence needs attention";
   // Core ownership is shown on its own and the remaining products form the add-on map. "••••" is
   // used when no masked key is stored.
   return new(state,await Secrets.RetrieveAsync(Masked,ct)??"••••",owned.GetValueOrDefault("weltalia.office.core","Not owned"),updates,owned.Where(x=>x.Key!="weltalia.office.core").ToDictionary(),true,true,p.Standing==LicenceStanding.Valid?"Your installed version continues working offline.":"Office couldn't verify this licence information. Your data and exports remain safe.");
  }catch(CryptographicException){return new("Licence needs attention","••••","Data access remains available","Unknown",new Dictionary<string,string>(),true,false,"Office couldn't verify this licence information. Try Licence Refresh or enter the licence key again.");}
 }
 /// <summary>
 /// Each call re-verifies the file; a null document is raised as CryptographicException so that
 /// callers' signature handling applies.
 /// </summary>
 private async Task<SignedEntitlementPayload?> Load(CancellationToken ct){if(!File.Exists(CachePath))return null;var doc=JsonSerializer.Deserialize<SignedEntitlementDocument>(await File.ReadAllTextAsync(CachePath,ct))??throw new CryptographicException();return Verifier.Verify(doc);}
 private async Task Store(SignedEntitlementDocument doc,CancellationToken ct){Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);await File.WriteAllTextAsync(CachePath,JsonSerializer.Serialize(doc),ct);}
 private async Task Audit(string type,SignedEntitlementPayload payload,CancellationToken ct)
 {var p=Path.Combine(Paths.LogsDirectory,"licence-audit.jsonl");Directory.CreateDirectory(Paths.LogsDirectory);var line=JsonSerializer.Serialize(new{At=Clock.UtcNow,Type=type,LicenceId=payload.LicenceId[^Math.Min(4,payload.LicenceId.Length)..],payload.Generation})+Environment.NewLine;await File.AppendAllTextAsync(p,line,ct);}
 /// <summary>
 /// Created lazily on first use as 32 hex digits without hyphens, then reused from the secret
 /// store.
 /// </summary>
 private async Task<string> InstallationId(CancellationToken ct){var id=await Secrets.RetrieveAsync(Installation,ct);if(id is not null)return id;id=Guid.NewGuid().ToString("N");await Secrets.StoreAsync(Installation,id,ct);return id;}
}
