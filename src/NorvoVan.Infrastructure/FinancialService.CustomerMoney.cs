/*
 * Reads customer balances, money history and finance attention items from SQLite, and turns a
 * draft quote or invoice into an issued document with a rendered, encrypted PDF. The amount still
 * owed on an invoice comes from one SQL expression, used in both the customer summary and
 * InvoiceMoney. That expression takes gross and subtracts payments, imported opening settlements,
 * credit notes and imported credit notes. It also subtracts applied credit movements, then clamps
 * the result at zero. Issuing runs through IssueSafelyAsync, which serialises calls on
 * DocumentIssueGate, and then IssueAsync, which does its database work in one transaction.
 * AllocateSchedule and Audit are helpers that run inside a caller's connection and transaction.
 */
using Microsoft.Data.Sqlite;
using NorvoVan.Core;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorvoVan.Infrastructure;

public sealed partial class FinancialService : IFinancialService, IFinancialAttentionProvider
{
    public async Task<CustomerMoneySummary> GetCustomerMoneySummaryAsync(Guid customerId, CancellationToken ct = default)
    {
        await using var c = await db.OpenAsync(ct);
        var name = Convert.ToString(await Scalar(c, null, "SELECT display_name FROM customer_accounts WHERE id=$id", ct, ("$id", customerId))) ?? throw new KeyNotFoundException();
        // Net of every credit movement for the customer, whatever its kind, so applied or refunded
        // movements are counted along with credit added.
        var credit = M(Convert.ToInt64(await Scalar(c, null, "SELECT COALESCE(SUM(amount_cents),0) FROM customer_credit_movements WHERE customer_id=$id", ct, ("$id", customerId)) ?? 0));
        // Each non-draft invoice is clamped to zero before summing, so overpaying one invoice
        // never offsets another. For example, an invoice of 100 with 120 paid and an unpaid
        // invoice of 50 give 50 owed, not 30. The credit-movement sum is negated before it is
        // subtracted, so a movement stored as -30 lowers the amount owed by 30.
        var owed = M(Convert.ToInt64(await Scalar(c, null, """
            SELECT COALESCE(SUM(MAX(0,gross_cents-COALESCE((SELECT SUM(amount_cents) FROM invoice_payments WHERE invoice_id=i.id),0)-COALESCE((SELECT amount_cents FROM imported_opening_settlements WHERE invoice_id=i.id),0)-COALESCE((SELECT SUM(amount_cents) FROM credit_notes WHERE invoice_id=i.id),0)-COALESCE((SELECT SUM(amount_cents) FROM imported_credit_notes WHERE invoice_id=i.id),0)-COALESCE(-(SELECT SUM(amount_cents) FROM customer_credit_movements WHERE invoice_id=i.id AND kind IN ('Applied','ApplicationReversed')),0))),0)
            FROM invoices i WHERE customer_id=$id AND status<>'Draft'
            """, ct, ("$id", customerId)) ?? 0));
        // Only refunds in the Completed state count toward the refunded total.
        var refunded = M(Convert.ToInt64(await Scalar(c, null, "SELECT COALESCE(SUM(amount_cents),0) FROM refunds WHERE customer_id=$id AND state='Completed'", ct, ("$id", customerId)) ?? 0));
        return new CustomerMoneySummary(customerId, name, credit, owed, refunded);
    }

    /// <summary>
    /// Merges invoices, payments, credit movements and credit notes into one list, newest first,
    /// capped at 200 rows. Invoices of every status are included; one with no number is labelled
    /// "Invoice draft". Amounts are returned with the sign they are stored with.
    /// </summary>
    public async Task<IReadOnlyList<CustomerMoneyActivity>> GetCustomerMoneyHistoryAsync(Guid customerId, CancellationToken ct = default)
    {
        await using var c = await db.OpenAsync(ct);
        await using var q = c.CreateCommand();
        // Any credit movement kind not listed in the CASE is labelled "Customer credit added".
        q.CommandText = """
            SELECT date,description,amount_cents,kind FROM (
              SELECT invoice_date date,'Invoice '||COALESCE(number,'draft') description,gross_cents amount_cents,'Invoice' kind FROM invoices WHERE customer_id=$id
              UNION ALL SELECT p.date,'Payment received',p.amount_cents,'Payment' FROM invoice_payments p JOIN invoices i ON i.id=p.invoice_id WHERE i.customer_id=$id
              UNION ALL SELECT m.date,CASE m.kind WHEN 'Applied' THEN 'Customer credit used' WHEN 'Refunded' THEN 'Refund sent' WHEN 'ApplicationReversed' THEN 'Credit restored' ELSE 'Customer credit added' END,m.amount_cents,m.kind FROM customer_credit_movements m WHERE m.customer_id=$id
              UNION ALL SELECT n.issue_date,'Credit Note '||n.number,n.amount_cents,'CreditNote' FROM credit_notes n JOIN invoices i ON i.id=n.invoice_id WHERE i.customer_id=$id
            ) ORDER BY date DESC LIMIT 200
            """;
        q.Parameters.AddWithValue("$id", customerId);
        var rows = new List<CustomerMoneyActivity>(); await using var r = await q.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) rows.Add(new(DateOnly.Parse(r.GetString(0)), r.GetString(1), M(r.GetInt64(2)), r.GetString(3)));
        return rows;
    }

    /// <summary>
    /// Builds attention items in a fixed order: invoice checks first, then credit and refund
    /// figures, then tomorrow's expected payments and the total owed. Every invoice-based check
    /// reads the one list loaded at the start.
    /// </summary>
    public async Task<IReadOnlyList<AttentionItem>> GetFinancialAttentionAsync(CancellationToken ct = default)
    {
        // The returned quotes are not used anywhere below.
        await QueryQuotesAsync(null, 200, ct);
        var invoices = await QueryInvoicesAsync(null, 200, ct);
        var today = DateOnly.FromDateTime(clock.LocalNow.Date);
        var items = new List<AttentionItem>();
        // Each per-invoice category adds at most 10 items, taken in the order the invoices were
        // returned.
        foreach (var inv in invoices.Where(x => x.Status == InvoiceStatus.Draft).Take(10))
            items.Add(new AttentionItem(inv.Id, AttentionCategory.NeedsYou, "Draft invoice needs review", $"{inv.Customer} · {Money.Of(inv.Total)}", "quotes-invoices", $"invoice-draft:{inv.Id}", inv.Id, "View Invoice", "Draft invoices are never issued automatically."));
        foreach (var inv in invoices.Where(x => x.ScheduleNeedsReview).Take(10))
            items.Add(new AttentionItem(inv.Id, AttentionCategory.NeedsYou, "Payment schedule needs checking", $"{inv.Number} changed after a Credit Note. Please check the remaining expected payments.", "quotes-invoices", $"payment-schedule-review:{inv.Id}", inv.Id, "Check Schedule", "The invoice value changed; Office did not invent new instalment amounts."));
        // Overdue means the next payment date is strictly before today and money is still
        // outstanding. The shown amount falls back to the whole outstanding value when there is no
        // next payment amount.
        foreach (var inv in invoices.Where(x => x.NextPaymentDate is { } due && due < today && x.Outstanding > 0).Take(10))
            items.Add(new AttentionItem(inv.Id, AttentionCategory.NeedsYou, "Payment overdue", $"{inv.Customer} · {Money.Of(inv.NextPaymentAmount ?? inv.Outstanding)} was expected on {(inv.NextPaymentDate ?? inv.DueDate):dd/MM/yy}.", "quotes-invoices", $"payment-overdue:{inv.Id}", inv.Id, "View Invoice", "The expected payment date has passed and this amount remains unpaid."));

        // Customer credit and monthly completed refunds are useful accounting attention.
        await using var c = await db.OpenAsync(ct);
        await using var over = c.CreateCommand();
        // Lists at most 10 customers whose net credit is above zero; customers at zero or below
        // are left out.
        over.CommandText = "SELECT m.customer_id,a.display_name,SUM(m.amount_cents) FROM customer_credit_movements m JOIN customer_accounts a ON a.id=m.customer_id GROUP BY m.customer_id HAVING SUM(m.amount_cents)>0 LIMIT 10";
        await using (var r = await over.ExecuteReaderAsync(ct)) while (await r.ReadAsync(ct)) { var id=Guid.Parse(r.GetString(0)); items.Add(new AttentionItem(id,AttentionCategory.NeedsYou,"Customer has credit available",$"{r.GetString(1)} has {Money.Of(M(r.GetInt64(2)))} available as customer credit.","quotes-invoices",$"customer-credit:{id}",id,"View Credit","The customer paid more than required or an issued Credit Note created a surplus."));}
        // Summed across all customers, so a customer with a negative net balance reduces the total
        // held.
        var held = M(Convert.ToInt64(await Scalar(c,null,"SELECT COALESCE(SUM(amount_cents),0) FROM customer_credit_movements",ct)??0));
        // The month starts on the first day of the current local month, so refunds dated on or
        // after it count.
        var monthly = M(Convert.ToInt64(await Scalar(c,null,"SELECT COALESCE(SUM(amount_cents),0) FROM refunds WHERE state='Completed' AND date>=$month",ct,("$month",new DateOnly(today.Year,today.Month,1)))??0));
        // This summary item is added only when held credit or this month's refunds is above zero.
        if (held > 0 || monthly > 0) items.Add(new AttentionItem(Guid.Empty,AttentionCategory.Information,"Customer credits and refunds",$"{Money.Of(held)} customer credit held · {Money.Of(monthly)} refunded this month.","quotes-invoices","finance:credit-refund-summary",null,"View Credits & Refunds"));

        // Matches only payments due exactly tomorrow with money outstanding. Missing next-payment
        // amounts count as zero in the sum, and the item links to the first matching invoice.
        var due = invoices.Where(x => x.NextPaymentDate is { } d && d == today.AddDays(1) && x.Outstanding > 0).ToList();
        if (due.Count > 0) items.Add(new AttentionItem(Guid.Empty, AttentionCategory.OfficeCanHandle, $"{Money.Of(due.Sum(x => x.NextPaymentAmount ?? 0))} is expected tomorrow", "Office can prepare administrative payment reminders for review. No financial decision is automatic.", "quotes-invoices", "finance:scheduled-payment-reminders", due[0].Id, "Review", "Any reminder still passes Communications consent, relevance, and delivery checks."));
        // Drafts are excluded, so the total covers issued invoices from the loaded list only.
        var total = invoices.Where(x => x.Status != InvoiceStatus.Draft).Sum(x => x.Outstanding);
        if (total > 0) items.Add(new AttentionItem(Guid.Empty, AttentionCategory.Information, "Money still owed", $"{Money.Of(total)} is currently outstanding across issued invoices.", "quotes-invoices", "finance:money-owed", null, "View Invoices"));
        return items;
    }

    /// <summary>
    /// Only one issue runs at a time for callers sharing DocumentIssueGate. The gate is released in
    /// finally, so a failed issue does not block later ones.
    /// </summary>
    private async Task<DocumentIssueResult> IssueSafelyAsync(DocumentKind kind, Guid id, CancellationToken ct)
    {
        await DocumentIssueGate.WaitAsync(ct);
        try { return await IssueAsync(kind, id, ct); }
        finally { DocumentIssueGate.Release(); }
    }

    private async Task<DocumentIssueResult> IssueAsync(DocumentKind kind, Guid id, CancellationToken ct)
    {
        // Every unmet requirement message becomes one bullet in the exception text.
        var readiness = await GetReadinessAsync(kind, id, ct);
        if (!readiness.CanIssue) throw new InvalidOperationException($"This {kind.ToString().ToLowerInvariant()} needs a few details before it can be issued:\n\n• " + string.Join("\n• ", readiness.Requirements.Select(x => x.Message)));
        var settings = await GetSettingsAsync(ct); ValidateSettings(settings);
        byte[]? logoBytes = null;
        // The logo is decrypted into memory before the transaction opens, so it is read once per
        // issue.
        if (settings.LogoAttachmentId is { } logoId) { using var logoStream = new MemoryStream(); await attachments.DecryptAsync(logoId, logoStream, ct); logoBytes = logoStream.ToArray(); }
        await using var c = await db.OpenAsync(ct); await using var t = (SqliteTransaction)await c.BeginTransactionAsync(ct);
        // The table name can only be one of these two values, which is why it can be put straight
        // into the SQL text.
        var table = kind == DocumentKind.Quote ? "quotes" : "invoices";
        await using var q = c.CreateCommand(); q.Transaction = t;
        // The address joins the primary address's line, town and postcode with spaces. When there
        // is no primary address, the result is blank after trimming, which the check below
        // rejects.
        q.CommandText = $"SELECT d.customer_id,d.lines_json,d.gross_cents,a.display_name,COALESCE(ad.line1,'')||' '||COALESCE(ad.town,'')||' '||COALESCE(ad.postcode_display,''),d.status FROM {table} d JOIN customer_accounts a ON a.id=d.customer_id LEFT JOIN customer_addresses ad ON ad.account_id=a.id AND ad.is_primary=1 WHERE d.id=$id";
        q.Parameters.AddWithValue("$id", id); await using var r = await q.ExecuteReaderAsync(ct);
        // Only Draft documents may be issued; any other status stops the issue here.
        if (!await r.ReadAsync(ct)) throw new KeyNotFoundException(); if (r.GetString(5) != "Draft") throw new InvalidOperationException("Issued documents are immutable.");
        // The reader is disposed before the next commands run on the same connection and
        // transaction.
        var customer = r.GetString(3); var address = r.GetString(4).Trim(); var lines = JsonSerializer.Deserialize<List<DocumentLine>>(r.GetString(1))!; await r.DisposeAsync();
        if (string.IsNullOrWhiteSpace(address)) throw new InvalidOperationException("Customer invoice address is required before issue."); if (lines.Count == 0) throw new InvalidOperationException("At least one document line is required.");
        // With manual numbering, the number already typed on the document is used; otherwise
        // Allocate hands out the next number inside this transaction.
        var manual = Convert.ToInt32(await Scalar(c, t, "SELECT manual FROM document_numbering_config WHERE kind=$kind", ct, ("$kind", kind))) != 0;
        var number = manual ? Convert.ToString(await Scalar(c, t, $"SELECT number FROM {table} WHERE id=$id", ct, ("$id", id))) : await Allocate(c, t, kind.ToString(), ct);
        if (string.IsNullOrWhiteSpace(number)) throw new InvalidOperationException($"Enter a unique {kind} number before issuing.");
        // Totals are recalculated from the lines and the VAT setting rather than taken from the
        // stored gross value.
        var totals = DocumentCalculator.Calculate(lines, settings.VatRegistered);
        // The snapshot freezes supplier, customer, lines and totals as they are at issue time, and
        // the PDF is rendered from it.
        var snapshot = JsonSerializer.Serialize(new { Kind = kind.ToString().ToUpperInvariant(), Number = number, Supplier = settings.LegalName, SupplierAddress = settings.InvoiceAddress, CompanyNumber = settings.CompanyNumber, VatNumber = settings.VatNumber, Customer = customer, CustomerAddress = address, Lines = totals.Lines, Totals = new { totals.Net, totals.Vat, totals.Gross }, PaymentInstructions = settings.PaymentInstructions, Footer = settings.Footer, settings.LogoAttachmentId, Issued = clock.UtcNow });
        // The SHA-256 is taken over the same PDF bytes that are encrypted, so the stored hash
        // matches the attachment's content.
        var pdf = SimplePdf.Render(snapshot, logoBytes); using var ms = new MemoryStream(pdf); var att = await attachments.EncryptAsync(ms, ct); var hash = Convert.ToHexString(SHA256.HashData(pdf));
        // Quotes store a local calendar date, while invoices store a UTC timestamp in round-trip
        // format.
        var dateField = kind == DocumentKind.Quote ? "issue_date" : "issued_utc"; var issuedAt = kind == DocumentKind.Quote ? DateOnly.FromDateTime(clock.LocalNow.Date).ToString("O") : clock.UtcNow.ToString("O");
        // The status='Draft' condition stops a second write if the status changed after it was
        // read.
        await Exec(c, t, $"UPDATE {table} SET number=$number,status='Issued',snapshot_json=$snapshot,pdf_attachment_id=$attachment,pdf_sha256=$hash,{dateField}=$issued,updated_utc=$utc WHERE id=$id AND status='Draft'", ct,
            ("$number", number), ("$snapshot", snapshot), ("$attachment", att), ("$hash", hash), ("$issued", issuedAt), ("$utc", clock.UtcNow.ToString("O")), ("$id", id));
        // Nothing is committed until the file row is written. If anything above throws, the
        // transaction is disposed without committing.
        await FileRow(c, t, kind, id, att, hash, ct); await t.CommitAsync(ct); return new DocumentIssueResult(id, number, att, hash);
    }

    /// <summary>
    /// Returns the customer, the remaining balance (worked out with the same expression as the
    /// summary, not raw gross) and the due date. Draft and missing invoices throw.
    /// </summary>
    private async Task<(Guid customerId, long gross, DateOnly dueDate)> InvoiceMoney(SqliteConnection c, SqliteTransaction t, Guid invoiceId, CancellationToken ct)
    {
        await using var q = c.CreateCommand(); q.Transaction = t; q.CommandText = "SELECT customer_id,MAX(0,gross_cents-COALESCE((SELECT SUM(amount_cents) FROM invoice_payments WHERE invoice_id=i.id),0)-COALESCE((SELECT amount_cents FROM imported_opening_settlements WHERE invoice_id=i.id),0)-COALESCE((SELECT SUM(amount_cents) FROM credit_notes WHERE invoice_id=i.id),0)-COALESCE((SELECT SUM(amount_cents) FROM imported_credit_notes WHERE invoice_id=i.id),0)-COALESCE(-(SELECT SUM(amount_cents) FROM customer_credit_movements WHERE invoice_id=i.id AND kind IN ('Applied','ApplicationReversed')),0)),due_date FROM invoices i WHERE id=$id AND status<>'Draft'";
        q.Parameters.AddWithValue("$id", invoiceId); await using var r = await q.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) throw new InvalidOperationException("Issue the invoice before recording customer money.");
        return (Guid.Parse(r.GetString(0)), r.GetInt64(1), DateOnly.Parse(r.GetString(2)));
    }
    /// <summary>
    /// Spreads an amount over the invoice's current schedule items in sequence order. For example,
    /// items with 40 and 60 remaining and 70 cents give 40 to the first and 30 to the second. Any
    /// amount beyond the total remaining is not allocated.
    /// </summary>
    private async Task AllocateSchedule(SqliteConnection c, SqliteTransaction t, Guid invoiceId, Guid? paymentId, Guid? creditMovementId, long cents, CancellationToken ct)
    {
        // Does nothing for zero or negative amounts, or when there is neither a payment nor a
        // credit movement to link the allocation to.
        if (cents <= 0 || (paymentId is null && creditMovementId is null)) return;
        // All remaining amounts are read and the reader is closed before any allocation row is
        // inserted.
        var items=new List<(Guid id,long rem)>();await using var q=c.CreateCommand();q.Transaction=t;q.CommandText="SELECT s.id,MAX(0,s.amount_cents-COALESCE((SELECT SUM(amount_cents) FROM payment_schedule_allocations WHERE schedule_item_id=s.id),0)) FROM payment_schedule_items s WHERE s.invoice_id=$id AND s.state='Current' ORDER BY s.sequence";q.Parameters.AddWithValue("$id",invoiceId);await using(var r=await q.ExecuteReaderAsync(ct))while(await r.ReadAsync(ct))items.Add((Guid.Parse(r.GetString(0)),r.GetInt64(1)));
        foreach(var item in items){var use=Math.Min(cents,item.rem); if(use>0){ await Exec(c,t,"INSERT INTO payment_schedule_allocations VALUES($id,$item,$payment,$credit,$amount,$utc)",ct,("$id",Guid.NewGuid()),("$item",item.id),("$payment",paymentId),("$credit",creditMovementId),("$amount",use),("$utc",clock.UtcNow.ToString("O")));cents-=use;if(cents==0)break;}}
    }
    /// <summary>
    /// Opens its own connection, so it runs outside any transaction the caller holds.
    /// </summary>
    private async Task<string> CustomerName(Guid customerId, CancellationToken ct){await using var c=await db.OpenAsync(ct);return Convert.ToString(await Scalar(c,null,"SELECT display_name FROM customer_accounts WHERE id=$id",ct,("$id",customerId)))??"Customer";}
    /// <summary>
    /// Does nothing when keys is null. Otherwise the sequence, previous MAC and event MAC are
    /// computed on the caller's connection and transaction, so the audit row commits or rolls back
    /// together with the change it records.
    /// </summary>
    private async Task Audit(SqliteConnection c,SqliteTransaction t,string type,Guid entity,object metadata,CancellationToken ct){ if(keys is null)return; var id=Guid.NewGuid().ToString(); var utc=clock.UtcNow.ToString("O"); var json=JsonSerializer.Serialize(metadata); var entityText=entity.ToString(); var (sequence,previous,mac)=await new AuditIntegrityService(keys).CreateMacAsync(c,t,id,utc,type,entityText,json,ct); await Exec(c,t,"INSERT INTO audit_events(id,occurred_utc,event_type,entity_reference,safe_metadata,sequence,integrity_version,previous_mac,event_mac) VALUES($id,$utc,$type,$entity,$metadata,$sequence,1,$previous,$mac)",ct,("$id",id),("$utc",utc),("$type",type),("$entity",entityText),("$metadata",json),("$sequence",sequence),("$previous",previous),("$mac",mac));}

}
