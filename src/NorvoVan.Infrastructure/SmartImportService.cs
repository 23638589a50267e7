/*
 * Imports customers, and optionally a draft quote or invoice, from a reviewed source file while
 * keeping an encrypted copy of that file. ReviewAsync hashes the file and gathers possible
 * matching customers and duplicate warnings without writing anything. CommitAsync and
 * CommitBatchAsync then check that the file still has the reviewed SHA-256 hash. They encrypt it
 * and, in one SQLite transaction, write an import batch, the customers, a smart_import_documents
 * row keyed by that hash and an audit entry. That hash row is what blocks a second import of the
 * same bytes, so every failure path removes the encrypted copy and any uncommitted row.
 */
using Microsoft.Data.Sqlite;
using NorvoVan.Core;

namespace NorvoVan.Infrastructure;

/// <summary>Stores the original source and creates only immediate customer drafts.</summary>
public sealed class SmartImportService(
    EncryptedDatabaseEngine db,
    CustomerService customers,
    IFinancialService finances,
    IEncryptedAttachmentService attachments,
    LocalPaths paths,
    IClock clock)
{
    /// <summary>Atomically creates or links a reviewed bounded customer list.</summary>
    public async Task<SmartImportBatchOutcome> CommitBatchAsync(
        string sourcePath,
        string sourceHash,
        IReadOnlyList<SmartCustomerBatchDecision> rows,
        CancellationToken ct = default)
    {
        // The list must hold 2 to 500 rows and no two rows may share a SourceRow, since SourceRow
        // identifies a row in error messages and in the stored review.
        if (rows.Count is < 2 or > 500 || rows.Select(x => x.SourceRow).Distinct().Count() != rows.Count)
            throw new InvalidOperationException("Review a valid customer list before confirming.");
        // Skipped rows count towards the size bound but are neither checked nor written; they only
        // appear in the Skipped list and the counts.
        var active = rows.Where(x => x.Action != SmartCustomerBatchAction.Skip).ToList();
        if (active.Count == 0) throw new InvalidOperationException("Choose at least one customer to import.");
        foreach (var row in active)
        {
            if (row.Action == SmartCustomerBatchAction.UseExisting && row.ExistingCustomerId is null)
                throw new InvalidOperationException($"Choose an existing customer for row {row.SourceRow}.");
            if (row.Action == SmartCustomerBatchAction.CreateNew && string.IsNullOrWhiteSpace(row.Name) && string.IsNullOrWhiteSpace(row.BusinessName))
                throw new InvalidOperationException($"Enter a name for row {row.SourceRow}.");
            // Email is checked even when blank, while phone and postcode are checked only when
            // present, so an empty phone or postcode never blocks a row.
            if (CustomerNormalization.Email(row.Email).Validation == ValidationState.InvalidFormat ||
                (!string.IsNullOrWhiteSpace(row.Phone) && CustomerNormalization.Phone(row.Phone).Validation == ValidationState.InvalidFormat) ||
                (!string.IsNullOrWhiteSpace(row.Postcode) && CustomerNormalization.Postcode(row.Postcode).Validation == ValidationState.InvalidFormat))
                throw new InvalidOperationException($"Check the contact details in row {row.SourceRow}.");
        }
        var newRows = active.Where(x => x.Action == SmartCustomerBatchAction.CreateNew).ToList();
        // Only new rows are compared: linking two rows to existing customers with the same email
        // is allowed, but creating two customers with one canonical email is not, ignoring case.
        var newEmails = newRows.Select(x => CustomerNormalization.Email(x.Email).Canonical).Where(x => x is not null).Cast<string>().ToList();
        if (newEmails.Distinct(StringComparer.OrdinalIgnoreCase).Count() != newEmails.Count)
            throw new InvalidOperationException("Two new rows have the same email. Resolve the duplicate before importing.");
        // HashFile also rejects missing, empty or oversized files before any storage happens.
        var hash = await HashFile(sourcePath, ct);
        if (!hash.Equals(sourceHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The source file changed during review. Analyse it again.");
        Guid? attachment = null;
        var committed = false;
        try
        {
            await using (var source = File.OpenRead(sourcePath)) attachment = await attachments.EncryptAsync(source, ct);
            // Hashing again after encryption makes sure the encrypted bytes are the reviewed
            // bytes; a change made while encrypting is caught here.
            if (!string.Equals(await HashFile(sourcePath, ct), hash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The source file changed during review. Analyse it again.");
            await using var c = await db.OpenAsync(ct);
            await using var t = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            // The duplicate check runs inside the transaction that inserts the hash row, so it
            // sees the same state the insert will commit against.
            if (Convert.ToInt64(await Scalar(c, t, "SELECT COUNT(*) FROM smart_import_documents WHERE source_sha256=$hash", ct, ("$hash", hash))) != 0)
                throw new InvalidOperationException("This source document was already imported.");
            var batch = Guid.NewGuid();
            // One ISO 8601 round-trip timestamp is used for start, completion and document time,
            // so the batch records no duration.
            var now = clock.UtcNow.ToString("O");
            // rows_read counts skipped rows too, while records_created counts only rows that
            // create customers.
            await Exec(c, t,
                "INSERT INTO import_batches(id,source_label,source_type,started_utc,completed_utc,status,rows_read,records_created,source_sha256) VALUES($id,$label,'SmartImport',$utc,$utc,'Completed',$read,$created,$hash)",
                ct, ("$id", batch), ("$label", Path.GetFileName(sourcePath)), ("$utc", now), ("$read", rows.Count), ("$created", newRows.Count), ("$hash", hash));
            var linked = new List<object>();
            Guid? first = null;
            var created = 0; var used = 0;
            foreach (var row in active)
            {
                Guid id;
                if (row.Action == SmartCustomerBatchAction.UseExisting)
                {
                    // The earlier validation loop guarantees ExistingCustomerId is set for every
                    // UseExisting row.
                    id = row.ExistingCustomerId!.Value;
                    // An existing customer archived or removed since review aborts the whole
                    // batch, rolling back customers already created in this loop.
                    if (Convert.ToInt64(await Scalar(c, t, "SELECT COUNT(*) FROM customer_accounts WHERE id=$id AND is_archived=0", ct, ("$id", id))) == 0)
                        throw new InvalidOperationException($"The selected customer for row {row.SourceRow} is no longer available.");
                    used++;
                }
                else
                {
                    // A non-blank business name makes the draft a Business account named after the
                    // business; otherwise an Individual named after the person, trimmed.
                    // Validation ensures one of the two is non-blank.
                    id = await customers.CreateImportedAsync(c, t, new CustomerDraft(
                        string.IsNullOrWhiteSpace(row.BusinessName) ? AccountKind.Individual : AccountKind.Business,
                        (string.IsNullOrWhiteSpace(row.BusinessName) ? row.Name : row.BusinessName)!.Trim(), row.BusinessName,
                        Email: row.Email, Phone: row.Phone, AddressLine1: row.Address, Postcode: row.Postcode),
                        batch, row.SourceRow, false, ct);
                    created++;
                }
                // The document row links only one customer, the first one in active order, whether
                // created or reused.
                first ??= id;
                linked.Add(new { row.SourceRow, CustomerId = id, Action = row.Action.ToString(), row.Name, row.BusinessName, row.Email, row.Phone, row.Address, row.Postcode });
            }
            // The stored review JSON keeps each row's final values with its customer id, plus the
            // skipped source row numbers, as the record of what the user confirmed.
            var review = System.Text.Json.JsonSerializer.Serialize(new
            {
                Reviewed = true, Kind = "CustomerList", Rows = linked,
                Skipped = rows.Where(x => x.Action == SmartCustomerBatchAction.Skip).Select(x => x.SourceRow).ToArray()
            });
            await Exec(c, t, "INSERT INTO smart_import_documents VALUES($id,$hash,$file,$attachment,$utc,'CustomerList',$customer,NULL,$review)",
                ct, ("$id", Guid.NewGuid()), ("$hash", hash), ("$file", Path.GetFileName(sourcePath)), ("$attachment", attachment),
                ("$utc", now), ("$customer", first), ("$review", review));
            // The audit entry runs in the same transaction, so it is committed together with the
            // customers and document row or not at all.
            await customers.AuditImportAsync(c, t, "SMART_IMPORT_BATCH_CONFIRMED", batch, new { Rows = rows.Count, Created = created, Reused = used, Skipped = rows.Count - active.Count }, ct);
            await t.CommitAsync(ct);
            committed = true;
            return new SmartImportBatchOutcome(created, used, rows.Count - active.Count, attachment.Value);
        }
        finally
        {
            // Until the commit succeeds, any exception, including cancellation, deletes the
            // encrypted copy so no orphan attachment stays on disk.
            if (!committed && attachment is { } encrypted) DeleteStoredSource(encrypted);
        }
    }

    /// <summary>
    /// Commits one reviewed document: the customer is linked or created with the source kept encrypted; a quote
    /// becomes an editable draft quote and an invoice a draft invoice carrying its original number as reference.
    /// </summary>
    public async Task<SmartImportOutcome> CommitAsync(SmartImportDecision decision, CancellationToken ct = default)
    {
        // As in the batch path, a business name takes precedence over the personal name for the
        // display name.
        var name = (string.IsNullOrWhiteSpace(decision.BusinessName) ? decision.CustomerName : decision.BusinessName)?.Trim();
        if (decision.ExistingCustomerId is null && string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException("Enter a customer name or choose an existing customer.");
        if (CustomerNormalization.Email(decision.Email).Validation == ValidationState.InvalidFormat ||
            (!string.IsNullOrWhiteSpace(decision.Phone) && CustomerNormalization.Phone(decision.Phone).Validation == ValidationState.InvalidFormat) ||
            (!string.IsNullOrWhiteSpace(decision.Postcode) && CustomerNormalization.Postcode(decision.Postcode).Validation == ValidationState.InvalidFormat))
            throw new InvalidOperationException("Check the customer's contact details.");
        var document = decision.Kind is SmartDocumentKind.Quote or SmartDocumentKind.Invoice;
        // The calculation's result is not kept; it runs here so that bad lines stop the import
        // before the file is encrypted or anything is written.
        if (document) DocumentCalculator.Calculate(decision.Lines.Count > 0 ? decision.Lines : throw new InvalidOperationException("Enter the document's lines before importing it."), false);
        var hash = await HashFile(decision.SourcePath, ct);
        if (!hash.Equals(decision.SourceHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The source file changed during review. Analyse it again.");
        Guid attachment;
        // The encrypted copy is made before the transaction so its id can be stored in the
        // document row; the catch below removes it if the transaction fails.
        await using (var source = File.OpenRead(decision.SourcePath)) attachment = await attachments.EncryptAsync(source, ct);
        var documentId = Guid.NewGuid();
        Guid customer;
        try
        {
            await using var c = await db.OpenAsync(ct);
            await using var t = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            if (Convert.ToInt64(await Scalar(c, t, "SELECT COUNT(*) FROM smart_import_documents WHERE source_sha256=$hash", ct, ("$hash", hash))) != 0)
                throw new InvalidOperationException("This source document was already imported.");
            var now = clock.UtcNow.ToString("O");
            var batch = Guid.NewGuid();
            await Exec(c, t,
                "INSERT INTO import_batches(id,source_label,source_type,started_utc,completed_utc,status,rows_read,records_created,source_sha256) VALUES($id,$label,'SmartImport',$utc,$utc,'Completed',1,$created,$hash)",
                ct, ("$id", batch), ("$label", Path.GetFileName(decision.SourcePath)), ("$utc", now), ("$created", decision.ExistingCustomerId is null ? 1 : 0), ("$hash", hash));
            if (decision.ExistingCustomerId is { } existing)
            {
                // A customer archived since review is refused rather than re-linked.
                if (Convert.ToInt64(await Scalar(c, t, "SELECT COUNT(*) FROM customer_accounts WHERE id=$id AND is_archived=0", ct, ("$id", existing))) == 0)
                    throw new InvalidOperationException("The selected customer is no longer available.");
                customer = existing;
            }
            else
                customer = await customers.CreateImportedAsync(c, t, new CustomerDraft(
                    string.IsNullOrWhiteSpace(decision.BusinessName) ? AccountKind.Individual : AccountKind.Business,
                    name!, decision.BusinessName,
                    Email: decision.Email, Phone: decision.Phone, AddressLine1: decision.Address, Postcode: decision.Postcode),
                    batch, 1, false, ct);
            var review = System.Text.Json.JsonSerializer.Serialize(new { Reviewed = true, Kind = decision.Kind.ToString(), decision.InvoiceNumber, decision.InvoiceDate, decision.DueDate, decision.Subtotal, decision.Vat, decision.Total });
            // The document row is committed before any quote or invoice exists, so a later failure
            // must delete it again or the hash would block re-import.
            await Exec(c, t, "INSERT INTO smart_import_documents VALUES($id,$hash,$file,$attachment,$utc,$kind,$customer,NULL,$review)",
                ct, ("$id", documentId), ("$hash", hash), ("$file", Path.GetFileName(decision.SourcePath)), ("$attachment", attachment),
                ("$utc", now), ("$kind", decision.Kind), ("$customer", customer), ("$review", review));
            await customers.AuditImportAsync(c, t, "SMART_IMPORT_CONFIRMED", batch, new { Kind = decision.Kind.ToString(), Linked = decision.ExistingCustomerId is not null }, ct);
            await t.CommitAsync(ct);
        }
        catch
        {
            DeleteStoredSource(attachment);
            throw;
        }
        // Customer-only imports end here; only quotes and invoices continue to create financial
        // drafts outside the first transaction.
        if (!document) return new SmartImportOutcome(customer, null, attachment);
        // Without a source date the draft uses today's local date, and without a due date it falls
        // due 30 days later, for example day 1 giving day 31.
        var date = decision.InvoiceDate ?? DateOnly.FromDateTime(clock.LocalNow.Date);
        var note = $"Imported from {Path.GetFileName(decision.SourcePath)}" + (decision.InvoiceNumber is null ? "." : $", original number {decision.InvoiceNumber}.");
        Guid? invoice = null;
        try
        {
            // The quote's title and note carry the original number when one was read; an empty
            // number leaves the title as "Imported quote ".
            if (decision.Kind == SmartDocumentKind.Quote)
                return new SmartImportOutcome(customer, null, attachment, await finances.CreateQuoteAsync(new QuoteDraft(customer, null, "Imported quote " + (decision.InvoiceNumber ?? ""), date, decision.DueDate ?? date.AddDays(30), decision.Lines, note), ct));
            // The invoice keeps the original number as a reference field, and both its issue date
            // and its second date argument take the same date.
            invoice = await finances.CreateInvoiceAsync(new InvoiceDraft(customer, null, null, date, date, decision.DueDate ?? date.AddDays(30), decision.Lines, decision.InvoiceNumber, note), ct);
            await using (var c = await db.OpenAsync(ct))
            await using (var t = (SqliteTransaction)await c.BeginTransactionAsync(ct))
            {
                // The invoice id is attached to the document row in a separate short transaction
                // once the draft exists.
                await Exec(c, t, "UPDATE smart_import_documents SET invoice_id=$invoice WHERE id=$id", ct, ("$invoice", invoice), ("$id", documentId));
                await t.CommitAsync(ct);
            }
        }
        catch when (invoice is null)
        {
            // No draft was made: forget the source so that it can be imported again.
            await using var c = await db.OpenAsync(CancellationToken.None);
            // CancellationToken.None lets the cleanup finish even when the failure was a
            // cancellation.
            await Exec(c, null!, "DELETE FROM smart_import_documents WHERE id=$id", CancellationToken.None, ("$id", documentId));
            DeleteStoredSource(attachment);
            throw;
        }
        return new SmartImportOutcome(customer, invoice, attachment);
    }

    /// <summary>Returns a present, bounded comparison. Nothing is written or automatically merged.</summary>
    public async Task<SmartImportReview> ReviewAsync(string path, SmartImportProposal proposal, CancellationToken ct = default)
    {
        // The hash is returned in the review and must be passed back as SourceHash for either
        // commit method to proceed.
        var hash = await HashFile(path, ct);
        await using var c = await db.OpenAsync(ct);
        var imported = Convert.ToInt64(await Scalar(c, null, "SELECT COUNT(*) FROM smart_import_documents WHERE source_sha256=$hash", ct, ("$hash", hash))) != 0;
        var candidates = new Dictionary<Guid, SmartCustomerCandidate>();
        // Collects matches keyed by customer id; TryAdd keeps the first reason found, so earlier,
        // stronger checks win over later name checks.
        async Task Add(string sql, string value, string reason)
        {
            await using var q = c.CreateCommand();
            q.CommandText = sql;
            q.Parameters.AddWithValue("$value", value);
            await using var r = await q.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var id = Guid.Parse(r.GetString(0));
                candidates.TryAdd(id, new SmartCustomerCandidate(id, r.GetString(1), reason));
            }
        }
        var email = CustomerNormalization.Email(proposal.Email.Value).Canonical;
        // Email matches compare lower-cased values on both sides; phone matches below need the
        // exact normalized value.
        if (email is not null) await Add("SELECT DISTINCT a.id,a.display_name FROM customer_accounts a JOIN customer_contact_methods m ON m.account_id=a.id WHERE a.is_archived=0 AND m.kind='Email' AND lower(m.normalized_value)=lower($value)", email, "Exact email");
        var phone = CustomerNormalization.Phone(proposal.Phone.Value).Canonical;
        if (phone is not null) await Add("SELECT DISTINCT a.id,a.display_name FROM customer_accounts a JOIN customer_contact_methods m ON m.account_id=a.id WHERE a.is_archived=0 AND m.kind='Phone' AND m.normalized_value=$value", phone, "Exact phone");
        // The business name is used for comparison when present, otherwise the customer name.
        var name = CustomerNormalization.ComparisonName(proposal.BusinessName.Value ?? proposal.CustomerName.Value);
        if (name.Length > 0) await Add("SELECT id,display_name FROM customer_accounts WHERE is_archived=0 AND comparison_name=$value", name, "Same name; please check");
        // Fuzzy matching applies only to names of six or more characters, using the first five as
        // a LIKE prefix and at most 50 rows, so the edit-distance work stays bounded.
        if (name.Length >= 6)
        {
            await using var q = c.CreateCommand();
            q.CommandText = "SELECT id,display_name,comparison_name FROM customer_accounts WHERE is_archived=0 AND comparison_name LIKE $prefix LIMIT 50";
            q.Parameters.AddWithValue("$prefix", name[..Math.Min(5, name.Length)] + "%");
            await using var r = await q.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var id = Guid.Parse(r.GetString(0));
                // A row already found by an exact or same-name check keeps that reason; others
                // qualify at an edit distance of two or less.
                if (!candidates.ContainsKey(id) && Distance(name, r.GetString(2)) <= 2)
                    candidates[id] = new SmartCustomerCandidate(id, r.GetString(1), "Similar name; please check");
            }
        }
        var warnings = new List<string>();
        if (imported) warnings.Add("This exact source document was already imported.");
        if (proposal.Kind is SmartDocumentKind.Invoice or SmartDocumentKind.Quote)
        {
            var table = proposal.Kind == SmartDocumentKind.Quote ? "quotes" : "invoices";
            var noun = proposal.Kind == SmartDocumentKind.Quote ? "quote" : "invoice";
            // The table name is one of two fixed strings chosen above, and number comparison
            // ignores case.
            if (!string.IsNullOrWhiteSpace(proposal.InvoiceNumber.Value) && Convert.ToInt64(await Scalar(c, null, $"SELECT COUNT(*) FROM {table} WHERE lower(number)=lower($number)", ct, ("$number", proposal.InvoiceNumber.Value)))>0)
                warnings.Add($"A {noun} with this number already exists.");
            // The date-and-total check runs only when both values parse; the total uses invariant
            // culture, so "1,234.50" parses as 1234.50.
            if (proposal.Total.Value is { } total && decimal.TryParse(total, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var gross) &&
                proposal.InvoiceDate.Value is { } date && DateOnly.TryParse(date, out var day))
            {
                var dateColumn = proposal.Kind == SmartDocumentKind.Quote ? "created_date" : "invoice_date";
                // The date binds as yyyy-MM-dd via Bind and the total as whole cents via C,
                // matching how the stored values are compared.
                if (Convert.ToInt64(await Scalar(c, null, $"SELECT COUNT(*) FROM {table} WHERE {dateColumn}=$date AND gross_cents=$cents", ct, ("$date", day), ("$cents", C(gross)))) > 0)
                    warnings.Add($"A {noun} with the same date and total may already exist.");
            }
        }
        // Candidates whose reason starts with "Exact" come first, then all candidates are sorted
        // by display name.
        return new SmartImportReview(hash, imported, candidates.Values.OrderBy(x => x.Reason.StartsWith("Exact") ? 0 : 1).ThenBy(x => x.Name).ToList(), warnings);
    }

    /// <summary>
    /// Converts an amount to whole cents, rounding halves away from zero: 12.345 becomes 1234.5,
    /// then 1235.
    /// </summary>
    private static long C(decimal n) => (long)decimal.Round(n * 100m, 0, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Levenshtein distance with two rolling rows; the pre-prune returns 3, which callers treat as
    /// not similar because they accept 2 or less.
    /// </summary>
    private static int Distance(string a,string b)
    {
        if(Math.Abs(a.Length-b.Length)>2 || a.Length>120 || b.Length>120)return 3; // deliberate pre-prune
        var p=Enumerable.Range(0,b.Length+1).ToArray();var n=new int[b.Length+1];
        // Each cell takes the cheapest of insertion, deletion or substitution; after the swap p
        // holds the finished row, so "smith" against "smyth" ends at 1.
        for(int i=1;i<=a.Length;i++){n[0]=i;for(int j=1;j<=b.Length;j++)n[j]=Math.Min(Math.Min(n[j-1]+1,p[j]+1),p[j-1]+(a[i-1]==b[j-1]?0:1));var x=p;p=n;n=x;}
        return p[b.Length];
    }
    private void DeleteStoredSource(Guid attachment)
    {
        // Encrypted files are named by the attachment id in 32-digit form with a .sloa extension;
        // a missing file is silently ignored.
        var path = Path.Combine(paths.AttachmentsDirectory, attachment.ToString("N") + ".sloa");
        if (File.Exists(path)) File.Delete(path);
    }
    private static async Task<string> HashFile(string path,CancellationToken ct)
    {
        // Missing files, empty files and files over LocalDocumentValidation.MaximumBytes all
        // produce the same message.
        var info=new FileInfo(path); if(!info.Exists || info.Length>LocalDocumentValidation.MaximumBytes || info.Length==0) throw new InvalidOperationException("Choose a file smaller than 25 MB.");
        // The hash is upper-case hex; callers compare it ignoring case, so lower-case hashes from
        // elsewhere still match.
        await using var f=File.OpenRead(path); return Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(f,ct));
    }
    /// <summary>
    /// Runs a query inside the given transaction, or none when t is null, and returns its first
    /// column of the first row.
    /// </summary>
    private static async Task<object?> Scalar(SqliteConnection c,SqliteTransaction? t,string sql,CancellationToken ct,params (string n,object? v)[] args){await using var q=c.CreateCommand();q.Transaction=t;q.CommandText=sql;Bind(q,args);return await q.ExecuteScalarAsync(ct);}
    private static async Task Exec(SqliteConnection c,SqliteTransaction t,string sql,CancellationToken ct,params (string n,object? v)[] args){await using var q=c.CreateCommand();q.Transaction=t;q.CommandText=sql;Bind(q,args);await q.ExecuteNonQueryAsync(ct);}
    /// <summary>
    /// DateOnly values bind as ISO yyyy-MM-dd text, null as DBNull and enums by name, so document
    /// kinds are stored as words such as Quote.
    /// </summary>
    private static void Bind(SqliteCommand q,params (string n,object? v)[] args){foreach(var(n,v) in args)q.Parameters.AddWithValue(n,v is DateOnly d?d.ToString("O"):v is null?DBNull.Value:(v is Enum e?e.ToString():v));}
}
