/*
 * Stores the single business workspace in an encrypted SQLite database: its profile, VAT settings
 * and department switches, with an audit event for each change. InitializeAsync must run first; it
 * prepares directories and the encrypted database and seeds the workspace row when none exists.
 * Each other write opens a connection, begins a transaction, looks up the workspace id and upserts
 * rows. It then adds an audit row chained through AuditIntegrityService and commits. Reads assume
 * one workspace and take the first row.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorvoVan.Core;
namespace NorvoVan.Infrastructure;
/// <summary>
/// _database hands out every connection; _auditIntegrity supplies the sequence and MAC values that
/// each audit insert needs.
/// </summary>
public sealed class SqliteOfficeRepository:IOfficeRepository{private readonly LocalPaths paths;private readonly IClock clock;private readonly IPerformanceRecorder performance;private readonly EncryptedDatabaseEngine _database;
private readonly AuditIntegrityService _auditIntegrity;
public SqliteOfficeRepository(LocalPaths paths,IClock clock,IPerformanceRecorder performance,IWorkspaceKeyProvider keys)
{this.paths=paths;this.clock=clock;this.performance=performance;_database=new EncryptedDatabaseEngine(this.paths,keys,this.clock);
_auditIntegrity=new AuditIntegrityService(keys);}
/// <summary>
/// Order matters: directories, then encryption setup, then the first connection, then the legacy
/// audit bootstrap, and seeding only after those.
/// </summary>
public async Task InitializeAsync(CancellationToken cancellationToken=default){using var _=performance.Measure("database_initialization_migration");paths.EnsureDirectories();await _database.EnsureEncryptedAsync(cancellationToken);
using var c=await OpenAsync(cancellationToken);await _auditIntegrity.BootstrapLegacyAsync(c,cancellationToken);if(await ScalarLongAsync(c,"SELECT COUNT(*) FROM business_workspace",cancellationToken)==0){var id=Guid.NewGuid();
await ExecuteAsync(c,"INSERT INTO business_workspace(id, setup_completed, created_utc) VALUES ($id, 0, $utc)",cancellationToken,("$id",id),("$utc",clock.UtcNow.ToString("O")));
// Seeding uses no shared transaction: each insert commits alone and AuditAsync opens its own. Each
// catalog department starts enabled exactly when it is mandatory.
await AuditAsync(c,null,"WORKSPACE_CREATED",id.ToString(),new{},cancellationToken);foreach(var d in DepartmentCatalog.All)
await ExecuteAsync(c,"INSERT INTO department_configuration(workspace_id, department_id, is_enabled, updated_utc) VALUES ($workspace, $department, $enabled, $utc)",cancellationToken,("$workspace",id),("$department",d.Id),("$enabled",d.IsMandatory),("$utc",clock.UtcNow.ToString("O")));}}
public async Task<WorkspaceSnapshot> GetWorkspaceAsync(CancellationToken cancellationToken=default){
using var c=await OpenAsync(cancellationToken);using var cmd=c.CreateCommand();
// LIMIT 1 reads one workspace; the LEFT JOINs keep it when profile or VAT rows are missing, and
// COALESCE then reports not registered.
cmd.CommandText="SELECT w.id, w.setup_completed, p.business_name, p.trading_name, p.business_structure, p.business_style, COALESCE(v.is_registered, 0), v.vat_number\nFROM business_workspace w LEFT JOIN business_profile p ON p.workspace_id=w.id LEFT JOIN vat_settings v ON v.workspace_id=w.id LIMIT 1";
using var r=await cmd.ExecuteReaderAsync(cancellationToken);if(!await r.ReadAsync(cancellationToken))throw new InvalidOperationException("Workspace has not been initialized.");
// A null business_name means no profile row, so profile is null; stored structure and style text
// must parse back to the enums or Enum.Parse throws.
var id=Guid.Parse(r.GetString(0));var profile=r.IsDBNull(2)?null:new BusinessProfile(r.GetString(2),r.IsDBNull(3)?null:r.GetString(3),Enum.Parse<BusinessStructure>(r.GetString(4)),Enum.Parse<BusinessStyle>(r.GetString(5)));
var vat=new VatSettings(r.GetBoolean(6),r.IsDBNull(7)?null:r.GetString(7));var departments=new Dictionary<string,bool>();
using var dep=c.CreateCommand();dep.CommandText="SELECT department_id, is_enabled FROM department_configuration WHERE workspace_id=$id";dep.Parameters.AddWithValue("$id",id);
// The department query runs while reader r is still open, and r is read again below for
// setup_completed.
using var d=await dep.ExecuteReaderAsync(cancellationToken);while(await d.ReadAsync(cancellationToken))departments[d.GetString(0)]=d.GetBoolean(1);
return new WorkspaceSnapshot(id,r.GetBoolean(1),profile,vat,departments);}
/// <summary>
/// Create runs before any connection opens, so if it throws nothing is written.
/// </summary>
public async Task CompleteSetupAsync(SetupRequest request,CancellationToken cancellationToken=default){var profile=BusinessProfile.Create(request.Profile.BusinessName,request.Profile.TradingName,request.Profile.Structure,request.Profile.Style);
using var c=await OpenAsync(cancellationToken);using var t=await c.BeginTransactionAsync(cancellationToken);var id=await WorkspaceIdAsync(c,t,cancellationToken);
await UpsertProfileAsync(c,t,id,profile,cancellationToken);await UpsertVatAsync(c,t,id,request.Vat,cancellationToken);
// A department missing from request.Departments defaults to false. For example, a mandatory one is
// written enabled and audited, while an unrequested optional one is written disabled with no audit
// event.
foreach(var d in DepartmentCatalog.All){await SetDepartmentAsync(c,t,id,d.Id,d.IsMandatory||request.Departments.GetValueOrDefault(d.Id),cancellationToken);
if(d.IsMandatory||request.Departments.GetValueOrDefault(d.Id))await AuditAsync(c,t,"DEPARTMENT_ENABLED",d.Id,new{source="setup"},cancellationToken);}
await ExecuteAsync(c,t,"UPDATE business_workspace SET setup_completed=1, setup_completed_utc=$utc WHERE id=$id",cancellationToken,("$utc",clock.UtcNow.ToString("O")),("$id",id));
// Every write above shares transaction t, so if a step throws before CommitAsync, none of the
// setup changes are kept.
await AuditAsync(c,t,"BUSINESS_PROFILE_CREATED",id.ToString(),new{},cancellationToken);await AuditAsync(c,t,"SETUP_COMPLETED",id.ToString(),new{},cancellationToken);await t.CommitAsync(cancellationToken);}
public async Task UpdateBusinessProfileAsync(BusinessProfile profile,CancellationToken cancellationToken=default){BusinessProfile.Create(profile.BusinessName,profile.TradingName,profile.Structure,profile.Style);using var c=await OpenAsync(cancellationToken);using var t=await c.BeginTransactionAsync(cancellationToken);var id=await WorkspaceIdAsync(c,t,cancellationToken);await UpsertProfileAsync(c,t,id,profile,cancellationToken);await AuditAsync(c,t,"BUSINESS_PROFILE_UPDATED",id.ToString(),new{},cancellationToken);await t.CommitAsync(cancellationToken);}
public async Task UpdateVatAsync(VatSettings settings,CancellationToken cancellationToken=default){using var c=await OpenAsync(cancellationToken);using var t=await c.BeginTransactionAsync(cancellationToken);var id=await WorkspaceIdAsync(c,t,cancellationToken);await UpsertVatAsync(c,t,id,settings,cancellationToken);await AuditAsync(c,t,"VAT_SETTING_CHANGED",id.ToString(),new{registered=settings.IsRegistered},cancellationToken);await t.CommitAsync(cancellationToken);}
/// <summary>
/// The mandatory check comes before any connection is opened, so refusing to disable leaves the
/// database untouched.
/// </summary>
public async Task SetDepartmentEnabledAsync(string departmentId,bool enabled,CancellationToken cancellationToken=default){var d=DepartmentCatalog.Get(departmentId);if(d.IsMandatory&&!enabled)throw new InvalidOperationException($"{d.Name} cannot be disabled.");
using var c=await OpenAsync(cancellationToken);using var t=await c.BeginTransactionAsync(cancellationToken);var id=await WorkspaceIdAsync(c,t,cancellationToken);await SetDepartmentAsync(c,t,id,departmentId,enabled,cancellationToken);await AuditAsync(c,t,enabled?"DEPARTMENT_ENABLED":"DEPARTMENT_DISABLED",departmentId,new{},cancellationToken);await t.CommitAsync(cancellationToken);}
/// <summary>
/// COALESCE turns an empty schema_migrations table into version 0.
/// </summary>
public async Task<int> GetSchemaVersionAsync(CancellationToken cancellationToken=default){using var c=await OpenAsync(cancellationToken);return(int)await ScalarLongAsync(c,"SELECT COALESCE(MAX(version),0) FROM schema_migrations",cancellationToken);}
private Task<SqliteConnection> OpenAsync(CancellationToken ct)=>_database.OpenAsync(ct);
private static async Task<long> ScalarLongAsync(SqliteConnection c,string sql,CancellationToken ct){using var cmd=c.CreateCommand();cmd.CommandText=sql;return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));}
/// <summary>
/// Throws InvalidOperationException when no workspace row exists, for example before
/// InitializeAsync has seeded one.
/// </summary>
private async Task<Guid> WorkspaceIdAsync(SqliteConnection c,DbTransaction t,CancellationToken ct){using var cmd=c.CreateCommand();cmd.Transaction=(SqliteTransaction)t;cmd.CommandText="SELECT id FROM business_workspace LIMIT 1";return Guid.Parse((string)(await cmd.ExecuteScalarAsync(ct)??throw new InvalidOperationException()));}
/// <summary>
/// The positional VALUES list depends on the table's column order. Only the business name is
/// trimmed, and a null trading name is stored as NULL.
/// </summary>
private async Task UpsertProfileAsync(SqliteConnection c,DbTransaction t,Guid id,BusinessProfile p,CancellationToken ct)=>await ExecuteAsync(c,t,"INSERT INTO business_profile VALUES($id,$name,$trading,$structure,$style,$utc) ON CONFLICT(workspace_id) DO UPDATE SET business_name=excluded.business_name,trading_name=excluded.trading_name,business_structure=excluded.business_structure,business_style=excluded.business_style,updated_utc=excluded.updated_utc",ct,("$id",id),("$name",p.BusinessName.Trim()),("$trading",(object?)p.TradingName??DBNull.Value),("$structure",p.Structure.ToString()),("$style",p.Style.ToString()),("$utc",clock.UtcNow.ToString("O")));
private async Task UpsertVatAsync(SqliteConnection c,DbTransaction t,Guid id,VatSettings v,CancellationToken ct)=>await ExecuteAsync(c,t,"INSERT INTO vat_settings VALUES($id,$registered,$number,$utc) ON CONFLICT(workspace_id) DO UPDATE SET is_registered=excluded.is_registered,vat_number=excluded.vat_number,updated_utc=excluded.updated_utc",ct,("$id",id),("$registered",v.IsRegistered),("$number",(object?)v.VatNumber??DBNull.Value),("$utc",clock.UtcNow.ToString("O")));
private async Task SetDepartmentAsync(SqliteConnection c,DbTransaction t,Guid id,string department,bool enabled,CancellationToken ct)=>await ExecuteAsync(c,t,"INSERT INTO department_configuration VALUES($id,$department,$enabled,$utc) ON CONFLICT(workspace_id,department_id) DO UPDATE SET is_enabled=excluded.is_enabled,updated_utc=excluded.updated_utc",ct,("$id",id),("$department",department),("$enabled",enabled),("$utc",clock.UtcNow.ToString("O")));
/// <summary>
/// With no caller transaction, AuditAsync begins and commits its own; with one, the caller owns the
/// commit.
/// </summary>
private async Task AuditAsync(SqliteConnection c,DbTransaction? t,string type,string entity,object metadata,CancellationToken ct)
{var owns=t is null;var local=owns?await c.BeginTransactionAsync(ct):null;try{var transaction=(SqliteTransaction)(t??local)!;var id=Guid.NewGuid().ToString();var utc=clock.UtcNow.ToString("O");var json=JsonSerializer.Serialize(metadata);
// The MAC comes from the same transaction as the insert, so the chain values it returns match what
// is written next.
var mac=await _auditIntegrity.CreateMacAsync(c,transaction,id,utc,type,entity,json,ct);
// The tuple fills sequence, previous_mac and event_mac in that order, and integrity_version is
// always written as 1.
await ExecuteAsync(c,transaction,"INSERT INTO audit_events(id,occurred_utc,event_type,entity_reference,safe_metadata,sequence,integrity_version,previous_mac,event_mac) VALUES($id,$utc,$type,$entity,$metadata,$sequence,1,$previous,$mac)",ct,("$id",id),("$utc",utc),("$type",type),("$entity",entity),("$metadata",json),("$sequence",mac.Item1),("$previous",mac.Item2),("$mac",mac.Item3));
// A local transaction is disposed even when a step throws; in that case it was never committed.
if(owns)await local!.CommitAsync(ct);}finally{if(local is not null)await local.DisposeAsync();}}
/// <summary>
/// Passing a null transaction runs the statement on its own, outside any explicit transaction.
/// </summary>
private static Task<int> ExecuteAsync(SqliteConnection c,string sql,CancellationToken ct,params (string,object?)[] values)=>ExecuteAsync(c,null,sql,ct,values);
private static async Task<int> ExecuteAsync(SqliteConnection c,DbTransaction? t,string sql,CancellationToken ct,params (string,object?)[] values){using var cmd=c.CreateCommand();
// Null parameter values become DBNull.Value, so optional fields are stored as SQL NULL.
cmd.Transaction=(SqliteTransaction?)t;cmd.CommandText=sql;foreach(var(name,v)in values)cmd.Parameters.AddWithValue(name,v??DBNull.Value);return await cmd.ExecuteNonQueryAsync(ct);}
}
