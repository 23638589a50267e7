/*
 * Turns a CSV file of business records (customers, jobs, appointments, quotes, invoices, credit
 * notes, payments, opening credit or refunds) into rows in the encrypted SQLite database.
 * PreviewAsync parses the file, validates up to the first 100 data rows and hashes the file bytes.
 * CommitAsync reads the file again and imports every row inside one transaction, guarded by that
 * hash. Each row is matched to a customer, created when allowed, or marked for review, and gets a
 * provenance row tied to a batch record. Audit events are written at the start and end of the
 * batch.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using ExcelDataReader;
using Microsoft.Data.Sqlite;
using NorvoVan.Core;

namespace NorvoVan.Infrastructure;

/// <summary>
/// Uses the database engine for connections, the clock for every timestamp it stores, and the key
/// provider only to build audit MACs.
/// </summary>
public sealed class BusinessImportService(EncryptedDatabaseEngine db, IClock clock, IWorkspaceKeyProvider keys)
{
    /// <summary>
    /// Longest cell text kept; Safe cuts longer values to this many characters.
    /// </summary>
    private const int MaxCell=10000;
    /// <summary>
    /// Reads only; nothing is written. Rows with issues are still listed, carrying their issue
    /// text.
    /// </summary>
    public async Task<BusinessImportPreview> PreviewAsync(string path,BusinessImportType type,CancellationToken ct=default){
        var rows=await ReadCsv(path,ct);
        // Blank lines are already dropped by ReadCsv, so a file containing only blank lines also
        // counts as empty.
        if(rows.Count==0)throw new InvalidDataException("The CSV is empty.");
        var headers=rows[0].Select(NormalizeHeader).ToList();
        var preview=new List<BusinessImportPreviewRow>();
        // Shows at most 100 data rows; RowNumber is i+1 because the header is row 1. With 250 data
        // rows, rows 2–101 are previewed and the reported count is 250.
        for(int i=1;i<Math.Min(rows.Count,101);i++){
            var v=Map(headers,rows[i]);
            preview.Add(new BusinessImportPreviewRow(i+1,Summary(type,v),Validate(type,v)));
        }
        await using var stream=File.OpenRead(path);
        // CommitAsync compares this hash of the raw bytes with completed batches, so importing the
        // same file again for the same type is refused.
        var hash=Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream,ct));
        return new BusinessImportPreview(path,type,headers,preview,Math.Max(0,rows.Count-1),hash);
    }

    public async Task<BusinessImportResult> CommitAsync(BusinessImportPreview preview,bool createMissingCustomers=true,CancellationToken ct=default,IProgress<(int Processed,int Total)>? progress=null){
        // Re-parses from disk rather than reusing the preview rows, so every data row is imported,
        // not only the first 100 shown.
        var rows=await ReadCsv(preview.Path,ct); if(rows.Count==0)throw new InvalidDataException("The CSV is empty."); var headers=rows[0].Select(NormalizeHeader).ToList(); var batch=Guid.NewGuid();
        int imported=0,skipped=0,review=0;
        // All inserts for the batch, its audit events and its provenance share this transaction.
        // Any exception that is not handled per row leaves the transaction uncommitted when it is
        // disposed.
        using var c=await db.OpenAsync(ct); using var t=(SqliteTransaction)await c.BeginTransactionAsync(ct);
        // ExecuteScalar can return null, so ?? 0L keeps the count numeric. Only batches with
        // status Completed block a repeat.
        var existing=Convert.ToInt64(await Scalar(c,t,"SELECT COUNT(*) FROM business_import_batches WHERE record_type=$type AND source_sha256=$hash AND status='Completed'",ct,("$type",preview.Type),("$hash",preview.SourceSha256))??0L);
        if(existing>0)throw new InvalidOperationException("This CSV has already been imported for this record type.");
        // Positional VALUES, so the argument order must match the column order of
        // business_import_batches.
        await Exec(c,t,"INSERT INTO business_import_batches VALUES($id,$type,$name,$hash,$utc,NULL,'Started',$read,0,0,0)",ct,("$id",batch),("$type",preview.Type),("$name",Path.GetFileName(preview.Path)),("$hash",preview.SourceSha256),("$utc",clock.UtcNow),("$read",rows.Count-1));
        await Audit(c,t,"BUSINESS_IMPORT_STARTED",batch,new{Type=preview.Type.ToString(),Rows=rows.Count-1},ct);
        // Rows failing Validate never reach the database and are counted for review.
        try{for(int i=1;i<rows.Count;i++){ct.ThrowIfCancellationRequested();var values=Map(headers,rows[i]);var issue=Validate(preview.Type,values);Guid? record=null;string status;
            // A null record means no usable customer, an overlapping appointment, a payment with
            // no matching invoice, or an unhandled type.
            if(!string.IsNullOrWhiteSpace(issue)){review++;status="NeedsReview";}else try{record=await ImportRow(c,t,preview.Type,values,batch,createMissingCustomers,ct);if(record is null){review++;status="NeedsReview";}else{imported++;status="Imported";}}
            catch(SqliteException ex) when(ex.SqliteErrorCode==19){skipped++;status="Duplicate";}
            catch(Exception ex) when(ex is InvalidDataException or FormatException){review++;status="NeedsReview";}
            // A provenance row is written for every data row whatever its outcome; record is NULL
            // unless the row was imported.
            await Exec(c,t,"INSERT INTO business_import_provenance VALUES($id,$batch,$type,$record,$row,$number,$result,$utc)",ct,("$id",Guid.NewGuid()),("$batch",batch),("$type",preview.Type),("$record",record),("$row",i+1),("$number",Get(values,"number","invoice number","quote number","credit note number")),("$result",status),("$utc",clock.UtcNow));
            // Reports every 100th row and the last one. For 250 rows that is 100, 200 and 250.
            if(i%100==0||i==rows.Count-1)progress?.Report((i,rows.Count-1));
        }
        // Final counts always satisfy imported + skipped + review = rows read.
        await Exec(c,t,"UPDATE business_import_batches SET completed_utc=$utc,status='Completed',records_imported=$imported,rows_skipped=$skipped,rows_needing_review=$review WHERE id=$id",ct,("$utc",clock.UtcNow),("$imported",imported),("$skipped",skipped),("$review",review),("$id",batch));
        await Audit(c,t,"BUSINESS_IMPORT_COMPLETED",batch,new{Type=preview.Type.ToString(),Imported=imported,Skipped=skipped,Review=review},ct);
        await t.CommitAsync(ct);
        return new BusinessImportResult(batch,rows.Count-1,imported,skipped,review);
        }catch(OperationCanceledException){await t.RollbackAsync(CancellationToken.None);throw;}
    }

    /// <summary>
    /// Customer rows create or reuse the customer itself. Every other type first resolves the
    /// owning customer, and returns null when none can be found.
    /// </summary>
    private async Task<Guid?> ImportRow(SqliteConnection c,SqliteTransaction t,BusinessImportType type,Dictionary<string,string?> v,Guid batch,bool createMissing,CancellationToken ct){
        if(type==BusinessImportType.Customers)return await Customer(c,t,v,ct);
        var customer=await MatchCustomer(c,t,v,createMissing,ct); if(customer is null)return null;
        return type switch{
            BusinessImportType.Jobs=>await Job(c,t,v,customer.Value,ct),
            BusinessImportType.Appointments=>await Appointment(c,t,v,customer.Value,ct),
            BusinessImportType.Quotes=>await Quote(c,t,v,customer.Value,ct),
            BusinessImportType.Invoices=>await Invoice(c,t,v,customer.Value,batch,ct),
            BusinessImportType.CreditNotes=>await Credit(c,t,v,customer.Value,batch,ct),
            BusinessImportType.Payments=>await Payment(c,t,v,customer.Value,ct),
            BusinessImportType.CustomerOpeningCredit=>await OpeningCredit(c,t,v,customer.Value,ct),
            BusinessImportType.Refunds=>await Refund(c,t,v,customer.Value,ct),
            _=>null
        };
    }
    /// <summary>
    /// An existing match by email or name is returned without changes, so repeated customer rows do
    /// not create copies.
    /// </summary>
    private async Task<Guid> Customer(SqliteConnection c,SqliteTransaction t,Dictionary<string,string?> v,CancellationToken ct){
        var existing=await MatchCustomer(c,t,v,false,ct); if(existing is not null)return existing.Value;
        var id=Guid.NewGuid(); var name=Get(v,"customer","customer name","name","business");
        await Exec(c,t,"INSERT INTO customer_accounts(id,kind,display_name,comparison_name,relationship_state,pipeline_state,legal_form,legal_form_origin,created_utc,updated_utc,last_activity_utc) VALUES($id,'Business',$name,$comparison,'Customer','Won','Unknown','Imported',$utc,$utc,$utc)",ct,("$id",id),("$name",Safe(name)),("$comparison",Normalize(name)),("$utc",clock.UtcNow));
        // Every new account gets default preferences; an email contact method is added only when
        // an email is supplied.
        await Exec(c,t,"INSERT INTO customer_preferences VALUES($id,'Email','Unknown',1,1,$utc)",ct,("$id",id),("$utc",clock.UtcNow));
        // The normalized email is trimmed and lower-cased, matching what MatchCustomer searches
        // for.
        var email=Get(v,"email","email address"); if(!string.IsNullOrWhiteSpace(email))await Exec(c,t,"INSERT INTO customer_contact_methods VALUES($mid,$id,NULL,'Email',$email,$normal,'ValidFormat',NULL,1,$utc)",ct,("$mid",Guid.NewGuid()),("$id",id),("$email",Safe(email)),("$normal",email.Trim().ToLowerInvariant()),("$utc",clock.UtcNow));
        return id;
    }
    /// <summary>
    /// Email wins over name. One account with that email is returned. Several matches return null
    /// without trying the name. No match falls through to the normalized name among non-archived
    /// accounts.
    /// </summary>
    private async Task<Guid?> MatchCustomer(SqliteConnection c,SqliteTransaction t,Dictionary<string,string?> v,bool create,CancellationToken ct){
        var email=Get(v,"email","email address");
        if(!string.IsNullOrWhiteSpace(email)){var matches=await Guids(c,t,"SELECT DISTINCT account_id FROM customer_contact_methods WHERE kind='Email' AND normalized_value=$value",ct,("$value",email.Trim().ToLowerInvariant()));if(matches.Count==1)return matches[0];if(matches.Count>1)return null;}
        var name=Get(v,"customer","customer name","name","business"); if(string.IsNullOrWhiteSpace(name))return null;
        var byName=await Guids(c,t,"SELECT id FROM customer_accounts WHERE comparison_name=$name AND is_archived=0",ct,("$name",Normalize(name)));
        // Several accounts with the same comparison name give null, so ambiguous rows go to review
        // rather than to a guessed customer.
        if(byName.Count==1)return byName[0]; if(byName.Count>1||!create)return null;
        // Customer calls back here with create false; the name is already known to be unmatched,
        // so this creates exactly one account and carries over the row's email.
        return await Customer(c,t,new Dictionary<string,string?>(StringComparer.OrdinalIgnoreCase){["customer"]=name,["email"]=email??""},ct);
    }
    /// <summary>
    /// The title falls back to "Imported job"; an unrecognized status becomes Planned.
    /// </summary>
    private async Task<Guid> Job(SqliteConnection c,SqliteTransaction t,Dictionary<string,string?> v,Guid customer,CancellationToken ct){var id=Guid.NewGuid();await Exec(c,t,"INSERT INTO jobs(id,customer_id,title,description,address_line1,notes,status,is_archived,created_utc,updated_utc) VALUES($id,$customer,$title,$description,$location,$notes,$status,0,$utc,$utc)",ct,("$id",id),("$customer",customer),("$title",Safe(Get(v,"job","job title","work")??"Imported job")),("$description",Safe(Get(v,"description"))),("$location",Safe(Get(v,"location"))),("$notes",Safe(Get(v,"notes"))),("$status",ParseJobStatus(Get(v,"status"))),("$utc",clock.UtcNow));return id;}
    /// <summary>
    /// End is an en-GB time on the same date, else a full date-time, else start plus duration
    /// minutes. For example, 09:00 with duration 90 gives 10:30, and with no duration gives 10:00.
    /// Any active appointment overlapping [start, end) returns null; touching end-to-start does not
    /// count. A bad date throws FormatException, which CommitAsync treats as needs review.
    /// </summary>
    private async Task<Guid?> Appointment(SqliteConnection c,SqliteTransaction t,Dictionary<string,string?> v,Guid customer,CancellationToken ct){var start=ParseDateTime(Get(v,"date"),Get(v,"start time","time"));var end=TimeOnly.TryParse(Get(v,"end time"),CultureInfo.GetCultureInfo("en-GB"),out _)?ParseDateTime(Get(v,"date"),Get(v,"end time")):DateTimeOffset.TryParse(Get(v,"end time"),out var e)?e:start.AddMinutes(ParseInt(Get(v,"duration","duration minutes"),60));if(Convert.ToInt64(await Scalar(c,t,"SELECT COUNT(*) FROM appointments WHERE status NOT IN('Cancelled','Completed') AND start_utc<$end AND end_utc>$start",ct,("$start",start),("$end",end))??0L)>0)return null;var id=Guid.NewGuid();await Exec(c,t,"INSERT INTO appointments(id,customer_id,title,start_utc,end_utc,time_zone_id,location,notes,status,confirmation_status,reminder_intent_created,occurrence_index,source,is_archived,created_utc,updated_utc) VALUES($id,$customer,$title,$start,$end,$zone,$location,$notes,$status,'NotRequired',0,0,'Imported',0,$utc,$utc)",ct,("$id",id),("$customer",customer),("$title",Safe(Get(v,"appointment","work","title")??"Imported appointment")),("$start",start),("$end",end),("$zone",TimeZoneInfo.Local.Id),("$location",Safe(Get(v,"location"))),("$notes",Safe(Get(v,"notes"))),("$status",Get(v,"status")??"Booked"),("$utc",clock.UtcNow));return id;}
    /// <summary>
    /// Amounts become cents and net is gross minus VAT. A total of "£1,200.00" with VAT 200 gives
    /// gross 120000, VAT 20000 and net 100000, stored as one line priced 1000.00. A missing or
    /// invalid date throws, sending the row to review. Expiry defaults to 30 days after the date.
    /// </summary>
    private async Task<Guid> Quote(SqliteConnection c,SqliteTransaction t,Dictionary<string,string?> v,Guid customer,CancellationToken ct){var id=Guid.NewGuid();var gross=C(ParseMoney(Get(v,"total","amount"),0));var vat=C(ParseMoney(Get(v,"vat"),0));var date=ParseDate(Get(v,"date","quote date"),null);var number=Get(v,"number","quote number");var lines=JsonSerializer.Serialize(new[]{new DocumentLine(Safe(Get(v,"description"))??"Imported quote",1,"item",(gross-vat)/100m,VatCode.StandardRate)});await Exec(c,t,"INSERT INTO quotes(id,customer_id,number,title,created_date,issue_date,expiry_date,status,revision,lines_json,notes,net_cents,vat_cents,gross_cents,created_utc,updated_utc) VALUES($id,$customer,$number,$title,$date,$date,$expiry,$status,1,$lines,'Imported record — original document not stored',$net,$vat,$gross,$utc,$utc)",ct,("$id",id),("$customer",customer),("$number",Safe(number)),("$title",Safe(Get(v,"description","reference")??"Imported quote")),("$date",date),("$expiry",ParseDate(Get(v,"expiry"),date.AddDays(30))),("$status",Get(v,"status")??"Issued"),("$lines",lines),("$net",gross-vat),("$vat",vat),("$gross",gross),("$utc",clock.UtcNow));return id;}
    /// <summary>
    /// The date is taken from issue date, then invoice date, then date. The due date defaults to 30
    /// days later.
    /// </summary>
    private async Task<Guid> Invoice(SqliteConnection c,SqliteTransaction t,Dictionary<string,string?> v,Guid customer,Guid batch,CancellationToken ct){var id=Guid.NewGuid();var gross=C(ParseMoney(Get(v,"total","amount"),0));var vat=C(ParseMoney(Get(v,"vat"),0));var date=ParseDate(Get(v,"issue date","invoice date","date"),null);var due=ParseDate(Get(v,"due date"),date.AddDays(30));var number=Get(v,"number","invoice number");var lines=JsonSerializer.Serialize(new[]{new DocumentLine(Safe(Get(v,"description"))??"Imported invoice",1,"item",(gross-vat)/100m,VatCode.StandardRate)});await Exec(c,t,"INSERT INTO invoices(id,customer_id,number,invoice_date,supply_date,due_date,status,lines_json,reference,notes,net_cents,vat_cents,gross_cents,issued_utc,created_utc,updated_utc) VALUES($id,$customer,$number,$date,$date,$due,$status,$lines,$reference,'Imported record — original invoice document not stored',$net,$vat,$gross,$utc,$utc,$utc)",ct,("$id",id),("$customer",customer),("$number",Safe(number)),("$date",date),("$due",due),("$status",Get(v,"status")??"Issued"),("$lines",lines),("$reference",Safe(Get(v,"reference"))),("$net",gross-vat),("$vat",vat),("$gross",gross),("$utc",clock.UtcNow));
        // The already-paid amount is capped at the invoice gross: paid 150 on a gross of 120
        // stores 12000 cents.
        var paid=C(ParseMoney(Get(v,"amount paid","paid","paid before import"),0));if(paid>0)await Exec(c,t,"INSERT INTO imported_opening_settlements VALUES($invoice,$amount,$batch,$utc)",ct,("$invoice",id),("$amount",Math.Min(paid,gross)),("$batch",batch),("$utc",clock.UtcNow));
        return id;
    }
    /// <summary>
    /// The related invoice is looked up by number alone and stays NULL when no number is given or
    /// none matches.
    /// </summary>
    private async Task<Guid?> Credit(SqliteConnection c,SqliteTransaction t,Dictionary<string,string?> v,Guid customer,Guid batch,CancellationToken ct){var relatedNumber=Get(v,"invoice number","related invoice");Guid? related=null;if(!string.IsNullOrWhiteSpace(relatedNumber))related=await GuidScalar(c,t,"SELECT id FROM invoices WHERE number=$number",ct,("$number",relatedNumber));var id=Guid.NewGuid();await Exec(c,t,"INSERT INTO imported_credit_notes VALUES($id,$customer,$invoice,$number,$date,$amount,$vat,$reason,$batch,NULL,$utc)",ct,("$id",id),("$customer",customer),("$invoice",related),("$number",Safe(Get(v,"number","credit note number"))),("$date",ParseDate(Get(v,"date"),null)),("$amount",C(ParseMoney(Get(v,"amount","total"),0))),("$vat",C(ParseMoney(Get(v,"vat"),0))),("$reason",Safe(Get(v,"reason","reference"))),("$batch",batch),("$utc",clock.UtcNow));return id;}
    /// <summary>
    /// The invoice must match both number and customer; otherwise the payment is not stored and the
    /// row goes to review.
    /// </summary>
    private async Task<Guid?> Payment(SqliteConnection c,SqliteTransaction t,Dictionary<string,string?> v,Guid customer,CancellationToken ct){var invoice=await GuidScalar(c,t,"SELECT id FROM invoices WHERE number=$number AND customer_id=$customer",ct,("$number",Get(v,"invoice number")),("$customer",customer));if(invoice is null)return null;var id=Guid.NewGuid();var amount=C(ParseMoney(Get(v,"amount"),0));var date=ParseDate(Get(v,"payment date","date"),null);await Exec(c,t,"INSERT INTO invoice_payments(id,invoice_id,amount_cents,date,method,reference,note,is_reversal,created_utc) VALUES($id,$invoice,$amount,$date,$method,$reference,'Imported detailed payment',0,$utc)",ct,("$id",id),("$invoice",invoice),("$amount",amount),("$date",date),("$method",ParsePaymentMethod(Get(v,"method"))),("$reference",Safe(Get(v,"reference"))),("$utc",clock.UtcNow));
        // After a detailed payment is imported, any opening settlement stored for that invoice by
        // an invoice row is removed.
        await Exec(c,t,"DELETE FROM imported_opening_settlements WHERE invoice_id=$invoice",ct,("$invoice",invoice));
        // Each payment also gets a confirmed incoming money record linked to the invoice and
        // payment, with zero VAT.
        await Exec(c,t,"INSERT INTO money_records(id,date,direction,amount_cents,category,description,customer_id,invoice_id,payment_id,vat_cents,source,state,created_utc,updated_utc) VALUES($money,$date,'In',$amount,'Invoice Payment','Imported invoice payment',$customer,$invoice,$payment,0,'BusinessImport','Confirmed',$utc,$utc)",ct,("$money",Guid.NewGuid()),("$date",date),("$amount",amount),("$customer",customer),("$invoice",invoice),("$payment",id),("$utc",clock.UtcNow));
        return id;
    }
    /// <summary>
    /// The amount comes from credit available, then amount, and is stored as an available manual
    /// credit.
    /// </summary>
    private async Task<Guid> OpeningCredit(SqliteConnection c,SqliteTransaction t,Dictionary<string,string?> v,Guid customer,CancellationToken ct){var id=Guid.NewGuid();await Exec(c,t,"INSERT INTO customer_credit_movements VALUES($id,$customer,$amount,$date,'ManualCredit','Imported Opening Customer Credit','Available',NULL,NULL,NULL,'Imported opening balance',NULL,$utc)",ct,("$id",id),("$customer",customer),("$amount",C(ParseMoney(Get(v,"credit available","amount"),0))),("$date",ParseDate(Get(v,"as at date","date"),null)),("$utc",clock.UtcNow));return id;}
    /// <summary>
    /// Without a reference, one is built from the new id. The refund is paired with a confirmed
    /// outgoing money record carrying the same reference.
    /// </summary>
    private async Task<Guid> Refund(SqliteConnection c,SqliteTransaction t,Dictionary<string,string?> v,Guid customer,CancellationToken ct){var id=Guid.NewGuid();var amount=C(ParseMoney(Get(v,"amount"),0));var date=ParseDate(Get(v,"date"),null);var reference=Get(v,"reference")??$"IMPORTED-{id:N}";await Exec(c,t,"INSERT INTO refunds(id,reference,customer_id,amount_cents,date,payment_method,reason,source,state,created_utc,updated_utc) VALUES($id,$reference,$customer,$amount,$date,$method,$reason,'BusinessImport','Completed',$utc,$utc)",ct,("$id",id),("$reference",Safe(reference)),("$customer",customer),("$amount",amount),("$date",date),("$method",ParsePaymentMethod(Get(v,"method"))),("$reason",Safe(Get(v,"reason")??"Imported refund")),("$utc",clock.UtcNow));await Exec(c,t,"INSERT INTO money_records(id,date,direction,amount_cents,category,description,customer_id,vat_cents,source,state,reference,created_utc,updated_utc) VALUES($money,$date,'Out',$amount,'Customer Refund','Imported customer refund',$customer,0,'BusinessImport','Confirmed',$reference,$utc,$utc)",ct,("$money",Guid.NewGuid()),("$date",date),("$amount",amount),("$customer",customer),("$reference",reference),("$utc",clock.UtcNow));return id;}
    /// <summary>
    /// Returns an empty string when the row is valid, otherwise the issues joined with "; ". Any of
    /// amount, total or credit available satisfies the amount check.
    /// </summary>
    private static string Validate(BusinessImportType type,Dictionary<string,string?> v){var issues=new List<string>();if(type is not BusinessImportType.Customers&&string.IsNullOrWhiteSpace(Get(v,"customer","customer name","name")))issues.Add("Customer is required");if(type==BusinessImportType.Customers&&string.IsNullOrWhiteSpace(Get(v,"customer","customer name","name","business")))issues.Add("Name is required");if(type is BusinessImportType.Invoices or BusinessImportType.Quotes or BusinessImportType.CreditNotes&&string.IsNullOrWhiteSpace(Get(v,"number",type==BusinessImportType.Invoices?"invoice number":type==BusinessImportType.Quotes?"quote number":"credit note number")))issues.Add("Document number is required");if(type is BusinessImportType.Invoices or BusinessImportType.Quotes or BusinessImportType.CreditNotes or BusinessImportType.Payments or BusinessImportType.CustomerOpeningCredit or BusinessImportType.Refunds&&string.IsNullOrWhiteSpace(Get(v,"amount","total","credit available")))issues.Add("Amount is required");if(type==BusinessImportType.Appointments&&string.IsNullOrWhiteSpace(Get(v,"date")))issues.Add("Date is required");if(type==BusinessImportType.Payments&&string.IsNullOrWhiteSpace(Get(v,"invoice number")))issues.Add("Invoice number is required");return string.Join("; ",issues);}    
    /// <summary>
    /// Number or type name, then customer. Trim removes stray separators, so a row with neither
    /// number nor customer shows just the type name.
    /// </summary>
    private static string Summary(BusinessImportType type,Dictionary<string,string?> v)=>$"{Get(v,"number","invoice number","quote number","credit note number")??type.ToString()} · {Get(v,"customer","customer name","name")}".Trim(' ','·');
    /// <summary>
    /// Pairs cells with headers by position up to the shorter list. Extra cells are ignored, and a
    /// repeated header keeps the later column's value.
    /// </summary>
    private static Dictionary<string,string?> Map(IReadOnlyList<string> headers,IReadOnlyList<string> row){var result=new Dictionary<string,string?>(StringComparer.OrdinalIgnoreCase);for(int i=0;i<headers.Count&&i<row.Count;i++)result[headers[i]]=Safe(row[i])??"";return result;}
    /// <summary>
    /// Lower-cases and collapses whitespace runs, so "  Invoice   Number " becomes "invoice
    /// number".
    /// </summary>
    private static string NormalizeHeader(string value)=>string.Join(' ',value.Trim().ToLowerInvariant().Split(Array.Empty<char>(),StringSplitOptions.RemoveEmptyEntries));
    /// <summary>
    /// Returns the first listed column with a non-blank value, trimmed, or null when none has one.
    /// </summary>
    private static string? Get(Dictionary<string,string?> v,params string[] names){foreach(var n in names)if(v.TryGetValue(n,out var x)&&!string.IsNullOrWhiteSpace(x))return x.Trim();return null;}
    /// <summary>
    /// Truncates to MaxCell, then prefixes an apostrophe when the first non-space character is =, +
    /// or @, characters spreadsheet programs read as formulas. "=SUM(A1)" becomes "'=SUM(A1)".
    /// </summary>
    private static string? Safe(string? value)=>value is null?null:(value.Length>MaxCell?value[..MaxCell]:value).TrimStart().Length>0&&"=+@".Contains((value.Length>MaxCell?value[..MaxCell]:value).TrimStart()[0])?"'"+(value.Length>MaxCell?value[..MaxCell]:value):(value.Length>MaxCell?value[..MaxCell]:value);
    private static string Normalize(string value)=>CustomerNormalization.ComparisonName(value);
    /// <summary>
    /// Pounds to whole cents, rounding halves away from zero: 12.345 becomes 1235.
    /// </summary>
    private static long C(decimal value)=>(long)decimal.Round(value*100m,0,MidpointRounding.AwayFromZero);
    /// <summary>
    /// Strips £ and thousands commas and parses with en-GB rules. Parentheses are not accepted, so
    /// "(5.00)" falls back. Unparsable amounts become the fallback (0) rather than an error.
    /// </summary>
    private static decimal ParseMoney(string? value,decimal fallback=0m)=>decimal.TryParse((value??"").Replace("£","").Replace(",",""),NumberStyles.Currency&~NumberStyles.AllowParentheses,CultureInfo.GetCultureInfo("en-GB"),out var v)?v:fallback;
    /// <summary>
    /// Day-first en-GB parsing. An invalid value uses the fallback, or throws when there is none.
    /// </summary>
    private static DateOnly ParseDate(string? value,DateOnly? fallback=null)=>DateOnly.TryParse(value,CultureInfo.GetCultureInfo("en-GB"),DateTimeStyles.None,out var d)?d:fallback??throw new InvalidDataException("Invalid date: "+value);
    /// <summary>
    /// A missing time defaults to 09:00. The offset is the local zone's offset at that moment, so
    /// daylight saving is applied per date.
    /// </summary>
    private static DateTimeOffset ParseDateTime(string? date,string? time){var d=DateTime.Parse($"{date} {time??"09:00"}",CultureInfo.GetCultureInfo("en-GB"));return new DateTimeOffset(d,TimeZoneInfo.Local.GetUtcOffset(d));}
    /// <summary>
    /// Invalid or missing text gives the fallback, as in the 60-minute default duration.
    /// </summary>
    private static int ParseInt(string? value,int fallback)=>int.TryParse(value,out var i)?i:fallback;
    private static string ParseJobStatus(string? value)=>value?.Trim().ToLowerInvariant() switch{"completed"=>"Completed","in progress"=>"InProgress","cancelled"=>"Cancelled",_=>"Planned"};
    /// <summary>
    /// Spaces are removed and case ignored before matching PaymentMethod names; anything unmatched
    /// becomes Other.
    /// </summary>
    private static string ParsePaymentMethod(string? value)=>Enum.TryParse<PaymentMethod>((value??"").Replace(" ",""),true,out var method)?method.ToString():PaymentMethod.Other.ToString();
    /// <summary>
    /// Only existing .csv files are accepted. Parses character by character with a quote flag, so
    /// commas and line breaks inside quotes stay in the field.
    /// </summary>
    private static async Task<List<IReadOnlyList<string>>> ReadCsv(string path,CancellationToken ct)
    {
        if(!File.Exists(path))throw new FileNotFoundException("Import file not found.",path);
        if(!Path.GetExtension(path).Equals(".csv",StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("Choose a CSV file.");
        var result=new List<IReadOnlyList<string>>();
        await using var stream=File.OpenRead(path);
        // A byte order mark, when present, picks the encoding.
        using var reader=new StreamReader(stream,detectEncodingFromByteOrderMarks:true);

        var row=new List<string>();
        var field=new StringBuilder();
        var quoted=false;
        char[] buffer=new char[8192];
        int read;
        while((read=await reader.ReadAsync(buffer,ct))>0)
        {
            for(int i=0;i<read;i++)
            {
                var ch=buffer[i];
                if(ch=='"')
                {
                    // A doubled quote inside a quoted field is a literal quote; the lookahead
                    // stays within the current buffer.
                    if(quoted&&i+1<read&&buffer[i+1]=='"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted=!quoted;
                    }
                }
                else if(ch==','&&!quoted)
                {
                    row.Add(field.ToString());
                    field.Clear();
                }
                else if((ch=='\r'||ch=='\n')&&!quoted)
                {
                    // CR followed by LF ends one row, not two.
                    if(ch=='\r'&&i+1<read&&buffer[i+1]=='\n')
                        i++;
                    row.Add(field.ToString());
                    field.Clear();
                    // Rows whose cells are all blank are dropped, so stray empty lines do not
                    // become data rows.
                    if(row.Any(x=>!string.IsNullOrWhiteSpace(x)))
                        result.Add(row);
                    row=[];
                }
                else
                {
                    field.Append(ch);
                }
            }
        }
        // A file that ends inside quotes is rejected rather than silently losing the tail.
        if(quoted)
            throw new InvalidDataException("CSV contains an unfinished quoted value.");
        // A final row without a trailing line break is still kept.
        if(field.Length>0||row.Count>0){row.Add(field.ToString());result.Add(row);}
        return result;
    }
    /// <summary>
    /// The MAC is built from the same id, timestamp, type and JSON that are inserted, chained by
    /// sequence and previous MAC. It runs in the import transaction, so audit rows commit or roll
    /// back with it.
    /// </summary>
    private async Task Audit(SqliteConnection c,SqliteTransaction t,string type,Guid entity,object metadata,CancellationToken ct){var id=Guid.NewGuid().ToString();var utc=clock.UtcNow.ToString("O");var json=JsonSerializer.Serialize(metadata);var integrity=await new AuditIntegrityService(keys).CreateMacAsync(c,t,id,utc,type,entity.ToString(),json,ct);await Exec(c,t,"INSERT INTO audit_events(id,occurred_utc,event_type,entity_reference,safe_metadata,sequence,integrity_version,previous_mac,event_mac) VALUES($id,$utc,$type,$entity,$meta,$sequence,1,$previous,$mac)",ct,("$id",id),("$utc",utc),("$type",type),("$entity",entity),("$meta",json),("$sequence",integrity.Sequence),("$previous",integrity.Previous),("$mac",integrity.Mac));}    
    private static async Task<int> Exec(SqliteConnection c,SqliteTransaction t,string sql,CancellationToken ct,params(string Name,object? Value)[] args){using var q=c.CreateCommand();q.Transaction=t;q.CommandText=sql;Add(q,args);return await q.ExecuteNonQueryAsync(ct);}
    private static async Task<object?> Scalar(SqliteConnection c,SqliteTransaction t,string sql,CancellationToken ct,params(string Name,object? Value)[] args){using var q=c.CreateCommand();q.Transaction=t;q.CommandText=sql;Add(q,args);return await q.ExecuteScalarAsync(ct);}    
    /// <summary>
    /// Null becomes DBNull, dates and offsets become ISO "O" strings, and enums are stored by name;
    /// other values pass through unchanged.
    /// </summary>
    private static void Add(SqliteCommand q,params(string Name,object? Value)[] args){foreach(var(n,v)in args)q.Parameters.AddWithValue(n,v is null?DBNull.Value:v is DateOnly d?d.ToString("O"):v is DateTimeOffset dt?dt.ToString("O"):v is Enum e?e.ToString():v);}
    /// <summary>
    /// Each first-column value is read as text and parsed as a Guid.
    /// </summary>
    private static async Task<List<Guid>> Guids(SqliteConnection c,SqliteTransaction t,string sql,CancellationToken ct,params(string Name,object? Value)[] args){using var q=c.CreateCommand();q.Transaction=t;q.CommandText=sql;Add(q,args);var list=new List<Guid>();using var r=await q.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))list.Add(Guid.Parse(r.GetString(0)));return list;}
    /// <summary>
    /// Returns null when the query yields no row.
    /// </summary>
    private static async Task<Guid?> GuidScalar(SqliteConnection c,SqliteTransaction t,string sql,CancellationToken ct,params(string Name,object? Value)[] args)=>(await Scalar(c,t,sql,ct,args)) is object o?Guid.Parse(Convert.ToString(o)!):null;
}
