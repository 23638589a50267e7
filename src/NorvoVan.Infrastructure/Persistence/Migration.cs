/*
 * Pairs a schema version number with the SQL that applies it.
 */
namespace NorvoVan.Infrastructure;
internal sealed record Migration(int Version,string Sql);
