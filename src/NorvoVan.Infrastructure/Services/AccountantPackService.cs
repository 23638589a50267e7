/*
 * Builds an accountant export pack for a date range: a zip holding a summary PDF, CSV extracts of
 * records, decrypted receipt, invoice and credit note files, and a read-me PDF. CreateAsync opens
 * one database connection, writes every entry into a staging file beside the destination, then
 * moves that file to the chosen name and, when a key provider was supplied, records a chained
 * audit event. AddCsv, AddBytes and AddDocuments each append the names of the entries they write
 * to one shared list, which is returned in the result. Parameters are bound through Add, which
 * turns DateOnly into ISO text so BETWEEN compares date strings. On failure the staging file is
 * deleted and the exception rethrown.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvoVan.Core;
namespace NorvoVan.Infrastructure;
public sealed class AccountantPackService:IAccountantPackService
{
    private EncryptedDatabaseEngine _db;
    private IEncryptedAttachmentService _attachments;
    private IWorkspaceKeyProvider? _keys;
    public AccountantPackService(EncryptedDatabaseEngine db,IEncryptedAttachmentService attachments,IWorkspaceKeyProvider? keys=null){_db=db;_attachments=attachments;_keys=keys;}
    /// <summary>
    /// Amounts are stored as whole cents, so dividing by 100m gives exact decimal units, e.g. 12345
    /// becomes 123.45.
    /// </summary>
    static decimal M(long cents)=>cents/100m;
    /// <summary>
    /// Day-first format; in a custom pattern the '/' is replaced by the current culture's date
    /// separator.
    /// </summary>
    static string D(DateOnly d)=>d.ToString("dd/MM/yyyy");
    /// <summary>
    /// The order of work matters: all database reads and zip writes go to the staging file, and the
    /// final name is only taken once the archive is complete and closed.
    /// </summary>
    public async Task<AccountantPackResult> CreateAsync(AccountantPackRequest request,IProgress<string>? progress=null,CancellationToken ct=default)
    {
        // Equal dates are allowed and give a one-day period, because every query uses an inclusive
        // BETWEEN.
        if(request.To<request.From)throw new ArgumentException("The end date must not be before the start date.");
        // A random hex GUID in the staging name keeps concurrent exports to the same destination
        // from colliding, and keeps a half-written zip from ever sitting under the final name.
        string final=Path.GetFullPath(request.DestinationPath), stage=final+"."+Guid.NewGuid().ToString("N")+".staging-owned";
        // GetDirectoryName returns null for a root path, which is reported as an invalid export
        // location.
        Directory.CreateDirectory(Path.GetDirectoryName(final)??throw new ArgumentException("Choose an export location."));
        var entries=new List<string>();
        int receiptFiles=0,invoiceFiles=0,creditFiles=0;
        try
        {
            progress?.Report("Preparing records");
            await using var c=await _db.OpenAsync(ct);
            // CreateNew fails rather than overwrite an existing file, and FileShare.None keeps
            // other processes out while the pack is written.
            await using var file=new FileStream(stage,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None,65536,true);
            // leaveOpen is true so disposing the archive writes its central directory without
            // closing the file, which still has to be flushed and closed.
            using var zip=new ZipArchive(file,ZipArchiveMode.Create,true);
            // The trading name is used unless it is NULL or empty, in which case the business name
            // is used.
            var business=Convert.ToString(await Scalar(c,"SELECT COALESCE(NULLIF(trading_name,''),business_name) FROM business_profile LIMIT 1",ct))??"Business";
            // COALESCE turns an empty period into 0, so Convert.ToInt64 never receives DBNull.
            var received=M(Convert.ToInt64(await Scalar(c,"SELECT COALESCE(SUM(amount_cents),0) FROM money_records WHERE state='Confirmed' AND direction='In' AND date BETWEEN $from AND $to",ct,("$from",request.From),("$to",request.To))));
            var spent=M(Convert.ToInt64(await Scalar(c,"SELECT COALESCE(SUM(amount_cents),0) FROM money_records WHERE state='Confirmed' AND direction='Out' AND date BETWEEN $from AND $to",ct,("$from",request.From),("$to",request.To))));
            // Unlike the other totals, this is a current balance across all non-draft invoices,
            // not limited to the period. Per invoice: gross minus payments, imported opening
            // settlement, credit notes and imported credit notes, plus applied or reversed
            // customer credit movements as stored, clamped at zero. For example, gross 10000, paid
            // 6000 and credited 5000 gives -1000, which counts as 0, so an over-settled invoice
            // cannot offset others.
            var owed=M(Convert.ToInt64(await Scalar(c,"SELECT COALESCE(SUM(MAX(0,i.gross_cents-COALESCE((SELECT SUM(amount_cents) FROM invoice_payments WHERE invoice_id=i.id),0)-COALESCE((SELECT amount_cents FROM imported_opening_settlements WHERE invoice_id=i.id),0)-COALESCE((SELECT SUM(amount_cents) FROM credit_notes WHERE invoice_id=i.id),0)-COALESCE((SELECT SUM(amount_cents) FROM imported_credit_notes WHERE invoice_id=i.id),0)+COALESCE((SELECT SUM(amount_cents) FROM customer_credit_movements WHERE invoice_id=i.id AND kind IN ('Applied','ApplicationReversed')),0))),0) FROM invoices i WHERE status<>'Draft'",ct)));
            var vatSales=M(Convert.ToInt64(await Scalar(c,"SELECT COALESCE(SUM(vat_cents),0) FROM invoices WHERE status<>'Draft' AND invoice_date BETWEEN $from AND $to",ct,("$from",request.From),("$to",request.To))));
            var vatPurchases=M(Convert.ToInt64(await Scalar(c,"SELECT COALESCE(SUM(vat_cents),0) FROM money_records WHERE state='Confirmed' AND direction='Out' AND date BETWEEN $from AND $to",ct,("$from",request.From),("$to",request.To))));
            // AddToRecordedVat rows add to the total, and every other direction subtracts, e.g.
            // +500 and a 200 reduction net to 3.00.
            var adjustments=M(Convert.ToInt64(await Scalar(c,"SELECT COALESCE(SUM(CASE WHEN direction='AddToRecordedVat' THEN amount_cents ELSE -amount_cents END),0) FROM vat_adjustments WHERE date BETWEEN $from AND $to",ct,("$from",request.From),("$to",request.To))));
            var receiptCount=Convert.ToInt32(await Scalar(c,"SELECT COUNT(*) FROM receipt_documents WHERE state='Confirmed' AND receipt_date BETWEEN $from AND $to",ct,("$from",request.From),("$to",request.To)));
            var invoiceCount=Convert.ToInt32(await Scalar(c,"SELECT COUNT(*) FROM invoices WHERE status<>'Draft' AND invoice_date BETWEEN $from AND $to",ct,("$from",request.From),("$to",request.To)));
            var unmatched=Convert.ToInt32(await Scalar(c,"SELECT COUNT(*) FROM bank_import_rows WHERE state='Unmatched' AND date BETWEEN $from AND $to",ct,("$from",request.From),("$to",request.To)));
            progress?.Report("Creating summary");
            AddBytes(zip,"Business Summary.pdf",SimplePdf.RenderPlain("BUSINESS SUMMARY",new List<string>(new[]{"Business Name: "+business,"Period: "+D(request.From)+" to "+D(request.To),"","Money Received: "+G(received),"Money Spent: "+G(spent),"Recorded Difference: "+G(received-spent),"Still Owed To You: "+G(owed),"","VAT on Recorded Sales: "+G(vatSales),"VAT on Confirmed Purchases: "+G(vatPurchases),"Manual VAT Adjustments: "+G(adjustments),"",$"Receipt Count: {receiptCount}",$"Invoice Count: {invoiceCount}",$"Unmatched Bank Transactions: {unmatched}","","These figures reflect records entered and confirmed in NorvoVan. This is not a Profit and Loss statement, tax return or VAT return."})),entries);
            // AddCsv formats cells by result column name, so any column whose name contains
            // "cents" is printed as money and any column whose name contains "date" is
            // reformatted; SQL aliases below rely on this.
            if(request.Options.MoneyIn)await AddCsv(c,zip,"Money In.csv","Date,Customer / Description,Amount,Invoice Ref,Job,Source,Reference","SELECT m.date,COALESCE(m.party,m.description),m.amount_cents,COALESCE(i.number,''),COALESCE(j.title,''),m.source,COALESCE(m.reference,'') FROM money_records m LEFT JOIN invoices i ON i.id=m.invoice_id LEFT JOIN jobs j ON j.id=m.job_id WHERE m.state='Confirmed' AND m.direction='In' AND m.date BETWEEN $from AND $to ORDER BY m.date",request,entries,ct);
            if(request.Options.MoneyOut)await AddCsv(c,zip,"Money Out.csv","Date,Supplier / Description,Total,VAT,Category,Job,Receipt Ref,Status","SELECT m.date,COALESCE(m.party,m.description),m.amount_cents,m.vat_cents,m.category,COALESCE(j.title,''),COALESCE(r.receipt_reference,''),'Confirmed' FROM money_records m LEFT JOIN jobs j ON j.id=m.job_id LEFT JOIN receipt_documents r ON r.id=m.receipt_id WHERE m.state='Confirmed' AND m.direction='Out' AND m.date BETWEEN $from AND $to ORDER BY m.date",request,entries,ct);
            if(request.Options.Invoices)
            {
                // The paid, credited and outstanding subqueries are aliased with a "cents" suffix
                // so AddCsv prints them as money. Outstanding uses the same clamped formula as the
                // summary figure.
                await AddCsv(c,zip,"Invoices.csv","Invoice Number,Issue Date,Customer,Net,VAT,Total,Paid,Credited,Outstanding,Status","SELECT i.number,i.invoice_date,a.display_name,i.net_cents,i.vat_cents,i.gross_cents,COALESCE((SELECT SUM(p.amount_cents) FROM invoice_payments p WHERE p.invoice_id=i.id),0) AS paid_cents,COALESCE((SELECT SUM(n.amount_cents) FROM credit_notes n WHERE n.invoice_id=i.id),0) AS credited_cents,MAX(0,i.gross_cents-COALESCE((SELECT SUM(amount_cents) FROM invoice_payments WHERE invoice_id=i.id),0)-COALESCE((SELECT amount_cents FROM imported_opening_settlements WHERE invoice_id=i.id),0)-COALESCE((SELECT SUM(amount_cents) FROM credit_notes WHERE invoice_id=i.id),0)-COALESCE((SELECT SUM(amount_cents) FROM imported_credit_notes WHERE invoice_id=i.id),0)+COALESCE((SELECT SUM(amount_cents) FROM customer_credit_movements WHERE invoice_id=i.id AND kind IN ('Applied','ApplicationReversed')),0)) AS outstanding_cents,i.status FROM invoices i JOIN customer_accounts a ON a.id=i.customer_id WHERE i.status<>'Draft' AND i.invoice_date BETWEEN $from AND $to ORDER BY i.invoice_date,i.number",request,entries,ct);
                // SQLite accepts the outstanding_cents alias in WHERE, so only invoices with a
                // positive current balance are listed, while the period filter applies to their
                // issue date.
                await AddCsv(c,zip,"Outstanding Invoices.csv","Invoice Number,Issue Date,Due Date,Customer,Total,Outstanding","SELECT i.number,i.invoice_date,i.due_date,a.display_name,i.gross_cents,MAX(0,i.gross_cents-COALESCE((SELECT SUM(amount_cents) FROM invoice_payments WHERE invoice_id=i.id),0)-COALESCE((SELECT amount_cents FROM imported_opening_settlements WHERE invoice_id=i.id),0)-COALESCE((SELECT SUM(amount_cents) FROM credit_notes WHERE invoice_id=i.id),0)-COALESCE((SELECT SUM(amount_cents) FROM imported_credit_notes WHERE invoice_id=i.id),0)+COALESCE((SELECT SUM(amount_cents) FROM customer_credit_movements WHERE invoice_id=i.id AND kind IN ('Applied','ApplicationReversed')),0)) AS outstanding_cents FROM invoices i JOIN customer_accounts a ON a.id=i.customer_id WHERE i.status<>'Draft' AND i.invoice_date BETWEEN $from AND $to AND outstanding_cents>0 ORDER BY i.due_date,i.number",request,entries,ct);
            }
            if(request.Options.CreditNotes)
                await AddCsv(c,zip,"Credit Notes.csv","Credit Number,Issue Date,Invoice Number,Customer,Reason,Credit Amount","SELECT n.number,n.issue_date,i.number,a.display_name,n.reason,n.amount_cents FROM credit_notes n JOIN invoices i ON i.id=n.invoice_id JOIN customer_accounts a ON a.id=i.customer_id WHERE n.issue_date BETWEEN $from AND $to ORDER BY n.issue_date,n.number",request,entries,ct);
            // Customer Credits and Refunds are written whatever options are chosen. The sign of
            // each movement decides which column it fills; the other gets '' text, which AddCsv
            // writes as a blank. For example, -2500 shows Credit Used 25.00, a blank Credit Added,
            // and Balance Change -25.00.
            await AddCsv(c,zip,"Customer Credits.csv","Date,Customer,Credit Added,Credit Used,Related Invoice,Reason,Balance Change","SELECT m.date,a.display_name,CASE WHEN m.amount_cents>0 THEN m.amount_cents ELSE '' END AS credit_added_cents,CASE WHEN m.amount_cents<0 THEN -m.amount_cents ELSE '' END AS credit_used_cents,COALESCE(i.number,''),COALESCE(m.reason,''),m.amount_cents AS balance_change_cents FROM customer_credit_movements m JOIN customer_accounts a ON a.id=m.customer_id LEFT JOIN invoices i ON i.id=m.invoice_id WHERE m.date BETWEEN $from AND $to ORDER BY m.date,m.created_utc",request,entries,ct);
            await AddCsv(c,zip,"Refunds.csv","Refund Ref,Date,Customer,Amount,Reason,Payment Method,Invoice Ref,Credit Note Ref,Source","SELECT r.reference,r.date,a.display_name,r.amount_cents,r.reason,r.payment_method,COALESCE(i.number,''),COALESCE(n.number,''),r.source FROM refunds r JOIN customer_accounts a ON a.id=r.customer_id LEFT JOIN invoices i ON i.id=r.invoice_id LEFT JOIN credit_notes n ON n.id=r.credit_note_id WHERE r.date BETWEEN $from AND $to ORDER BY r.date,r.reference",request,entries,ct);
            // Sales and purchases are merged with UNION ALL, and ORDER BY 2 sorts the combined
            // rows by their date column.
            if(request.Options.VatRecords)
                await AddCsv(c,zip,"VAT Records.csv","Type,Date,Reference,Who / What,VAT","SELECT 'Sale',i.invoice_date,COALESCE(i.number,''),a.display_name,i.vat_cents FROM invoices i JOIN customer_accounts a ON a.id=i.customer_id WHERE i.status<>'Draft' AND i.invoice_date BETWEEN $from AND $to UNION ALL SELECT 'Purchase',m.date,COALESCE(r.receipt_reference,''),COALESCE(m.party,m.description),m.vat_cents FROM money_records m LEFT JOIN receipt_documents r ON r.id=m.receipt_id WHERE m.state='Confirmed' AND m.direction='Out' AND m.date BETWEEN $from AND $to ORDER BY 2",request,entries,ct);
            if(request.Options.Adjustments)
                await AddCsv(c,zip,"Manual Adjustments.csv","Date,Amount,Direction,Reason,Source","SELECT date,amount_cents,direction,reason,source FROM vat_adjustments WHERE date BETWEEN $from AND $to ORDER BY date",request,entries,ct);
            // A missing amount becomes '' text, so the cell is blank instead of being treated as
            // cents.
            if(request.Options.AccountantNotes)
                await AddCsv(c,zip,"Accountant Notes.csv","Date,Title,Amount,Note,Source,Entry Type","SELECT date,title,COALESCE(amount_cents,'') AS amount_cents,note,source,'Manually entered' FROM manual_accountant_notes WHERE date BETWEEN $from AND $to ORDER BY date",request,entries,ct);
            progress?.Report("Adding receipts");
            if(request.Options.Receipts)
            {
                // Receipts are read straight from receipt_documents, so their number can differ
                // from the Money Out rows that reference them.
                await using var q=c.CreateCommand();q.CommandText="SELECT attachment_id,receipt_reference,supplier,receipt_date,total_cents,file_name FROM receipt_documents WHERE state='Confirmed' AND receipt_date BETWEEN $from AND $to ORDER BY receipt_reference";Add(q,("$from",request.From),("$to",request.To));
                // Only png, jpg, jpeg and pdf extensions are kept; any other extension becomes
                // .bin. The file name combines reference, supplier, date and total, with reference
                // and supplier passed through Safe, which replaces characters that are not valid
                // in file names.
                await using var r=await q.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct)){ct.ThrowIfCancellationRequested();var ext=Path.GetExtension(r.GetString(5)).ToLowerInvariant();if(ext is not(".png" or ".jpg" or ".jpeg" or ".pdf"))ext=".bin";string name="Receipts/"+Safe(r.GetString(1))+" - "+Safe(r.GetString(2))+" - "+DateOnly.Parse(r.GetString(3)).ToString("dd-MM-yyyy")+" - "+M(r.GetInt64(4)).ToString("0.00")+ext;
                    // ZipArchiveMode.Create allows only one open entry stream at a time, so the
                    // decrypted output stream is disposed before the loop creates the next entry.
                    var entry=zip.CreateEntry(name,CompressionLevel.Optimal);await using(var output=entry.Open())await _attachments.DecryptAsync(Guid.Parse(r.GetString(0)),output,ct);entries.Add(name);receiptFiles++;}
            }
            progress?.Report("Adding invoices");
            // AddDocuments returns how many files it added, and that count goes into the result.
            if(request.Options.Invoices){invoiceFiles=await AddDocuments(c,zip,"Invoice","Invoices",request,entries,ct);}
            if(request.Options.CreditNotes){creditFiles=await AddDocuments(c,zip,"CreditNote","Credit Notes",request,entries,ct);}
            var read=SimplePdf.RenderPlain("READ ME",new List<string>(new[]{"Business records for "+business,"Chosen period: "+D(request.From)+" to "+D(request.To),"","Transaction and document CSV files contain activity dated within the chosen period.","Still Owed To You and customer credit figures in Business Summary are current balances at the time this snapshot was created.","Outstanding Invoices.csv contains outstanding invoices issued within the chosen period.","","Money Out Receipt Ref values map to exactly named files in the Receipts folder.","Invoice and Credit Note numbers map to available PDFs in their matching folders.","Credit Notes correct issued invoices. Customer Credit is reusable value held for a customer. Refunds are actual money returned.","Figures reflect records entered and confirmed in NorvoVan.","Accountant Notes and Manual Adjustments are manually entered and are not calculated tax figures.","NorvoVan does not calculate Income Tax or Corporation Tax and does not submit tax returns or VAT returns."}));
            AddBytes(zip,"Read Me.pdf",read,entries);
            // Disposing the archive writes the central directory, and the flush and close then
            // release the file so File.Move can rename it.
            progress?.Report("Finishing pack");zip.Dispose();await file.FlushAsync(ct);file.Close();
            // The existence check runs after writing, so a clash throws into the catch below and
            // the staging file is removed.
            if(File.Exists(final))throw new IOException("A file with this name already exists. Choose a new filename.");
            File.Move(stage,final);
            // The audit runs after the move, so if it throws, the pack is already at its final
            // name when the catch runs.
            await Audit(c,$"period={request.From:O}:{request.To:O};entries={entries.Count}",ct);
            return new(final,receiptFiles,invoiceFiles,creditFiles,entries);
        }
        catch
        {
            // The staging file is removed before rethrowing, so a failed export does not leave a
            // partial archive behind.
            if(File.Exists(stage))File.Delete(stage);
            throw;
        }
    }
    /// <summary>
    /// Writes no audit event when no key provider was supplied. The MAC chain values are computed
    /// inside the same transaction as the insert, so the sequence and previous MAC match the row
    /// being written. If the commit is not reached, disposing the transaction rolls it back.
    /// </summary>
    async Task Audit(SqliteConnection c,string metadata,CancellationToken ct)
    {
        if(_keys is null)return;
        var transaction=(SqliteTransaction)await c.BeginTransactionAsync(ct);
        try
        {
            var id=Guid.NewGuid().ToString();var utc=DateTimeOffset.UtcNow.ToString("O");
            var audit=new AuditIntegrityService(_keys);
            var chain=await audit.CreateMacAsync(c,transaction,id,utc,"ACCOUNTANT_PACK_EXPORTED","AccountantPack",metadata,ct);
            await using var q=c.CreateCommand();q.Transaction=transaction;
            q.CommandText="INSERT INTO audit_events(id,occurred_utc,event_type,entity_reference,safe_metadata,sequence,integrity_version,previous_mac,event_mac) VALUES($id,$utc,'ACCOUNTANT_PACK_EXPORTED','AccountantPack',$meta,$sequence,1,$previous,$mac)";
            Add(q,("$id",id),("$utc",utc),("$meta",metadata),("$sequence",chain.Sequence),("$previous",chain.Previous),("$mac",chain.Mac));
            await q.ExecuteNonQueryAsync(ct);await transaction.CommitAsync(ct);
        }
        finally{await transaction.DisposeAsync();}
    }
    /// <summary>
    /// Selects one PDF per invoice or credit note in the period: the document_files row with the
    /// highest rowid for that kind and document. kind chooses the query, and any value other than
    /// "Invoice" gets the credit note query.
    /// </summary>
    async Task<int> AddDocuments(SqliteConnection c,ZipArchive zip,string kind,string folder,AccountantPackRequest request,List<string> entries,CancellationToken ct)
    {
        int count=0;await using var q=c.CreateCommand();
        q.CommandText=kind=="Invoice"?"SELECT f.attachment_id,i.number FROM document_files f JOIN invoices i ON i.id=f.document_id WHERE f.kind='Invoice' AND i.invoice_date BETWEEN $from AND $to AND f.rowid=(SELECT MAX(x.rowid) FROM document_files x WHERE x.kind=f.kind AND x.document_id=f.document_id)":"SELECT f.attachment_id,n.number FROM document_files f JOIN credit_notes n ON n.id=f.document_id WHERE f.kind='CreditNote' AND n.issue_date BETWEEN $from AND $to AND f.rowid=(SELECT MAX(x.rowid) FROM document_files x WHERE x.kind=f.kind AND x.document_id=f.document_id)";
        Add(q,("$from",request.From),("$to",request.To));await using var r=await q.ExecuteReaderAsync(ct);
        // The await using output is scoped to each loop pass, so the entry stream closes before
        // the next CreateEntry, as Create mode requires. Entry names come from the document number
        // run through Safe.
        while(await r.ReadAsync(ct)){string name=folder+"/"+Safe(r.GetString(1))+".pdf";var e=zip.CreateEntry(name,CompressionLevel.Optimal);await using var output=e.Open();await _attachments.DecryptAsync(Guid.Parse(r.GetString(0)),output,ct);entries.Add(name);count++;}
        return count;
    }
    /// <summary>
    /// Writes a header line, then one comma-joined line per row, each cell converted and escaped.
    /// The UTF8Encoding(true) byte-order mark lets spreadsheet tools detect UTF-8.
    /// </summary>
    static async Task AddCsv(SqliteConnection c,ZipArchive zip,string name,string header,string sql,AccountantPackRequest request,List<string> entries,CancellationToken ct)
    {
        // The writer is disposed before the entry stream at the end of this block, which flushes
        // all rows before the name is recorded.
        var e=zip.CreateEntry(name,CompressionLevel.Optimal);await using(var stream=e.Open()){using var writer=new StreamWriter(stream,new UTF8Encoding(true));await writer.WriteLineAsync(header);
        await using var q=c.CreateCommand();q.CommandText=sql;Add(q,("$from",request.From),("$to",request.To));await using var r=await q.ExecuteReaderAsync(ct);
        // Conversion per cell: NULL gives an empty cell. A long in a column whose name contains
        // "cents" becomes invariant money text, e.g. 123456 gives "1234.56". A string in a
        // date-named column that parses as a date is re-shown day-first, e.g. "2024-03-05" gives
        // 05/03/2024 with the culture's separator. Anything else uses invariant string conversion.
        while(await r.ReadAsync(ct)){var cells=new string[r.FieldCount];for(int i=0;i<cells.Length;i++){object? v=r.IsDBNull(i)?null:r.GetValue(i);string text=v switch{long x when r.GetName(i).Contains("cents",StringComparison.OrdinalIgnoreCase)=>M(x).ToString("0.00",CultureInfo.InvariantCulture),string s when (r.GetName(i).Contains("date",StringComparison.OrdinalIgnoreCase)||r.GetName(i)=="Date")&&DateOnly.TryParse(s,out var day)=>D(day),_=>Convert.ToString(v,CultureInfo.InvariantCulture)??""};cells[i]=Csv(text);}await writer.WriteLineAsync(string.Join(',',cells));}
        }
        entries.Add(name);
    }
    /// <summary>
    /// The whole byte array is written as one entry, and the stream is disposed when the method
    /// ends.
    /// </summary>
    static void AddBytes(ZipArchive zip,string name,byte[] bytes,List<string> entries){using var s=zip.CreateEntry(name,CompressionLevel.Optimal).Open();s.Write(bytes);entries.Add(name);}
    /// <summary>
    /// Replaces each invalid file-name character with '_' and trims whitespace and trailing dots,
    /// e.g. "INV/01. " becomes "INV_01". A result that is empty or all whitespace becomes "Record".
    /// </summary>
    static string Safe(string value){var invalid=Path.GetInvalidFileNameChars();var clean=new string(value.Select(c=>invalid.Contains(c)?'_':c).ToArray()).Trim().TrimEnd('.');return string.IsNullOrWhiteSpace(clean)?"Record":clean;}
    /// <summary>
    /// Cell escaping is left to SafeCsv.Cell, and currency display to CurrencyFormatting.Format.
    /// </summary>
    static string Csv(string value)=>SafeCsv.Cell(value);static string G(decimal value)=>CurrencyFormatting.Format(value);
    /// <summary>
    /// ExecuteScalarAsync returns the first column of the first row, or null when there are no
    /// rows.
    /// </summary>
    static async Task<object?> Scalar(SqliteConnection c,string sql,CancellationToken ct,params(string,object?)[] args){await using var q=c.CreateCommand();q.CommandText=sql;Add(q,args);return await q.ExecuteScalarAsync(ct);}
    /// <summary>
    /// A DateOnly is bound as ISO "yyyy-MM-dd" text so BETWEEN compares it as text against dates
    /// stored in the same form, and null is bound as DBNull.Value because the parameter needs a
    /// database null.
    /// </summary>
    static void Add(SqliteCommand q,params(string,object?)[] args){foreach(var(k,v)in args)q.Parameters.AddWithValue(k,v is DateOnly d?d.ToString("O"):v??DBNull.Value);}
}
