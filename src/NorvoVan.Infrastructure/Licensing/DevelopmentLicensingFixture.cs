/*
 * Builds an in-process development licence server that is seeded with three fixed licences, each
 * reachable through one of the public key constants. Create first loads or makes a P-256 signing
 * key under the security directory, then hands that key and the licence definitions to
 * LocalDevelopmentLicenceServer. Licence A holds only the core product, with updates for a year.
 * Licence B adds a test product, but its update date is yesterday. Licence C adds the same test
 * product with lifetime update coverage.
 */
using System.Security.Cryptography;
using NorvoVan.Core;
namespace NorvoVan.Infrastructure;
public static class DevelopmentLicensingFixture
{
    public const string ActiveCoreKey="SLO-7KMR-3TXF-9WQH-6NPD",ExpiredAddonKey="SLO-4VJN-8RKC-2YMT-7QGX",LifetimeAddonKey="SLO-9HWF-5ZQP-3KRN-8VTC";
    public static LocalDevelopmentLicenceServer Create(LocalPaths paths)
    {
        var keyPath=Path.Combine(paths.SecurityDirectory,"Licensing","development-server-signing-key.pkcs8");Directory.CreateDirectory(Path.GetDirectoryName(keyPath)!);
        var signer=ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // An existing key file is imported and is never overwritten, so the public key stays the
        // same from run to run. The key is written only when the file is absent.
        if(File.Exists(keyPath))signer.ImportPkcs8PrivateKey(File.ReadAllBytes(keyPath),out _);else File.WriteAllBytes(keyPath,signer.ExportPkcs8PrivateKey());
        // Every entitlement in the fixture carries the date one month before today.
        var today=DateOnly.FromDateTime(DateTime.Today);var core=new ProductEntitlement("weltalia.office.core",ProductOwnership.Perpetual,today.AddMonths(-1),null);
        // Only the hashes of the key constants are stored, which is how the server looks keys up.
        var definitions=new[]{new DevelopmentLicenceDefinition("licence-a",LocalDevelopmentLicenceServer.HashKey(ActiveCoreKey),"development-a",[core],UpdateCoverageMode.Standard,today.AddYears(1),3,1,LicenceStanding.Valid),
        new DevelopmentLicenceDefinition("licence-b",LocalDevelopmentLicenceServer.HashKey(ExpiredAddonKey),"development-b",[core,new ProductEntitlement("development.test",ProductOwnership.Perpetual,today.AddMonths(-1),null)],UpdateCoverageMode.Standard,today.AddDays(-1),3,1,LicenceStanding.Valid),
        new DevelopmentLicenceDefinition("licence-c",LocalDevelopmentLicenceServer.HashKey(LifetimeAddonKey),"development-c",[core,new ProductEntitlement("development.test",ProductOwnership.Perpetual,today.AddMonths(-1),null)],UpdateCoverageMode.Lifetime,null,3,1,LicenceStanding.Valid)};
        return new LocalDevelopmentLicenceServer(definitions,signer);
    }
}
