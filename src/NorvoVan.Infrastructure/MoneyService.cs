/*
 * Keeps a money ledger in SQL tables: money records, receipts with OCR suggestions, imported bank
 * statement rows, VAT adjustments and accountant notes, with an audit event written alongside most
 * state changes. Amounts are held as whole cents and converted to decimals at the edges through C
 * and M, and parameters are bound through Add, which turns dates into ISO text and enums into
 * their names. Writes that belong together share one connection and transaction, and Audit takes
 * that same connection and transaction so each event commits with the change it describes.
 * QueryAsync and GetSummaryAsync first mirror invoice payments and refunds into money_records
 * through ReconcileInvoicePaymentsAsync. Bank CSVs come in either in one step through
 * ImportBankCsvAsync or through the inspect, preview and commit steps, after which rows are
 * matched, turned into records, unmatched or ignored.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorvoVan.Core;

namespace NorvoVan.Infrastructure;

/// <summary>SQLite Money ledger.</summary>
public sealed class MoneyService : IMoneyService, IMoneyAttentionProvider
{
    EncryptedDatabaseEngine db;
    IEncryptedAttachmentService attachments;
    IClock clock;
    /// <summary>
    /// Built in the constructor from the workspace key provider; Audit asks it for the sequence and
    /// MAC values stored with each new audit event.
    /// </summary>
    readonly AuditIntegrityService audit;
    public MoneyService(EncryptedDatabaseEngine db, IEncryptedAttachmentService attachments, IClock clock, IWorkspaceKeyProvider keys)
    {
        this.db = db;
        this.attachments = attachments;
        this.clock = clock;
        audit = new AuditIntegrityService(keys);
    }

    /// <summary>
    /// Converts a decimal amount to whole cents, rounding halves away from zero: 12.345 becomes
    /// 1234.5 and then 1235, and -12.345 becomes -1235. Amounts bound from decimals go through this
    /// before they are stored.
    /// </summary>
    static long C(decimal value) => (long)decimal.Round(value * 100m, 0, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Turns stored cents back into a decimal amount, so 1235 reads as 12.35; the division is
    /// decimal, so no binary rounding is involved.
    /// </summary>
    static decimal M(long cents) => cents / 100m;

    /// <summary>
    /// Mirrors invoice payments and customer refunds into money_records and keeps their states in
    /// step, then audits any mirrored record with no confirmed or reversed event yet, all in one
    /// transaction. QueryAsync and GetSummaryAsync call it before reading, so it has to stay safe
    /// to run repeatedly: each insert skips rows already mirrored and each update only touches
    /// records that are still Confirmed.
    /// </summary>
    public async Task ReconcileInvoicePaymentsAsync(CancellationToken ct = default)
    {
        using var c = await db.OpenAsync(ct);
        using var t = (Microsoft.Data.Sqlite.SqliteTransaction)await c.BeginTransactionAsync(ct);
        // Four statements run in order. Payments with no record carrying their payment_id become
        // In records, Reversed when the payment is itself a reversal. Refunds with no Refunds
        // record carrying their reference become Out records with source Manual, Confirmed only
        // when Completed. Then refund records flip to Reversed once their refund is Corrected, and
        // payment records flip to Reversed once another payment names them in reverses_payment_id.
        // New ids are random hex built in SQL in GUID text form, in upper case.
        await Exec(c, t, """
INSERT OR IGNORE INTO money_records(id,date,direction,amount_cents,category,description,party,customer_id,invoice_id,payment_id,vat_cents,source,state,created_utc,updated_utc)
SELECT hex(randomblob(4))||'-'||hex(randomblob(2))||'-4'||substr(hex(randomblob(2)),2)||'-A'||substr(hex(randomblob(2)),2)||'-'||hex(randomblob(6)),p.date,'In',p.amount_cents,'Money in — sales','Invoice payment',a.display_name,i.customer_id,i.id,p.id,0,'InvoicePayment',CASE WHEN p.is_reversal=1 THEN 'Reversed' ELSE 'Confirmed' END,p.created_utc,p.created_utc
FROM invoice_payments p JOIN invoices i ON i.id=p.invoice_id JOIN customer_accounts a ON a.id=i.customer_id WHERE NOT EXISTS(SELECT 1 FROM money_records m WHERE m.payment_id=p.id);

INSERT OR IGNORE INTO money_records(id,date,direction,amount_cents,category,description,party,customer_id,invoice_id,vat_cents,source,state,reference,note,created_utc,updated_utc)
SELECT hex(randomblob(4))||'-'||hex(randomblob(2))||'-4'||substr(hex(randomblob(2)),2)||'-A'||substr(hex(randomblob(2)),2)||'-'||hex(randomblob(6)),r.date,'Out',r.amount_cents,'Refunds','Customer refund',a.display_name,r.customer_id,r.invoice_id,0,'Manual',CASE WHEN r.state='Completed' THEN 'Confirmed' ELSE 'Reversed' END,r.reference,r.reason,r.created_utc,r.updated_utc
FROM refunds r JOIN customer_accounts a ON a.id=r.customer_id WHERE NOT EXISTS(SELECT 1 FROM money_records m WHERE m.reference=r.reference AND m.category='Refunds');

UPDATE money_records SET state='Reversed',updated_utc=(SELECT updated_utc FROM refunds WHERE reference=money_records.reference) WHERE category='Refunds' AND state='Confirmed' AND EXISTS(SELECT 1 FROM refunds r WHERE r.reference=money_records.reference AND r.state='Corrected');
UPDATE money_records SET state='Reversed' WHERE source='InvoicePayment' AND state='Confirmed' AND EXISTS(SELECT 1 FROM invoice_payments p WHERE p.reverses_payment_id=money_records.payment_id);
""", ct);
        // Ids and states are gathered into this list first and audited only after the reader below
        // has been disposed.
        var unaudited=new List<(Guid Id,string State)>();
        // Audit stores Guid.ToString(), which is lower case, while ids made by the SQL above come
        // from hex() in upper case; comparing against lower(m.id) lets either kind find its event.
        // Only payment and refund records are checked, and a record with either event type is
        // skipped.
        using(var q=c.CreateCommand()){q.Transaction=t;q.CommandText="SELECT id,state FROM money_records m WHERE (source='InvoicePayment' OR category='Refunds') AND NOT EXISTS(SELECT 1 FROM audit_events a WHERE a.entity_reference=lower(m.id) AND a.event_type IN ('MONEY_RECORD_CONFIRMED','MONEY_RECORD_REVERSED'))";using var r=await q.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))unaudited.Add((Guid.Parse(r.GetString(0)),r.GetString(1)));}
        // The event type follows the stored state, so a record mirrored straight in as Reversed
        // gets only MONEY_RECORD_REVERSED.
        foreach(var item in unaudited)await Audit(c,t,item.State=="Reversed"?"MONEY_RECORD_REVERSED":"MONEY_RECORD_CONFIRMED",item.Id,new{State=item.State,Source="InvoicePaymentOrRefund"},ct);
        // The mirrored rows, state flips and audit events commit together; if anything throws
        // first, disposing the uncommitted transaction rolls all of it back.
        await t.CommitAsync(ct);
    }

    /// <summary>
    /// Returns up to 1000 ledger rows, newest date first and newest creation first within a date,
    /// optionally filtered by direction.
    /// </summary>
    public async Task<IReadOnlyList<MoneyRecord>> QueryAsync(MoneyDirection? direction = null, CancellationToken ct = default)
    {
        // Reconciling first means payments and refunds recorded elsewhere appear here without a
        // separate sync step.
        await ReconcileInvoicePaymentsAsync(ct);
        using var c = await db.OpenAsync(ct);
        using var q = c.CreateCommand();
        // With no direction, $direction binds as NULL and the first test lets every row through;
        // otherwise Add binds the enum name, which has to match the stored text.
        q.CommandText = "SELECT id,date,direction,amount_cents,category,description,party,job_id,customer_id,invoice_id,payment_id,receipt_id,bank_row_id,vat_cents,source,state,reverses_record_id FROM money_records WHERE $direction IS NULL OR direction=$direction ORDER BY date DESC,created_utc DESC LIMIT 1000";
        Add(q,("$direction",direction));
        // Columns are read by position, so the reader calls must follow the SELECT list order;
        // amounts and VAT go through M, nullable text through N and nullable ids through G, and a
        // stored name that is not a member of its enum makes Enum.Parse throw.
        var rows=new List<MoneyRecord>();using var r=await q.ExecuteReaderAsync(ct);
        while(await r.ReadAsync(ct))rows.Add(new(Guid.Parse(r.GetString(0)),DateOnly.Parse(r.GetString(1)),Enum.Parse<MoneyDirection>(r.GetString(2)),M(r.GetInt64(3)),r.GetString(4),r.GetString(5),N(r,6),G(r,7),G(r,8),G(r,9),G(r,10),G(r,11),G(r,12),M(r.GetInt64(13)),Enum.Parse<MoneySource>(r.GetString(14)),Enum.Parse<MoneyRecordState>(r.GetString(15)),G(r,16)));
        return rows;
    }
    /// <summary>
    /// Adds a Confirmed owner-entered record. Amount must be positive and category and description
    /// non-blank; the date is stored as given. The record and its CREATED and CONFIRMED events
    /// share one transaction.
    /// </summary>
    public async Task<Guid> AddManualAsync(MoneyRecordDraft d,CancellationToken ct=default){
        if(d.Amount<=0||string.IsNullOrWhiteSpace(d.Category)||string.IsNullOrWhiteSpace(d.Description))throw new ArgumentException("Date, amount, category and description are required.");
        Guid id=Guid.NewGuid();using var c=await db.OpenAsync(ct);using var t=(Microsoft.Data.Sqlite.SqliteTransaction)await c.BeginTransactionAsync(ct);
        // Category and description are trimmed before storing; party, job, customer, reference and
        // note may be null and are stored as NULL. VAT goes through C like the amount, so 2.505 is
        // stored as 251.
        await Exec(c,t,"INSERT INTO money_records(id,date,direction,amount_cents,category,description,party,job_id,customer_id,vat_cents,source,state,reference,note,created_utc,updated_utc) VALUES($id,$date,$direction,$amount,$category,$description,$party,$job,$customer,$vat,'Manual','Confirmed',$reference,$note,$utc,$utc)",ct,("$id",id),("$date",d.Date),("$direction",d.Direction),("$amount",C(d.Amount)),("$category",d.Category.Trim()),("$description",d.Description.Trim()),("$party",d.Party),("$job",d.JobId),("$customer",d.CustomerId),("$vat",C(d.VatAmount)),("$reference",d.Reference),("$note",d.Note),("$utc",clock.UtcNow));
        await Audit(c,t,"MONEY_RECORD_CREATED",id,new{State="Confirmed",Direction=d.Direction.ToString(),Source="Manual"},ct);await Audit(c,t,"MONEY_RECORD_CONFIRMED",id,new{State="Confirmed"},ct);await t.CommitAsync(ct);return id;
    }
    /// <summary>
    /// Corrects a record by adding an opposite entry instead of editing it: the new row copies the
    /// original with amount and VAT negated, is itself Confirmed, points back through
    /// reverses_record_id and is dated today in local time. The original keeps its Confirmed state,
    /// so confirmed sums net to zero: an Out record of 40.00 plus its reversal of -40.00 adds
    /// nothing to spent.
    /// </summary>
    public async Task<Guid> ReverseAsync(Guid id,string reason,CancellationToken ct=default){
        if(string.IsNullOrWhiteSpace(reason))throw new ArgumentException("A correction reason is required.");Guid reversal=Guid.NewGuid();using var c=await db.OpenAsync(ct);using var t=(Microsoft.Data.Sqlite.SqliteTransaction)await c.BeginTransactionAsync(ct);
        // INSERT ... SELECT adds a row only when the original exists, is Confirmed and has no
        // reversal yet, so any count other than one means a missing id, a non-confirmed record or
        // a repeat attempt, all reported with the same message.
        if(await Exec(c,t,"INSERT INTO money_records(id,date,direction,amount_cents,category,description,party,job_id,customer_id,invoice_id,vat_cents,source,state,reverses_record_id,note,created_utc,updated_utc) SELECT $new,$date,direction,-amount_cents,category,'Reversal: '||description,party,job_id,customer_id,invoice_id,-vat_cents,source,'Confirmed',id,$reason,$utc,$utc FROM money_records WHERE id=$id AND state='Confirmed' AND NOT EXISTS(SELECT 1 FROM money_records WHERE reverses_record_id=$id)",ct,("$new",reversal),("$date",DateOnly.FromDateTime(clock.LocalNow.Date)),("$reason",reason),("$utc",clock.UtcNow),("$id",id))!=1)throw new InvalidOperationException("This record cannot be reversed again.");
        // The history row and audit event go under the original id with the fixed reason code
        // OWNER_CORRECTION; the owner's own text is kept only as the reversal row's note.
        await History(c,t,id,"MONEY_RECORD_REVERSED","OWNER_CORRECTION",ct);await Audit(c,t,"MONEY_RECORD_REVERSED",id,new{State="Reversed",Reason="OWNER_CORRECTION",ReversalId=reversal},ct);await t.CommitAsync(ct);return reversal;
    }
    /// <summary>
    /// Builds the summary for the inclusive range from..to after reconciling. Dates are bound as
    /// ISO yyyy-MM-dd text, which sorts in date order, so BETWEEN works on the stored text.
    /// </summary>
    public async Task<MoneySummary> GetSummaryAsync(DateOnly from,DateOnly to,CancellationToken ct=default){
        await ReconcileInvoicePaymentsAsync(ct);using var c=await db.OpenAsync(ct);
        // Received and spent sum only Confirmed records, so Reversed mirrors drop out while
        // reversal entries, Confirmed with negative amounts, offset what they reverse.
        decimal received=M(Convert.ToInt64(await Scalar(c,"SELECT COALESCE(SUM(amount_cents),0) FROM money_records WHERE state='Confirmed' AND direction='In' AND date BETWEEN $from AND $to",ct,("$from",from),("$to",to))));
        decimal spent=M(Convert.ToInt64(await Scalar(c,"SELECT COALESCE(SUM(amount_cents),0) FROM money_records WHERE state='Confirmed' AND direction='Out' AND date BETWEEN $from AND $to",ct,("$from",from),("$to",to))));
        // Amount owed covers every non-draft invoice, not just the date range. Each invoice owes
        // gross less payments, imported opening settlement, credit notes and imported credit
        // notes, plus applied or reversed customer credit movements, floored at zero before
        // summing. Example: gross 120.00, payments 50.00 and a credit note of 20.00 leave 50.00;
        // payments of 130.00 give -10.00, clipped to 0 so one overpaid invoice cannot lower the
        // total owed on others.
        decimal owed=M(Convert.ToInt64(await Scalar(c,"SELECT COALESCE(SUM(MAX(0,i.gross_cents-COALESCE((SELECT SUM(amount_cents) FROM invoice_payments WHERE invoice_id=i.id),0)-COALESCE((SELECT amount_cents FROM imported_opening_settlements WHERE invoice_id=i.id),0)-COALESCE((SELECT SUM(amount_cents) FROM credit_notes WHERE invoice_id=i.id),0)-COALESCE((SELECT SUM(amount_cents) FROM imported_credit_notes WHERE invoice_id=i.id),0)+COALESCE((SELECT SUM(amount_cents) FROM customer_credit_movements WHERE invoice_id=i.id AND kind IN ('Applied','ApplicationReversed')),0))),0) FROM invoices i WHERE status<>'Draft'",ct)));
        // Review receipts and unmatched bank rows are counted across all dates, not only the
        // range.
        int receipts=Convert.ToInt32(await Scalar(c,"SELECT COUNT(*) FROM receipt_documents WHERE state IN ('NeedsReview','FailedSafe')",ct));
        int bank=Convert.ToInt32(await Scalar(c,"SELECT COUNT(*) FROM bank_import_rows WHERE state='Unmatched'",ct));
        // Output VAT counts invoices by invoice date within the range, drafts excluded.
        decimal outputVat=M(Convert.ToInt64(await Scalar(c,"SELECT COALESCE(SUM(vat_cents),0) FROM invoices WHERE status<>'Draft' AND invoice_date BETWEEN $from AND $to",ct,("$from",from),("$to",to))));
        // Credit note VAT is the note's share of its invoice's VAT, amount × vat ÷ gross: a 60.00
        // note against a 120.00 invoice carrying 20.00 VAT removes 10.00. An invoice with zero
        // gross contributes nothing, so there is no division by zero.
        decimal creditVat=M(Convert.ToInt64(await Scalar(c,"SELECT COALESCE(SUM(CASE WHEN i.gross_cents=0 THEN 0 ELSE n.amount_cents*i.vat_cents/i.gross_cents END),0) FROM credit_notes n JOIN invoices i ON i.id=n.invoice_id WHERE n.issue_date BETWEEN $from AND $to",ct,("$from",from),("$to",to))));
        decimal sales=outputVat-creditVat;
        // Purchase VAT comes from confirmed Out records in the range, such as confirmed receipts
        // and manual expenses.
        decimal purchase=M(Convert.ToInt64(await Scalar(c,"SELECT COALESCE(SUM(vat_cents),0) FROM money_records WHERE state='Confirmed' AND direction='Out' AND date BETWEEN $from AND $to",ct,("$from",from),("$to",to))));
        // Adjustments are stored as positive amounts with the direction giving the sign:
        // AddToRecordedVat adds, any other direction subtracts.
        decimal adjustment=M(Convert.ToInt64(await Scalar(c,"SELECT COALESCE(SUM(CASE WHEN direction='AddToRecordedVat' THEN amount_cents ELSE -amount_cents END),0) FROM vat_adjustments WHERE date BETWEEN $from AND $to",ct,("$from",from),("$to",to))));
        // Net is received minus spent; the sales, purchase and adjustment VAT figures are returned
        // separately and not combined here.
        return new(received,spent,received-spent,owed,receipts,bank,sales,purchase,adjustment);
    }
    /// <summary>
    /// Imports a receipt file: reads it into memory, validates it, hashes it, stores an encrypted
    /// copy and adds a NeedsReview receipt row, flagged when its hash is already known. The row
    /// insert runs without a transaction and each audit event goes through AuditStandalone, so
    /// every write here commits on its own.
    /// </summary>
    public async Task<ReceiptRecord> ImportReceiptAsync(Stream source,string fileName,CancellationToken ct=default){
        await using var memory=new MemoryStream();await source.CopyToAsync(memory,ct);var bytes=memory.ToArray();
        // Validation gets the file name, the full length and at most the first 16 bytes, so a file
        // shorter than 16 bytes passes a shorter span instead of failing the slice.
        LocalDocumentValidator.Validate(fileName,bytes.AsSpan(0,Math.Min(16,bytes.Length)),bytes.Length,false);
        // The hash is SHA-256 of the exact bytes in upper-case hex. CopyToAsync left the position
        // at the end, so it is reset and encryption starts from the first byte.
        string hash=Convert.ToHexString(SHA256.HashData(bytes));memory.Position=0;var attachment=await attachments.EncryptAsync(memory,ct);var id=Guid.NewGuid();
        using var c=await db.OpenAsync(ct);var count=await Scalar(c,"SELECT COUNT(*) FROM receipt_documents WHERE sha256=$hash",ct,("$hash",hash));
        // Any earlier receipt with the same hash, in any state, makes this one ExactDuplicate;
        // ConfirmReceiptAsync later refuses to confirm such a receipt.
        var duplicate=Convert.ToInt64(count)>0?"ExactDuplicate":"New";
        // Only the bare file name is stored, without any directory part; extraction_version 0
        // marks that no OCR suggestions have been saved yet.
        await Exec(c,null,"INSERT INTO receipt_documents(id,attachment_id,file_name,sha256,state,duplicate_state,quality,extraction_version,imported_utc,updated_utc) VALUES($id,$attachment,$name,$hash,'NeedsReview',$duplicate,'Manual entry required',0,$utc,$utc)",ct,("$id",id),("$attachment",attachment),("$name",Path.GetFileName(fileName)),("$hash",hash),("$duplicate",duplicate),("$utc",clock.UtcNow));
        await AuditStandalone("RECEIPT_IMPORTED",id,new{State="NeedsReview",Duplicate=duplicate},ct);if(duplicate=="ExactDuplicate")await AuditStandalone("RECEIPT_DUPLICATE_FLAGGED",id,new{State="NeedsReview",Reason="EXACT_HASH"},ct);await AuditStandalone("RECEIPT_OCR_QUEUED",id,new{State="NeedsReview"},ct);
        // The returned record mirrors the inserted row, with all extracted fields null.
        return new(id,clock.UtcNow,Path.GetFileName(fileName),ReceiptState.NeedsReview,duplicate,null,null,null,null,null,null,"Manual entry required",null);
    }
    /// <summary>
    /// Looks up the receipt's attachment id and decrypts that attachment into destination; an
    /// unknown receipt id yields a null scalar and throws. The id is stored as text and parsed back
    /// into a Guid.
    /// </summary>
    public async Task LoadReceiptAttachmentAsync(Guid receiptId,Stream destination,CancellationToken ct=default){using var c=await db.OpenAsync(ct);var id=await Scalar(c,"SELECT attachment_id FROM receipt_documents WHERE id=$id",ct,("$id",receiptId))??throw new InvalidOperationException("Receipt not found.");await attachments.DecryptAsync(Guid.Parse((string)id),destination,ct);}
    /// <summary>
    /// Replaces the saved OCR fields for a receipt and copies the suggested values onto the receipt
    /// row, all in one transaction.
    /// </summary>
    public async Task SaveReceiptSuggestionsAsync(Guid receiptId,ReceiptSuggestions s,CancellationToken ct=default)
    {
        using var c=await db.OpenAsync(ct);using var t=(Microsoft.Data.Sqlite.SqliteTransaction)await c.BeginTransactionAsync(ct);
        // Earlier extraction fields are deleted first, so repeated OCR runs leave only the latest
        // five field rows.
        await Exec(c,t,"DELETE FROM receipt_extraction_fields WHERE receipt_id=$id",ct,("$id",receiptId));
        // Field rows are inserted positionally, so the VALUES order has to match the table's
        // column order.
        foreach(var(name,field)in new[]{("Supplier",s.Supplier),("Date",s.Date),("Total",s.Total),("VAT",s.Vat),("Reference",s.Reference)})
            await Exec(c,t,"INSERT INTO receipt_extraction_fields VALUES($field,$receipt,$name,$value,$quality,NULL,1)",ct,("$field",Guid.NewGuid()),("$receipt",receiptId),("$name",name),("$value",field.Value),("$quality",field.Quality));
        // The quality text asks for a check when any of the five fields is marked PleaseCheck;
        // otherwise it still asks for confirmation, since suggestions never confirm a receipt.
        string quality=new[]{s.Supplier,s.Date,s.Total,s.Vat,s.Reference}.Any(x=>x.Quality==SuggestedFieldQuality.PleaseCheck)
            ?"Please check OCR suggestions"
            :"OCR suggestions - user confirmation required";
        // Only a receipt still in NeedsReview takes the suggested values, so OCR finishing after
        // confirmation leaves confirmed values alone, although the field rows above are still
        // replaced. Total and VAT parse with invariant culture: "12.50" becomes 1250 cents, and
        // text that doesn't parse is stored as NULL.
        await Exec(c,t,"UPDATE receipt_documents SET supplier=$supplier,receipt_date=$date,total_cents=$total,vat_cents=$vat,quality=$quality,extraction_version=1,updated_utc=$utc WHERE id=$id AND state='NeedsReview'",ct,
            ("$supplier",s.Supplier.Value),("$date",s.Date.Value),("$total",decimal.TryParse(s.Total.Value,NumberStyles.Number,CultureInfo.InvariantCulture,out var total)?C(total):null),("$vat",decimal.TryParse(s.Vat.Value,NumberStyles.Number,CultureInfo.InvariantCulture,out var vat)?C(vat):null),("$quality",quality),("$utc",clock.UtcNow),("$id",receiptId));
        // The audit event is written whether or not the receipt row was updated.
        await Audit(c,t,"RECEIPT_OCR_COMPLETED",receiptId,new{State="NeedsReview",Quality=quality,Version=s.ParserVersion},ct);await t.CommitAsync(ct);
    }
    /// <summary>
    /// Returns up to 500 receipts, newest import first; receipt date, total and VAT stay null until
    /// suggested or confirmed.
    /// </summary>
    public async Task<IReadOnlyList<ReceiptRecord>> QueryReceiptsAsync(CancellationToken ct=default){
        using var c=await db.OpenAsync(ct);using var q=c.CreateCommand();q.CommandText="SELECT id,imported_utc,file_name,state,duplicate_state,supplier,receipt_date,total_cents,vat_cents,category,job_id,quality,receipt_reference FROM receipt_documents ORDER BY imported_utc DESC LIMIT 500";
        var rows=new List<ReceiptRecord>();using var r=await q.ExecuteReaderAsync(ct);
        while(await r.ReadAsync(ct))rows.Add(new(Guid.Parse(r.GetString(0)),DateTimeOffset.Parse(r.GetString(1)),r.GetString(2),Enum.Parse<ReceiptState>(r.GetString(3)),r.GetString(4),N(r,5),r.IsDBNull(6)?null:DateOnly.Parse(r.GetString(6)),r.IsDBNull(7)?null:M(r.GetInt64(7)),r.IsDBNull(8)?null:M(r.GetInt64(8)),N(r,9),G(r,10),r.GetString(11),N(r,12)));
        return rows;
    }
    /// <summary>
    /// Confirms a reviewed receipt: refuses exact duplicates, gives the receipt a reference if it
    /// has none, marks it Confirmed with the owner's values and creates the matching Out money
    /// record, all in one transaction.
    /// </summary>
    public async Task<Guid> ConfirmReceiptAsync(Guid receiptId,ReceiptConfirmation x,CancellationToken ct=default)
    {
        if(x.Total<=0||string.IsNullOrWhiteSpace(x.Supplier)||string.IsNullOrWhiteSpace(x.Category))throw new ArgumentException("Supplier, date, amount and category are required.");
        Guid record=Guid.NewGuid();using var c=await db.OpenAsync(ct);using var t=(Microsoft.Data.Sqlite.SqliteTransaction)await c.BeginTransactionAsync(ct);
        // A missing receipt yields a null scalar, which converts to an empty string and so is not
        // treated as a duplicate here.
        if(string.Equals(Convert.ToString(await Scalar(c,t,"SELECT duplicate_state FROM receipt_documents WHERE id=$id",ct,("$id",receiptId)),System.Globalization.CultureInfo.InvariantCulture),"ExactDuplicate",StringComparison.Ordinal))
            throw new InvalidOperationException("This exact receipt or document has already been imported. Use the original receipt instead of creating the expense again.");
        object? reference=await Scalar(c,t,"SELECT receipt_reference FROM receipt_documents WHERE id=$id",ct,("$id",receiptId));
        // Ensure confirmation always has a reference.
        string? receiptReference=reference is DBNull?null:reference as string;
        // A blank stored reference takes the next sequence value, zero-padded to six digits:
        // next_value 42 gives R000042 and moves the counter to 43. Read and increment share the
        // transaction, so a later failure rolls the counter back along with everything else.
        if(string.IsNullOrWhiteSpace(receiptReference)){
            long next=Convert.ToInt64(await Scalar(c,t,"SELECT next_value FROM receipt_sequence WHERE id=1",ct));
            receiptReference=$"R{next:000000}";
            await Exec(c,t,"UPDATE receipt_sequence SET next_value=next_value+1 WHERE id=1",ct);
        }
        // state<>'Confirmed' stops a second confirmation from overwriting the receipt, and
        // COALESCE keeps any stored reference ahead of the generated one.
        await Exec(c,t,"UPDATE receipt_documents SET state='Confirmed',supplier=$supplier,receipt_date=$date,total_cents=$total,vat_cents=$vat,category=$category,job_id=$job,quality='User confirmed',receipt_reference=COALESCE(receipt_reference,$receiptReference),updated_utc=$utc WHERE id=$id AND state<>'Confirmed'",ct,("$supplier",x.Supplier),("$date",x.Date),("$total",C(x.Total)),("$vat",C(x.VatAmount)),("$category",x.Category),("$job",x.JobId),("$receiptReference",receiptReference),("$utc",clock.UtcNow),("$id",receiptId));
        // The money record carries the owner's reference from the confirmation, not the receipt
        // reference generated above, and links back through receipt_id. An ignored insert returns
        // zero and is taken as an earlier confirmation.
        int moneyInserted=await Exec(c,t,"INSERT OR IGNORE INTO money_records(id,date,direction,amount_cents,category,description,party,job_id,receipt_id,vat_cents,source,state,reference,created_utc,updated_utc) VALUES($record,$date,'Out',$total,$category,'Receipt purchase',$supplier,$job,$receipt,$vat,'Receipt','Confirmed',$reference,$utc,$utc)",ct,("$record",record),("$date",x.Date),("$total",C(x.Total)),("$category",x.Category),("$supplier",x.Supplier),("$job",x.JobId),("$receipt",receiptId),("$vat",C(x.VatAmount)),("$reference",x.Reference),("$utc",clock.UtcNow));
        // Throwing here leaves the transaction uncommitted, so the receipt update and the sequence
        // increment are undone as well.
        if(moneyInserted==0)throw new InvalidOperationException("This receipt has already been confirmed.");
        // Two events are written: one on the receipt, including its reference, and one on the new
        // money record.
        await Audit(c,t,"RECEIPT_CONFIRMED",receiptId,new{State="Confirmed",MoneyRecordId=record,Reference=receiptReference},ct);await Audit(c,t,"MONEY_RECORD_CONFIRMED",record,new{State="Confirmed",Source="Receipt"},ct);await t.CommitAsync(ct);
        return record;
    }
    /// <summary>
    /// Corrects a confirmed receipt in place: snapshots its previous values into
    /// receipt_correction_history, overwrites them, and updates the linked confirmed money record
    /// to match, in one transaction.
    /// </summary>
    public async Task CorrectReceiptAsync(Guid receiptId,ReceiptConfirmation x,CancellationToken ct=default)
    {
        if(x.Total<=0||string.IsNullOrWhiteSpace(x.Supplier)||string.IsNullOrWhiteSpace(x.Category))throw new ArgumentException("Supplier, date, amount and category are required.");
        using var c=await db.OpenAsync(ct);using var t=(Microsoft.Data.Sqlite.SqliteTransaction)await c.BeginTransactionAsync(ct);
        // A receipt that isn't Confirmed, or whose reference is null, yields no string and throws
        // before anything is written.
        var reference=await Scalar(c,t,"SELECT receipt_reference FROM receipt_documents WHERE id=$id AND state='Confirmed'",ct,("$id",receiptId)) is string found?found:throw new InvalidOperationException("Confirm this receipt before correcting it.");
        // The snapshot copies the values as they stand before the update below, so this insert
        // must stay first.
        await Exec(c,t,"INSERT INTO receipt_correction_history SELECT $history,id,supplier,receipt_date,total_cents,vat_cents,category,job_id,$utc FROM receipt_documents WHERE id=$id",ct,("$history",Guid.NewGuid()),("$utc",clock.UtcNow),("$id",receiptId));
        await Exec(c,t,"UPDATE receipt_documents SET supplier=$supplier,receipt_date=$date,total_cents=$total,vat_cents=$vat,category=$category,job_id=$job,quality='Owner corrected',updated_utc=$utc WHERE id=$id",ct,("$supplier",x.Supplier),("$date",x.Date),("$total",C(x.Total)),("$vat",C(x.VatAmount)),("$category",x.Category),("$job",x.JobId),("$utc",clock.UtcNow),("$id",receiptId));
        // Only Confirmed records linked through receipt_id change, and the owner's reference
        // replaces the record's reference.
        await Exec(c,t,"UPDATE money_records SET date=$date,amount_cents=$total,vat_cents=$vat,category=$category,party=$supplier,job_id=$job,reference=$note,updated_utc=$utc WHERE receipt_id=$id AND state='Confirmed'",ct,("$date",x.Date),("$total",C(x.Total)),("$vat",C(x.VatAmount)),("$category",x.Category),("$supplier",x.Supplier),("$job",x.JobId),("$note",x.Reference),("$utc",clock.UtcNow),("$id",receiptId));
        await Audit(c,t,"RECEIPT_CORRECTED",receiptId,new{Reference=reference,MoneyRecordUpdated=true},ct);await t.CommitAsync(ct);
    }
    /// <summary>
    /// Imports a bank CSV in one pass: finds columns by header names, parses each data line and
    /// inserts rows as Unmatched under a new batch, counting rows the insert ignores as duplicates.
    /// Batch and rows share one transaction.
    /// </summary>
    public async Task<Guid> ImportBankCsvAsync(Stream csv,string sourceLabel,CancellationToken ct=default)
    {
        // The hash covers the raw bytes, including any byte order mark, and is stored on the
        // batch; the position is then reset so the reader starts from the first byte.
        await using var memory=new MemoryStream();await csv.CopyToAsync(memory,ct);string hash=Convert.ToHexString(SHA256.HashData(memory.ToArray()));memory.Position=0;
        using var reader=new StreamReader(memory,Encoding.UTF8,true,leaveOpen:true);
        // The first line has to be the header; a stream with no lines throws.
        string[] header=SplitCsv(await reader.ReadLineAsync(ct)??throw new InvalidDataException("CSV is empty."));
        // Picks the first header cell that contains any of the given words, ignoring case, or -1:
        // "Transaction Date" matches "date", and "Paid out (debit)" matches "debit".
        int Find(string[] names)=>Array.FindIndex(header,x=>names.Any(n=>x.Contains(n,StringComparison.OrdinalIgnoreCase)));
        int dateCol=Find(["date"]),descCol=Find(["description","details","narrative"]),amountCol=Find(["amount"]),inCol=Find(["money in","credit"]),outCol=Find(["money out","debit"]);
        // Date and description are required, plus either an amount column or both money-in and
        // money-out columns; when an amount column is found it takes precedence over the pair.
        if(dateCol<0||descCol<0||(amountCol<0&&(inCol<0||outCol<0)))throw new InvalidDataException("Map or name columns Date, Description, and either Amount or Money In/Money Out.");
        Guid batch=Guid.NewGuid();using var c=await db.OpenAsync(ct);using var t=(Microsoft.Data.Sqlite.SqliteTransaction)await c.BeginTransactionAsync(ct);
        await Exec(c,t,"INSERT INTO bank_import_batches VALUES($id,$label,$hash,$utc,NULL,'Processing',0,0,0)",ct,("$id",batch),("$label",sourceLabel),("$hash",hash),("$utc",clock.UtcNow));
        // row starts at 1 for the header line, so data lines number from 2 and rows_read is later
        // stored as row - 1.
        int row=1,imported=0,duplicates=0;
        while(await reader.ReadLineAsync(ct) is {} line)
        {
            // Lines shorter than the highest column index in use are skipped; columns not found
            // are -1 and don't raise that bar. Skipped lines still count as read but as neither
            // imported nor duplicate.
            row++;string[] f=SplitCsv(line);if(f.Length<=Math.Max(dateCol,Math.Max(descCol,Math.Max(amountCol,Math.Max(inCol,outCol)))))continue;
            // Dates parse with en-GB rules, day before month; lines whose date doesn't parse are
            // skipped.
            if(!DateOnly.TryParse(f[dateCol],CultureInfo.GetCultureInfo("en-GB"),DateTimeStyles.None,out var date))continue;
            decimal amount;MoneyDirection direction;
            // A signed amount sets the direction by its sign, with zero taken as In, and keeps its
            // absolute value. With separate columns a positive money-in makes the row In,
            // otherwise it is Out with the money-out value: in "" and out "£12.50" gives Out
            // 12.50, and blank in both gives Out 0.00. Clean strips the pound sign and commas
            // before parsing.
            if(amountCol>=0){if(!decimal.TryParse(Clean(f[amountCol]),NumberStyles.Number|NumberStyles.AllowCurrencySymbol,CultureInfo.GetCultureInfo("en-GB"),out amount))continue;direction=amount<0?MoneyDirection.Out:MoneyDirection.In;amount=Math.Abs(amount);}
            else{decimal inc=decimal.TryParse(Clean(f[inCol]),NumberStyles.Number|NumberStyles.AllowCurrencySymbol,CultureInfo.GetCultureInfo("en-GB"),out var x)?x:0,ou=decimal.TryParse(Clean(f[outCol]),NumberStyles.Number|NumberStyles.AllowCurrencySymbol,CultureInfo.GetCultureInfo("en-GB"),out var y)?y:0;direction=inc>0?MoneyDirection.In:MoneyDirection.Out;amount=Math.Abs(inc>0?inc:ou);}
            // The fingerprint hashes the source label, ISO date, direction, whole cents and
            // upper-cased description, so the same line imported again under the same label gives
            // the same value. It has no reference and uses the label as given, unlike the key
            // built by Fingerprint.
            string desc=f[descCol].Trim(),fingerprint=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{sourceLabel}|{date:O}|{direction}|{C(amount)}|{desc.Trim().ToUpperInvariant()}")));
            // A return of one counts as imported; any other count, meaning the insert was ignored,
            // counts as a duplicate.
            if(await Exec(c,t,"INSERT OR IGNORE INTO bank_import_rows VALUES($id,$batch,$row,$date,$description,$amount,$direction,NULL,$fingerprint,'Unmatched',NULL,$utc)",ct,("$id",Guid.NewGuid()),("$batch",batch),("$row",row),("$date",date),("$description",desc),("$amount",C(amount)),("$direction",direction),("$fingerprint",fingerprint),("$utc",clock.UtcNow))==1)imported++;else duplicates++;
        }
        // Batch totals are written at the end, inside the same transaction as the rows.
        await Exec(c,t,"UPDATE bank_import_batches SET completed_utc=$utc,status='Completed',rows_read=$read,rows_imported=$imported,rows_duplicate=$duplicates WHERE id=$id",ct,("$utc",clock.UtcNow),("$read",row-1),("$imported",imported),("$duplicates",duplicates),("$id",batch));
        await t.CommitAsync(ct);return batch;
    }
    /// <summary>
    /// Returns up to 1000 bank rows in any state, newest date first and later source rows first
    /// within a date.
    /// </summary>
    public async Task<IReadOnlyList<BankRow>> QueryBankRowsAsync(CancellationToken ct=default){using var c=await db.OpenAsync(ct);using var q=c.CreateCommand();q.CommandText="SELECT id,batch_id,date,description,amount_cents,direction,state,matched_money_record_id FROM bank_import_rows ORDER BY date DESC,row_number DESC LIMIT 1000";var rows=new List<BankRow>();using var r=await q.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))rows.Add(new(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),DateOnly.Parse(r.GetString(2)),r.GetString(3),M(r.GetInt64(4)),Enum.Parse<MoneyDirection>(r.GetString(5)),r.GetString(6),G(r,7)));return rows;}
    /// <summary>
    /// Links a bank row to an existing record when both have the same cents and direction, the row
    /// is still Unmatched and no other matched row points at that record. Success is read from the
    /// update's row count, so any failed condition gives the same error and no audit event.
    /// </summary>
    public async Task MatchBankRowAsync(Guid bankRowId,Guid moneyRecordId,CancellationToken ct=default)
    {
        using var c=await db.OpenAsync(ct);using var t=(Microsoft.Data.Sqlite.SqliteTransaction)await c.BeginTransactionAsync(ct);
        if(await Exec(c,t,"UPDATE bank_import_rows SET state='Matched',matched_money_record_id=$money WHERE id=$id AND state='Unmatched' AND EXISTS(SELECT 1 FROM money_records m WHERE m.id=$money AND m.amount_cents=bank_import_rows.amount_cents AND m.direction=bank_import_rows.direction) AND NOT EXISTS(SELECT 1 FROM bank_import_rows b WHERE b.matched_money_record_id=$money AND b.state='Matched')",ct,("$money",moneyRecordId),("$id",bankRowId))!=1)throw new InvalidOperationException("The bank row and money record must have the same direction and amount and cannot already be reconciled.");
        await Audit(c,t,"BANK_MATCH_CONFIRMED",bankRowId,new{State="Matched",MoneyRecordId=moneyRecordId},ct);await t.CommitAsync(ct);
    }
    /// <summary>
    /// Creates a Confirmed money record from an Unmatched bank row, copying its date, direction,
    /// amount and description with zero VAT, and marks the row Matched to it. The record keeps
    /// bank_row_id, which later stops UnmatchBankRowAsync from detaching the row.
    /// </summary>
    public async Task<Guid> CreateFromBankRowAsync(Guid bankRowId,string category,CancellationToken ct=default)
    {
        var id=Guid.NewGuid();using var c=await db.OpenAsync(ct);using var t=(Microsoft.Data.Sqlite.SqliteTransaction)await c.BeginTransactionAsync(ct);
        // INSERT ... SELECT inserts nothing when the row is missing or no longer Unmatched, so the
        // check below also catches a repeated call.
        int created=await Exec(c,t,"INSERT OR IGNORE INTO money_records(id,date,direction,amount_cents,category,description,bank_row_id,vat_cents,source,state,created_utc,updated_utc) SELECT $record,date,direction,amount_cents,$category,description,id,0,'BankImport','Confirmed',$utc,$utc FROM bank_import_rows WHERE id=$id AND state='Unmatched'",ct,("$record",id),("$category",category),("$utc",clock.UtcNow),("$id",bankRowId));
        if(created!=1)throw new InvalidOperationException("This bank row has already been handled.");
        // The row update needs no state test: the insert above already found the row Unmatched
        // inside this transaction.
        await Exec(c,t,"UPDATE bank_import_rows SET state='Matched',matched_money_record_id=$record WHERE id=$id",ct,("$record",id),("$id",bankRowId));await Audit(c,t,"MONEY_RECORD_CREATED",id,new{State="Confirmed",Source="BankImport"},ct);await Audit(c,t,"MONEY_RECORD_CONFIRMED",id,new{State="Confirmed"},ct);await Audit(c,t,"BANK_MATCH_CONFIRMED",bankRowId,new{State="Matched",MoneyRecordId=id},ct);await t.CommitAsync(ct);return id;
    }
    /// <summary>
    /// Records a VAT adjustment as a positive amount with a direction; GetSummaryAsync applies the
    /// sign from that direction.
    /// </summary>
    public async Task<Guid> AddVatAdjustmentAsync(DateOnly date,decimal amount,VatAdjustmentDirection direction,string reason,string source,CancellationToken ct=default)
    {
        if(amount<=0||string.IsNullOrWhiteSpace(reason))throw new ArgumentException("Amount and reason are required.");
        Guid id=Guid.NewGuid();using var c=await db.OpenAsync(ct);using var t=(Microsoft.Data.Sqlite.SqliteTransaction)await c.BeginTransactionAsync(ct);
        // Values are inserted positionally and must follow the table's column order.
        await Exec(c,t,"INSERT INTO vat_adjustments VALUES($id,$date,$amount,$direction,$reason,$source,$utc)",ct,("$id",id),("$date",date),("$amount",C(amount)),("$direction",direction),("$reason",reason),("$source",source),("$utc",clock.UtcNow));
        await Audit(c,t,"VAT_ADJUSTMENT_CREATED",id,new{State="Recorded",Direction=direction.ToString(),Source=source},ct);await t.CommitAsync(ct);return id;
    }
    /// <summary>
    /// Returns every adjustment, newest date first, with no row limit.
    /// </summary>
    public async Task<IReadOnlyList<VatAdjustment>> QueryVatAdjustmentsAsync(CancellationToken ct=default){using var c=await db.OpenAsync(ct);using var q=c.CreateCommand();q.CommandText="SELECT id,date,amount_cents,direction,reason,source FROM vat_adjustments ORDER BY date DESC";var x=new List<VatAdjustment>();using var r=await q.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))x.Add(new(Guid.Parse(r.GetString(0)),DateOnly.Parse(r.GetString(1)),M(r.GetInt64(2)),Enum.Parse<VatAdjustmentDirection>(r.GetString(3)),r.GetString(4),r.GetString(5)));return x;}
    /// <summary>
    /// Records a free-text accountant note. Title and note must be non-blank; the amount is
    /// optional and stored as NULL when absent, and source is stored as given.
    /// </summary>
    public async Task<Guid> AddAccountantNoteAsync(DateOnly date,string title,decimal? amount,string note,string source,CancellationToken ct=default)
    {
        if(string.IsNullOrWhiteSpace(title)||string.IsNullOrWhiteSpace(note))throw new ArgumentException("Title and note are required.");
        Guid id=Guid.NewGuid();using var c=await db.OpenAsync(ct);using var t=(Microsoft.Data.Sqlite.SqliteTransaction)await c.BeginTransactionAsync(ct);
        await Exec(c,t,"INSERT INTO manual_accountant_notes VALUES($id,$date,$title,$amount,$note,$source,$utc)",ct,("$id",id),("$date",date),("$title",title),("$amount",amount.HasValue?C(amount.Value):null),("$note",note),("$source",source),("$utc",clock.UtcNow));
        await Audit(c,t,"ACCOUNTANT_NOTE_CREATED",id,new{State="Recorded",Source=source},ct);await t.CommitAsync(ct);return id;
    }
    /// <summary>
    /// Returns every note, newest date first; the amount stays null when none was given.
    /// </summary>
    public async Task<IReadOnlyList<AccountantNote>> QueryAccountantNotesAsync(CancellationToken ct=default){using var c=await db.OpenAsync(ct);using var q=c.CreateCommand();q.CommandText="SELECT id,date,title,amount_cents,note,source FROM manual_accountant_notes ORDER BY date DESC";var x=new List<AccountantNote>();using var r=await q.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))x.Add(new(Guid.Parse(r.GetString(0)),DateOnly.Parse(r.GetString(1)),r.GetString(2),r.IsDBNull(3)?null:M(r.GetInt64(3)),r.GetString(4),r.GetString(5)));return x;}

    /// <summary>
    /// Builds the money attention list: up to 20 receipts still in review, up to 20 unmatched bank
    /// rows, then one summary item for the current local month. No reconcile runs first, so the
    /// month totals use records already in money_records.
    /// </summary>
    public async Task<IReadOnlyList<AttentionItem>> GetMoneyAttentionAsync(CancellationToken ct=default)
    {
        using var c=await db.OpenAsync(ct);
        var items=new List<AttentionItem>();
        using(var q=c.CreateCommand())
        {
            // Receipt attention is limited to records that still need human review.
            q.CommandText="SELECT id,coalesce(supplier,'Receipt'),receipt_date,total_cents FROM receipt_documents WHERE state IN ('NeedsReview','FailedSafe') ORDER BY imported_utc DESC LIMIT 20";
            using var r=await q.ExecuteReaderAsync(ct);
            while(await r.ReadAsync(ct))
            {
                var id=Guid.Parse(r.GetString(0));
                // Details join the supplier (or "Receipt" when there is none), the receipt date as
                // dd/MM/yy and the total, dropping whichever are missing, separated by " · ".
                var details=string.Join(" · ",new[]{r.GetString(1),r.IsDBNull(2)?null:DateOnly.Parse(r.GetString(2)).ToString("dd/MM/yy"),r.IsDBNull(3)?null:Money.Of(r.GetInt64(3)/100m).ToString()}.Where(x=>x!=null));
                // The item key is "receipt:" plus the id, keeping it distinct from the "bank:"
                // keys built below.
                items.Add(new(id,AttentionCategory.NeedsYou,"Receipt needs details",$"{details}. Office couldn't read all the details.","money-records",$"receipt:{id}",id,"Check Receipt","Receipt details must be confirmed by you before they affect Money & Records."));
            }
        }
        using(var q=c.CreateCommand())
        {
            q.CommandText="SELECT id,description,date,amount_cents,direction FROM bank_import_rows WHERE state='Unmatched' ORDER BY date DESC LIMIT 20";
            using var r=await q.ExecuteReaderAsync(ct);
            while(await r.ReadAsync(ct))
            {
                var id=Guid.Parse(r.GetString(0)); var amount=Money.Of(r.GetInt64(3)/100m);
                // The direction text is lower-cased for display, so the line ends in "in" or
                // "out".
                items.Add(new(id,AttentionCategory.NeedsYou,"Bank transaction needs matching",$"{r.GetString(1)} · {DateOnly.Parse(r.GetString(2)):dd/MM/yy} · {amount} {r.GetString(4).ToLowerInvariant()}","money-records",$"bank:{id}",id,"Review Match","Matching prevents the same money being counted twice."));
            }
        }
        // The window runs from the first day of the month up to, but not including, the first day
        // of the next, covering the whole current month.
        var monthStart=new DateOnly(clock.LocalNow.Year,clock.LocalNow.Month,1);var nextMonth=monthStart.AddMonths(1);
        // COALESCE already returns 0 for an empty month; the value comes back boxed and is
        // converted to cents.
        var received=Convert.ToInt64(await Scalar(c,"SELECT COALESCE(SUM(amount_cents),0) FROM money_records WHERE state='Confirmed' AND direction='In' AND date>=$start AND date<$end",ct,("$start",monthStart),("$end",nextMonth))??0);
        var spent=Convert.ToInt64(await Scalar(c,"SELECT COALESCE(SUM(amount_cents),0) FROM money_records WHERE state='Confirmed' AND direction='Out' AND date>=$start AND date<$end",ct,("$start",monthStart),("$end",nextMonth))??0);
        // Guid.Empty and a null entity id mark the summary as not tied to any record.
        items.Add(new(Guid.Empty,AttentionCategory.Information,"Money this month",$"{Money.Of(received/100m)} received · {Money.Of(spent/100m)} spent","money-records","money:month-summary",null,"View Money","Confirmed records only; items still needing review are excluded."));
        return items;
    }

    /// <summary>
    /// Strips pound signs and comma thousands separators and trims: "£1,234.50" becomes "1234.50",
    /// and a minus sign is kept.
    /// </summary>
    static string Clean(string x)=>x.Replace("£","",StringComparison.Ordinal).Replace(",","",StringComparison.Ordinal).Trim();
    /// <summary>
    /// Splits one CSV line on commas outside double quotes. Quote characters toggle the quoted
    /// state and are dropped, while a doubled quote inside a quoted field yields one literal quote.
    /// Each line is split on its own, so a quoted field running over several lines is not joined.
    /// </summary>
    static string[] SplitCsv(string line)
    {
        var values=new List<string>();var sb=new StringBuilder();bool quoted=false;
        for(int i=0;i<line.Length;i++)
        {
            char ch=line[i];
            if(ch=='"')
            {
                if(quoted&&i+1<line.Length&&line[i+1]=='"'){sb.Append('"');i++;}
                else quoted=!quoted;
            }
            else if(ch==','&&!quoted){values.Add(sb.ToString());sb.Clear();}
            else sb.Append(ch);
        }
        // The last field is always added, so an empty line gives one empty field and "a,,b" gives
        // "a", "" and "b".
        values.Add(sb.ToString());return values.ToArray();
    }
    /// <summary>
    /// Adds a history row for a money record under a new id, stamped with the clock's UTC time.
    /// </summary>
    async Task History(Microsoft.Data.Sqlite.SqliteConnection c,Microsoft.Data.Sqlite.SqliteTransaction t,Guid id,string type,string reason,CancellationToken ct)=>await Exec(c,t,"INSERT INTO money_record_history VALUES($history,$id,$utc,$type,$reason)",ct,("$history",Guid.NewGuid()),("$id",id),("$utc",clock.UtcNow),("$type",type),("$reason",reason));
    /// <summary>
    /// Runs a non-query with bound parameters and returns the count of changed rows; callers
    /// compare it with 1 to detect a failed conditional update or an ignored insert. A null
    /// transaction runs the command on its own.
    /// </summary>
    static async Task<int> Exec(Microsoft.Data.Sqlite.SqliteConnection c,Microsoft.Data.Sqlite.SqliteTransaction? t,string sql,CancellationToken ct,params (string,object?)[] args){using var q=c.CreateCommand();q.Transaction=t;q.CommandText=sql;Add(q,args);return await q.ExecuteNonQueryAsync(ct);}
    /// <summary>
    /// Overload for reads outside a transaction.
    /// </summary>
    static async Task<object?> Scalar(Microsoft.Data.Sqlite.SqliteConnection c,string sql,CancellationToken ct,params (string,object?)[] args)=>await Scalar(c,null,sql,ct,args);
    /// <summary>
    /// Returns the first column of the first row, or null when there is no row, which callers use
    /// to detect a missing id.
    /// </summary>
    static async Task<object?> Scalar(Microsoft.Data.Sqlite.SqliteConnection c,Microsoft.Data.Sqlite.SqliteTransaction? t,string sql,CancellationToken ct,params (string,object?)[] args){using var q=c.CreateCommand();q.Transaction=t;q.CommandText=sql;Add(q,args);return await q.ExecuteScalarAsync(ct);}
    /// <summary>
    /// Binds every parameter: null as DBNull, DateOnly and DateTimeOffset as round-trip ISO text,
    /// enums as their names, and anything else unchanged. Storing dates this way is what lets the
    /// text comparisons in the date filters sort in date order.
    /// </summary>
    static void Add(Microsoft.Data.Sqlite.SqliteCommand q,params (string,object?)[] args){foreach(var(n,v)in args)q.Parameters.AddWithValue(n,v is null?DBNull.Value:v is DateOnly d?d.ToString("O"):v is DateTimeOffset z?z.ToString("O"):v is Enum e?e.ToString():v);}
    /// <summary>
    /// Reads a nullable text column.
    /// </summary>
    static string? N(Microsoft.Data.Sqlite.SqliteDataReader r,int i)=>r.IsDBNull(i)?null:r.GetString(i);
    /// <summary>
    /// Reads a nullable id column stored as text.
    /// </summary>
    static Guid? G(Microsoft.Data.Sqlite.SqliteDataReader r,int i)=>r.IsDBNull(i)?null:Guid.Parse(r.GetString(i));

    // A CSV is opened in inspect-only mode first. The visible file rows are
    // retained separately from the detected header row.
    public async Task<BankImportInspection> InspectBankCsvAsync(string path, CancellationToken ct = default)
    {
        // At most 100 lines are kept, each split with SplitCsv.
        var rows=new List<IReadOnlyList<string>>();
        using var reader=new StreamReader(path,Encoding.UTF8,true);
        while(await reader.ReadLineAsync(ct) is {} line && rows.Count<100)rows.Add(SplitCsv(line));
        if(rows.Count==0)throw new InvalidDataException("CSV is empty.");
        int header=rows.Select((r,i)=>(i,count:r.Count(x=>HeaderWords.Contains(x.Trim(),StringComparer.OrdinalIgnoreCase)))).OrderByDescending(x=>x.count).ThenBy(x=>x.i).First().Item1;
        // Each column's key is C plus its zero-based index, which ParseBankRow parses back into a
        // position. A blank header shows as Column n counted from one, and the sample comes from
        // the first later line long enough to have that column, or is empty.
        var columns=rows[header].Select((x,i)=>new BankColumn($"C{i}",string.IsNullOrWhiteSpace(x)?$"Column {i+1}":x,rows.Skip(header+1).FirstOrDefault(r=>i<r.Count)?[i]??"")).ToList();
        // rows holds every kept line including the header, and header is its zero-based index.
        return new(path,Path.GetFileName(path),rows,header,columns);
    }
    static readonly string[] HeaderWords=["date","transaction date","description","details","narrative","amount","money in","money out","credit","debit","reference","balance","type"];

    // Parsing is a preview only. No file move, batch record, or ledger write happens here.
    public async Task<BankImportPreview> PreviewBankCsvAsync(string path,int headerRow,IReadOnlyList<BankMapping> mappings,SignedAmountConvention convention,string accountIdentity,CancellationToken ct=default)
    {
        var output=new List<BankPreviewRow>();
        // row counts physical lines from 1.
        using var reader=new StreamReader(path,Encoding.UTF8,true);int row=0;string? line;
        while((line=await reader.ReadLineAsync(ct))!=null)
        {
            row++;if(row<=headerRow+1)continue;var fields=SplitCsv(line);if(fields.All(string.IsNullOrWhiteSpace))continue;
            output.Add(ParseBankRow(row,fields,mappings,convention));
        }
        // Only Ready rows are checked against stored fingerprints.
        var candidates=output.Where(x=>x.Status=="Ready");
        var fingerprints=await ExistingFingerprints(accountIdentity,candidates,ct);
        // Duplicates are Ready rows whose fingerprint is already stored; they stay in the preview
        // and are tested again when committed.
        int duplicates=output.Count(x=>x.Status=="Ready"&&fingerprints.Contains(Fingerprint(accountIdentity,x)));
        // A blank account identity shows as "Default account", otherwise it is trimmed. Ready and
        // not-Ready counts always add up to the row count.
        return new(path,Path.GetFileName(path),string.IsNullOrWhiteSpace(accountIdentity)?"Default account":accountIdentity.Trim(),headerRow,mappings,convention,output,output.Count,output.Count(x=>x.Status=="Ready"),output.Count(x=>x.Status!="Ready"),duplicates);
    }
    /// <summary>
    /// Turns one CSV line into a preview row using the owner's mappings, marking it Ready only when
    /// it has a date, a description and exactly one positive amount.
    /// </summary>
    static BankPreviewRow ParseBankRow(int row,IReadOnlyList<string> fields,IReadOnlyList<BankMapping> mappings,SignedAmountConvention convention)
    {
        // V returns the trimmed cell for a field's mapped column, or empty when the field is
        // unmapped, the key after its first character isn't a number, or the line is too short.
        // Keys are expected in the C0, C1 form made by InspectBankCsvAsync.
        string V(BankOfficeField field){var m=mappings.FirstOrDefault(x=>x.Field==field);return m is null||!int.TryParse(m.ColumnKey.AsSpan(1),out int i)||i>=fields.Count?"":fields[i].Trim();}
        string description=V(BankOfficeField.Description),reference=V(BankOfficeField.Reference);
        bool validDate=DateOnly.TryParse(V(BankOfficeField.Date),CultureInfo.GetCultureInfo("en-GB"),DateTimeStyles.None,out var date);
        // ParseMoney returns null for empty or unparseable text, so an unmapped column simply
        // gives null.
        decimal? moneyIn=ParseMoney(V(BankOfficeField.MoneyIn)),moneyOut=ParseMoney(V(BankOfficeField.MoneyOut)),signed=ParseMoney(V(BankOfficeField.Amount));
        // A signed amount fills one side: under PositiveIsMoneyIn, 12.50 goes to money in and
        // -12.50 to money out as 12.50, and the other convention swaps them. Zero counts as
        // non-negative. The other side keeps any value from its own mapped column.
        if(signed is not null){bool positiveIn=convention==SignedAmountConvention.PositiveIsMoneyIn;if((signed>=0)==positiveIn)moneyIn=Math.Abs(signed.Value);else moneyOut=Math.Abs(signed.Value);}
        string type=V(BankOfficeField.Direction);
        // When a direction column is also mapped it decides instead of the sign: text containing
        // "debit" or equal to "D" makes the row money out, anything else money in, and the other
        // side is cleared.
        if(signed is not null&&!string.IsNullOrWhiteSpace(type)){bool debit=type.Contains("debit",StringComparison.OrdinalIgnoreCase)||type.Equals("D",StringComparison.OrdinalIgnoreCase);moneyIn=debit?null:Math.Abs(signed.Value);moneyOut=debit?Math.Abs(signed.Value):null;}
        // A comparison with null is false, so the XOR needs exactly one side above zero: in 10.00
        // with out empty is Ready, while both set, both zero or neither set is Needs Review, as is
        // a missing date or description.
        string status=validDate&&!string.IsNullOrWhiteSpace(description)&&(moneyIn>0)^(moneyOut>0)?"Ready":"Needs Review";
        // The date stays null when it didn't parse, and a blank reference becomes null.
        return new(row,validDate?date:null,description,moneyIn,moneyOut,string.IsNullOrWhiteSpace(reference)?null:reference,status);
    }
    /// <summary>
    /// Parses with en-GB rules after Clean, giving null on failure.
    /// </summary>
    static decimal? ParseMoney(string value)=>decimal.TryParse(Clean(value),NumberStyles.Number|NumberStyles.AllowCurrencySymbol,CultureInfo.GetCultureInfo("en-GB"),out var x)?x:null;
    /// <summary>
    /// Builds the fingerprint for the inspect, preview and commit path from the trimmed upper-case
    /// account, ISO date, direction, whole cents and upper-case description and reference, hashed
    /// with SHA-256 into hex. Money in above zero counts as In; anything else is Out with its
    /// money-out amount, or zero.
    /// </summary>
    static string Fingerprint(string account,BankPreviewRow row)
    {
        string direction=row.MoneyIn>0?"In":"Out";long amount=C((row.MoneyIn>0?row.MoneyIn:row.MoneyOut)??0);
        string key=$"{account.Trim().ToUpperInvariant()}|{row.Date:O}|{direction}|{amount}|{row.Description.Trim().ToUpperInvariant()}|{row.Reference?.Trim().ToUpperInvariant()}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
    }
    /// <summary>
    /// Runs one COUNT per candidate on a single connection and returns the fingerprints found, so
    /// the work grows with the number of Ready rows.
    /// </summary>
    async Task<HashSet<string>> ExistingFingerprints(string account,IEnumerable<BankPreviewRow> rows,CancellationToken ct)
    {
        using var c=await db.OpenAsync(ct);var result=new HashSet<string>(StringComparer.Ordinal);
        foreach(var row in rows){string fp=Fingerprint(account,row);if(Convert.ToInt64(await Scalar(c,"SELECT COUNT(*) FROM bank_import_rows WHERE fingerprint=$fp",ct,("$fp",fp)))>0)result.Add(fp);}return result;
    }
    // Bank provenance is recorded before rows. If commit is interrupted no rows
    // are written at all; otherwise the same transaction includes all mappings and rows.
    public async Task<BankImportResult> CommitBankImportAsync(BankImportPreview preview,CancellationToken ct=default)
    {
        // An early check so a cancelled request neither reads the file nor opens the database.
        ct.ThrowIfCancellationRequested();
        // The stored hash comes from the file bytes as read at commit time.
        string hash=Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(preview.SourcePath,ct)));
        Guid batch=Guid.NewGuid();
        using var c=await db.OpenAsync(ct);using var t=(Microsoft.Data.Sqlite.SqliteTransaction)await c.BeginTransactionAsync(ct);
        // The batch row goes in first with zero counts and Processing status, followed by the
        // start event and the mappings, all inside the transaction.
        await Exec(c,t,"INSERT INTO bank_import_batches VALUES($id,$label,$hash,$utc,NULL,'Processing',0,0,0)",ct,("$id",batch),("$label",preview.AccountIdentity),("$hash",hash),("$utc",clock.UtcNow));
        await Audit(c,t,"BANK_IMPORT_STARTED",batch,new{State="Processing"},ct);
        // Each mapping is stored as its column key and field against the batch.
        foreach(var mapping in preview.Mappings)await Exec(c,t,"INSERT INTO bank_import_mappings VALUES($id,$batch,$source,$field,NULL)",ct,("$id",Guid.NewGuid()),("$batch",batch),("$source",mapping.ColumnKey),("$field",mapping.Field));
        int imported=0,duplicates=0;
        // Only rows marked Ready are written; the rest appear only in the Invalid count.
        foreach(var row in preview.Rows.Where(x=>x.Status=="Ready"))
        {
            // Cancellation is checked on each row; throwing leaves the transaction uncommitted, so
            // the batch and every row inserted so far go together. Direction and amount use the
            // same positive-money-in rule as Fingerprint.
            ct.ThrowIfCancellationRequested();MoneyDirection direction=row.MoneyIn>0?MoneyDirection.In:MoneyDirection.Out;decimal amount=(row.MoneyIn>0?row.MoneyIn:row.MoneyOut)??0;
            string fingerprint=Fingerprint(preview.AccountIdentity,row);
            // ParseBankRow only marks a row Ready when its date parsed, which is what the
            // null-forgiving date read depends on. An ignored insert counts as a duplicate.
            if(await Exec(c,t,"INSERT OR IGNORE INTO bank_import_rows(id,batch_id,row_number,date,description,amount_cents,direction,reference,fingerprint,state,matched_money_record_id,created_utc) VALUES($id,$batch,$row,$date,$description,$amount,$direction,$reference,$fingerprint,'Unmatched',NULL,$utc)",ct,("$id",Guid.NewGuid()),("$batch",batch),("$row",row.SourceRow),("$date",row.Date!.Value),("$description",row.Description),("$amount",C(amount)),("$direction",direction),("$reference",row.Reference),("$fingerprint",fingerprint),("$utc",clock.UtcNow))==1)imported++;else duplicates++;
        }
        // rows_read takes the preview's row count, which covers only non-blank lines after the
        // header.
        await Exec(c,t,"UPDATE bank_import_batches SET completed_utc=$utc,status='Completed',rows_read=$read,rows_imported=$imported,rows_duplicate=$duplicates WHERE id=$id",ct,("$utc",clock.UtcNow),("$read",preview.RowsRead),("$imported",imported),("$duplicates",duplicates),("$id",batch));
        await Audit(c,t,"BANK_IMPORT_COMPLETED",batch,new{State="Completed",preview.RowsRead,Imported=imported,Duplicates=duplicates,preview.Invalid},ct);
        await t.CommitAsync(ct);return new(batch,preview.RowsRead,imported,duplicates,preview.Invalid);
    }

    /// <summary>
    /// Scores Confirmed money records that could match an Unmatched bank row, stores the scores in
    /// bank_match_suggestions and returns them best first. A row that is missing or not Unmatched
    /// returns an empty list and leaves stored suggestions untouched.
    /// </summary>
    public async Task<IReadOnlyList<BankMatchSuggestion>> GetBankMatchSuggestionsAsync(Guid bankRowId,CancellationToken ct=default)
    {
        using var c=await db.OpenAsync(ct);
        DateOnly date; string description; long amount; string direction; string? reference;
        using(var q=c.CreateCommand()){q.CommandText="SELECT date,description,amount_cents,direction,reference FROM bank_import_rows WHERE id=$id AND state='Unmatched'";Add(q,("$id",bankRowId));using var r=await q.ExecuteReaderAsync(ct);if(!await r.ReadAsync(ct))return Array.Empty<BankMatchSuggestion>();date=DateOnly.Parse(r.GetString(0));description=r.GetString(1);amount=r.GetInt64(2);direction=r.GetString(3);reference=N(r,4);}
        var suggestions=new List<BankMatchSuggestion>();
        // Candidates must be Confirmed, share direction and exact cents, not have been created
        // from a bank row, and fall within seven days either side of the bank date; at most 50,
        // newest first.
        using(var q=c.CreateCommand()){q.CommandText="SELECT id,date,description,COALESCE(party,''),COALESCE(reference,''),COALESCE((SELECT number FROM invoices WHERE id=money_records.invoice_id),''),amount_cents FROM money_records WHERE state='Confirmed' AND direction=$direction AND amount_cents=$amount AND date BETWEEN $from AND $to AND bank_row_id IS NULL ORDER BY date DESC LIMIT 50";Add(q,("$direction",direction),("$amount",amount),("$from",date.AddDays(-7)),("$to",date.AddDays(7)));using var r=await q.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct)){
            Guid id=Guid.Parse(r.GetString(0));DateOnly recordDate=DateOnly.Parse(r.GetString(1));string party=r.GetString(3),recordReference=r.GetString(4),invoiceNumber=r.GetString(5);
            var reasons=new List<string>{"EXACT_AMOUNT"};int score=50;
            if(!string.IsNullOrWhiteSpace(reference)&&reference.Equals(recordReference,StringComparison.OrdinalIgnoreCase)){score+=40;reasons.Add("EXACT_REFERENCE");}
            if(!string.IsNullOrWhiteSpace(invoiceNumber)&&description.Contains(invoiceNumber,StringComparison.OrdinalIgnoreCase)){score+=35;reasons.Add("INVOICE_NUMBER_IN_DESCRIPTION");}
            if(!string.IsNullOrWhiteSpace(party)&&description.Contains(party,StringComparison.OrdinalIgnoreCase)){score+=20;reasons.Add(direction=="In"?"CUSTOMER_NAME_MATCH":"SUPPLIER_NAME_MATCH");}
            int gap=Math.Abs(recordDate.DayNumber-date.DayNumber);string dateReason=gap==0?"DATE_SAME_DAY":gap==1?"DATE_WITHIN_1_DAY":gap<=3?"DATE_WITHIN_3_DAYS":"DATE_WITHIN_7_DAYS";
            // Date closeness adds 25 for the same day, 20 for one day apart, 12 for up to three
            // and 5 for up to seven. Example: a same-day name match scores 50 + 20 + 25 = 95, a
            // Possible match; an invoice number in the description on the same day scores 50 + 35
            // + 25 = 110, a Strong match.
            score+=gap==0?25:gap==1?20:gap<=3?12:5;reasons.Add(dateReason);
            // 100 and over is Strong, 70 to 99 Possible, under 70 No match; the lowest reachable
            // score, 55 for an amount seven days off with nothing else, is No match.
            string confidence=score>=100?"Strong match":score>=70?"Possible match":"No match";
            // The label shows the invoice number, or the record's description when there is none,
            // then party and reference, skipping blanks.
            suggestions.Add(new(bankRowId,id,score,confidence,reasons,string.Join(" · ",new[]{string.IsNullOrWhiteSpace(invoiceNumber)?r.GetString(2):invoiceNumber,party,recordReference}.Where(x=>!string.IsNullOrWhiteSpace(x))),recordDate,M(r.GetInt64(6))));
        }}
        // Equal scores go to the earlier record date.
        var ordered=suggestions.OrderByDescending(x=>x.Score).ThenBy(x=>x.Date).ToList();
        // When the best two are within 10 points, the best is relabelled Ambiguous: 110 against
        // 100 gives Ambiguous, 110 against 95 stays Strong.
        if(ordered.Count>1&&ordered[0].Score-ordered[1].Score<=10)ordered[0]=ordered[0] with{Confidence="Ambiguous"};
        // Stored suggestions are replaced rather than merged, with reason codes saved
        // comma-joined; the delete and inserts run without a shared transaction.
        await Exec(c,null,"DELETE FROM bank_match_suggestions WHERE bank_row_id=$id",ct,("$id",bankRowId));
        foreach(var suggestion in ordered)await Exec(c,null,"INSERT INTO bank_match_suggestions VALUES($id,$bank,$money,$score,$confidence,$reasons,$utc)",ct,("$id",Guid.NewGuid()),("$bank",bankRowId),("$money",suggestion.MoneyRecordId),("$score",suggestion.Score),("$confidence",suggestion.Confidence),("$reasons",string.Join(",",suggestion.ReasonCodes)),("$utc",clock.UtcNow));
        return ordered;
    }

    /// <summary>
    /// Returns a matched bank row to Unmatched and clears its link. A row with a money record
    /// pointing back through bank_row_id, as CreateFromBankRowAsync makes, cannot be unmatched.
    /// </summary>
    public async Task UnmatchBankRowAsync(Guid bankRowId,CancellationToken ct=default)
    {
        using var c=await db.OpenAsync(ct);using var t=(Microsoft.Data.Sqlite.SqliteTransaction)await c.BeginTransactionAsync(ct);
        if(await Exec(c,t,"UPDATE bank_import_rows SET state='Unmatched',matched_money_record_id=NULL WHERE id=$id AND state='Matched' AND NOT EXISTS(SELECT 1 FROM money_records WHERE bank_row_id=$id)",ct,("$id",bankRowId))!=1)throw new InvalidOperationException("Only a row matched to an existing record can be unmatched.");
        await Audit(c,t,"BANK_MATCH_REMOVED",bankRowId,new{State="Unmatched"},ct);await t.CommitAsync(ct);
    }

    /// <summary>
    /// Marks an Unmatched row Ignored; any other state throws without writing an event.
    /// </summary>
    public async Task IgnoreBankRowAsync(Guid bankRowId,CancellationToken ct=default)
    {
        using var c=await db.OpenAsync(ct);using var t=(Microsoft.Data.Sqlite.SqliteTransaction)await c.BeginTransactionAsync(ct);
        // Ignoring is an explicit owner decision that the row should not
        // affect reconciliation.
        if(await Exec(c,t,"UPDATE bank_import_rows SET state='Ignored' WHERE id=$id AND state='Unmatched'",ct,("$id",bankRowId))!=1)throw new InvalidOperationException("Only an unmatched row can be ignored.");
        await Audit(c,t,"BANK_ROW_IGNORED",bankRowId,new{State="Ignored"},ct);await t.CommitAsync(ct);
    }

    /// <summary>
    /// Costs for a job are its confirmed Out records, up to 500 newest, labelled by party or else
    /// description and flagged when receipt-backed. Income is the gross of its non-draft invoices,
    /// not payments received, and profit is income minus cost.
    /// </summary>
    public async Task<JobFinancialSummary> GetJobFinancialSummaryAsync(Guid jobId,CancellationToken ct=default)
    {
        using var c=await db.OpenAsync(ct);
        var costs=new List<JobCostRow>();
        using(var q=c.CreateCommand()){q.CommandText="SELECT date,COALESCE(party,description),category,amount_cents,receipt_id IS NOT NULL FROM money_records WHERE job_id=$job AND direction='Out' AND state='Confirmed' ORDER BY date DESC LIMIT 500";Add(q,("$job",jobId));using var r=await q.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))costs.Add(new(DateOnly.Parse(r.GetString(0)),r.GetString(1),r.GetString(2),M(r.GetInt64(3)),r.GetBoolean(4)));}
        // Cost sums only the listed rows, so it covers at most those 500 records.
        decimal cost=costs.Sum(x=>x.Amount);
        decimal income=M(Convert.ToInt64(await Scalar(c,"SELECT COALESCE(SUM(gross_cents),0) FROM invoices WHERE job_id=$job AND status<>'Draft'",ct,("$job",jobId))));
        return new(jobId,cost,income,income-cost,costs);
    }

    /// <summary>
    /// Lists up to 100 Money In records for a customer that come from invoice payments or manual
    /// entries, each with a fixed label and its amount.
    /// </summary>
    public async Task<IReadOnlyList<CustomerFinancialActivity>> GetCustomerFinancialActivityAsync(Guid customerId,CancellationToken ct=default)
    {
        using var c=await db.OpenAsync(ct);using var q=c.CreateCommand();
        // Show customer money without copying any invoice body,
        // narrative, file name, absolute path, or other suppressed content.
        q.CommandText="SELECT date,CASE WHEN state='Reversed' THEN 'Invoice payment reversed' WHEN source='InvoicePayment' THEN 'Invoice payment recorded' ELSE 'Customer-related Money In recorded' END,amount_cents FROM money_records WHERE customer_id=$customer AND direction='In' AND (source='InvoicePayment' OR source='Manual') ORDER BY date DESC LIMIT 100";
        // Reversed records read as a reversed invoice payment whatever their source, other payment
        // records as recorded payments, and manual ones as customer-related Money In.
        Add(q,("$customer",customerId));using var r=await q.ExecuteReaderAsync(ct);var rows=new List<CustomerFinancialActivity>();
        while(await r.ReadAsync(ct))rows.Add(new(DateOnly.Parse(r.GetString(0)),r.GetString(1),M(r.GetInt64(2))));return rows;
    }

    /// <summary>
    /// Lists up to 500 non-archived jobs with their customer's display name, most recently updated
    /// first; the inner join leaves out jobs whose customer account row is missing.
    /// </summary>
    public async Task<IReadOnlyList<MoneyJob>> QueryMoneyJobsAsync(CancellationToken ct=default)
    {
        using var c=await db.OpenAsync(ct);using var q=c.CreateCommand();
        q.CommandText="SELECT j.id,j.title,a.display_name,j.customer_id FROM jobs j JOIN customer_accounts a ON a.id=j.customer_id WHERE j.is_archived=0 ORDER BY j.updated_utc DESC LIMIT 500";
        using var r=await q.ExecuteReaderAsync(ct);var rows=new List<MoneyJob>();while(await r.ReadAsync(ct))rows.Add(new(Guid.Parse(r.GetString(0)),r.GetString(1),r.GetString(2),Guid.Parse(r.GetString(3))));return rows;
    }
    /// <summary>
    /// Writes one audit event on the caller's connection and transaction. The metadata is
    /// serialised to JSON, and the sequence and MAC values from the integrity service are stored
    /// with it, so event and chain values commit or roll back with the change being audited.
    /// </summary>
    async Task Audit(Microsoft.Data.Sqlite.SqliteConnection c,Microsoft.Data.Sqlite.SqliteTransaction t,string type,Guid entity,object metadata,CancellationToken ct)
    {
        string id=Guid.NewGuid().ToString();
        string utc=clock.UtcNow.ToString("O");
        string json=JsonSerializer.Serialize(metadata);
        string entityText=entity.ToString();
        // The MAC is requested for the same id, time text, type, entity text and JSON that are
        // inserted below, so those values must not change between the two calls.
        var integrity=await audit.CreateMacAsync(c,t,id,utc,type,entityText,json,ct);
        // integrity_version is always written as 1.
        await Exec(c,t,"INSERT INTO audit_events(id,occurred_utc,event_type,entity_reference,safe_metadata,sequence,integrity_version,previous_mac,event_mac) VALUES($id,$utc,$type,$entity,$json,$sequence,1,$previous,$mac)",ct,("$id",id),("$utc",utc),("$type",type),("$entity",entityText),("$json",json),("$sequence",integrity.Sequence),("$previous",integrity.Previous),("$mac",integrity.Mac));
    }
    /// <summary>
    /// Wraps Audit in a new connection and transaction for writes made outside one; each call
    /// commits on its own.
    /// </summary>
    async Task AuditStandalone(string type,Guid entity,object metadata,CancellationToken ct)
    {using var c=await db.OpenAsync(ct);using var t=(Microsoft.Data.Sqlite.SqliteTransaction)await c.BeginTransactionAsync(ct);await Audit(c,t,type,entity,metadata,ct);await t.CommitAsync(ct);}
}
