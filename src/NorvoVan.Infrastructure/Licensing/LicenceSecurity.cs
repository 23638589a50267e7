/*
 * Declares an immutable licence definition; generation defaults to 1 and standing defaults to
 * valid unless given.
 */
using NorvoVan.Core;
using System.Security.Cryptography;
namespace NorvoVan.Infrastructure;
public sealed record DevelopmentLicenceDefinition(string LicenceId,string KeyHash,string CustomerReference,List<ProductEntitlement> Products,UpdateCoverageMode UpdatesMode,DateOnly? UpdatesUntil,int MaxActivations,int Generation=1,LicenceStanding Standing=LicenceStanding.Valid);
