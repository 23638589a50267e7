/*
 * Rebuilds the PDF of an issued quote, invoice or credit note from its stored snapshot inside one
 * SQLite transaction. A credit note is rendered from its snapshot combined with its invoice's, and
 * the logo set in document settings is added when present. The PDF is stored encrypted, and its
 * SHA-256 hash is saved with the new file id.
 */
using System.Data;using System.Security.Cryptography;using ExcelDataReader;using Microsoft.Data.Sqlite;using NorvoVan.Core;
namespace NorvoVan.Infrastructure;public sealed partial class FinancialService:IFinancialService,IFinancialAttentionProvider
{
public async Task<DocumentIssueResult> RepairPdfLayoutAsync(DocumentKind kind,Guid id,CancellationToken ct=default)
{string table=kind==DocumentKind.Quote?"quotes":kind==DocumentKind.Invoice?"invoices":"credit_notes";await using var conn=await db.OpenAsync(ct);await using var tx=(SqliteTransaction)await conn.BeginTransactionAsync(ct);
 // The first reader is disposed before the next command runs on this connection. If no invoice
 // joins, the credit note's own snapshot is rendered.
 await using var r=conn.CreateCommand();r.Transaction=tx;r.CommandText=$"SELECT snapshot_json,number FROM {table} WHERE id=$id";r.Parameters.AddWithValue("$id",id);await using var d=await r.ExecuteReaderAsync(ct);if(!await d.ReadAsync(ct)||d.IsDBNull(0))throw new InvalidOperationException("No immutable issued snapshot is available.");string json=d.GetString(0),num=d.GetString(1);await d.DisposeAsync();if(kind==DocumentKind.CreditNote){await using var cr=conn.CreateCommand();cr.Transaction=tx;cr.CommandText="SELECT i.snapshot_json,i.number,i.reference FROM credit_notes n JOIN invoices i ON i.id=n.invoice_id WHERE n.id=$id";cr.Parameters.AddWithValue("$id",id);await using var cd=await cr.ExecuteReaderAsync(ct);if(await cd.ReadAsync(ct))json=CreditRenderSnapshot(json,cd.GetString(0),cd.GetString(1),N(cd,2));}
 // A missing or non-Guid logo setting renders without a logo.
 byte[]? logo=null;var att=await Scalar(conn,tx,"SELECT logo_attachment_id FROM document_settings WHERE id=1",ct)as string;if(att!=null&&Guid.TryParse(att,out var aid)){await using var ms=new MemoryStream();await attachments.DecryptAsync(aid,ms,ct);logo=ms.ToArray();}
 // The hash is uppercase hex of the rendered bytes, before encryption.
 var rendered=SimplePdf.Render(json,logo);await using var input=new MemoryStream(rendered);var fileId=await attachments.EncryptAsync(input,ct);string hash=Convert.ToHexString(SHA256.HashData(rendered));await FileRow(conn,tx,kind,id,fileId,hash,ct);
 // Credit notes skip this update, so FileRow is their only record.
 if(kind!=DocumentKind.CreditNote)await Exec(conn,tx,$"UPDATE {table} SET pdf_attachment_id=$attachment,pdf_sha256=$hash WHERE id=$id",ct,("$attachment",fileId),("$hash",hash),("$id",id));
 // Nothing is saved unless every step before the commit succeeds.
 await tx.CommitAsync(ct);return new(id,num,fileId,hash);
}
}
