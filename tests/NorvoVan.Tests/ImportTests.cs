/*
 * The tests cover two import paths that share one workspace. The smart import reads free text,
 * either as a list or as a single letter or invoice. It proposes customers, looks for matches and
 * commits the reviewed decisions against a source hash taken at review. The business import
 * previews a typed CSV (customers, invoices, payments or appointments) and commits it, holding
 * back rows it cannot read. The tests check created, linked, skipped and held-back counts,
 * refusals of repeat imports and of files that changed during review, and the stored amounts.
 */
using NorvoVan.Core;
using NorvoVan.Infrastructure;
using Xunit;

namespace NorvoVan.Tests;

public class ImportTests
{
    /// <summary>
    /// Bundles the services one test uses so they are all built from the same workspace.
    /// </summary>
    sealed record Services(CustomerService Customers, FinancialService Finances, SmartImportService Smart, BusinessImportService Business);

    /// <summary>
    /// Builds one attachment service shared by the financial service and the smart import. Source
    /// files stored by a commit and invoice data then use the same workspace keys and paths.
    /// </summary>
    static Services Wire(Workspace w)
    {
        var attachments = new EncryptedAttachmentService(w.Paths, w.Keys);
        var customers = new CustomerService(w.Paths, w.Keys, w.Clock);
        var finances = new FinancialService(w.Database, attachments, w.Clock, w.Keys);
        return new(customers, finances, new SmartImportService(w.Database, customers, finances, attachments, w.Paths, w.Clock), new BusinessImportService(w.Database, w.Clock, w.Keys));
    }

    /// <summary>
    /// Writes the lines as a file under the workspace root and returns its path, for use as an
    /// import source.
    /// </summary>
    static async Task<string> Source(Workspace w, string name, params string[] lines)
    {
        var path = Path.Combine(w.Paths.Root, name);
        await File.WriteAllLinesAsync(path, lines);
        return path;
    }

    /// <summary>What SmartImportWindow builds for one row of a list before reviewing it.</summary>
    static SmartImportProposal RowProposal(SmartCustomerRecordProposal r)
    {
        // Every invoice-related field is marked NotFound, so reviewing this proposal matches only
        // on the customer fields of the row.
        var none = new SmartField(null, SuggestedFieldQuality.NotFound);
        return new(SmartDocumentKind.Customer, r.Name, r.BusinessName, r.Email, r.Phone, r.Address, r.Postcode, none, none, none, none, none, none, [], null, []);
    }

    /// <summary>
    /// Copies the proposed values into a batch decision, with missing values turned into empty
    /// strings.
    /// </summary>
    static SmartCustomerBatchDecision Decide(SmartCustomerRecordProposal r, SmartCustomerBatchAction action, Guid? existing = null) =>
        new(r.SourceRow, action, existing, r.Name.Value ?? "", r.BusinessName.Value ?? "", r.Email.Value ?? "", r.Phone.Value ?? "", r.Address.Value ?? "", r.Postcode.Value ?? "");

    [Fact]
    public async Task SmartImportOfACustomerListCreatesLinksAndSkipsAsReviewed()
    {
        using var w = await new Workspace().OpenAsync();
        var s = Wire(w);
        var existing = await s.Customers.CreateAsync(new CustomerDraft(AccountKind.Business, "Smith & Sons Ltd", null, Email: "office@smithandsons.co.uk"));
        // A title line, then a pipe-separated header, then three rows. The blank business cells
        // and the mixed-case email are deliberate.
        string[] lines = ["Customer list — June", "Name | Business | Email | Phone | Address | Postcode",
            "Anne Brown |  | anne@brown.example | 07700 900111 | 2 Mill Lane, York | YO1 7HH",
            "Tom Smith | Smith & Sons Ltd | Office@SmithAndSons.co.uk | 020 7946 0958 | 1 High Street, Leeds | LS1 4AP",
            "Carl Dee |  | carl@dee.example |  | 3 Low Road | M1 1AE"];
        var source = await Source(w, "list.txt", lines);

        // The list interpreter skips the title line and reads columns by header name, so Tom's
        // row, on the fourth line of the file, reports SourceRow 4.
        var batch = SmartCustomerListInterpreter.Interpret(lines);
        Assert.True(batch.IsClear);
        var (anne, tom, carl) = (batch.Customers[0], batch.Customers[1], batch.Customers[2]);
        // A blank business cell comes back as null rather than an empty string.
        Assert.Equal(("Anne Brown", null, "anne@brown.example", "07700 900111", "2 Mill Lane, York", "YO1 7HH"), (anne.Name.Value, anne.BusinessName.Value, anne.Email.Value, anne.Phone.Value, anne.Address.Value, anne.Postcode.Value));
        Assert.Equal(("Smith & Sons Ltd", 4), (tom.BusinessName.Value, tom.SourceRow));
        // The same rows without the title line, and with an outer border of pipes on each line,
        // must still read cleanly.
        var bordered = SmartCustomerListInterpreter.Interpret(lines.Skip(1).Select(x => $"| {x} |"));
        Assert.Equal((true, "Carl Dee", "M1 1AE"), (bordered.IsClear, bordered.Customers[2].Name.Value, bordered.Customers[2].Postcode.Value));
        // The review of the whole file provides the SourceHash that the commit must present later.
        var review = await s.Smart.ReviewAsync(source, SmartImportInterpreter.Interpret(lines));
        Assert.False(review.AlreadyImported);
        Assert.Empty((await s.Smart.ReviewAsync(source, RowProposal(anne))).Customers);
        // Tom's email matches the existing record's email when case is ignored, and the match is
        // reported with the reason "Exact email".
        var match = Assert.Single((await s.Smart.ReviewAsync(source, RowProposal(tom))).Customers);
        Assert.Equal((existing, "Exact email"), (match.Id, match.Reason));

        // One decision of each kind: create Anne, link Tom to the matched record, and skip Carl.
        var outcome = await s.Smart.CommitBatchAsync(source, review.SourceHash, [Decide(anne, SmartCustomerBatchAction.CreateNew), Decide(tom, SmartCustomerBatchAction.UseExisting, match.Id), Decide(carl, SmartCustomerBatchAction.Skip)]);

        Assert.Equal((1, 1, 1), (outcome.Created, outcome.Linked, outcome.Skipped));
        // Only Anne is new; Tom was linked to the existing record and Carl was skipped.
        Assert.Equal(2, await s.Customers.CountAsync(new CustomerQuery()));
        var created = (await s.Customers.GetAsync(Assert.Single(await s.Customers.QueryAsync(new CustomerQuery("anne"))).Id))!;
        Assert.Equal(("Anne Brown", AccountKind.Individual, "2 Mill Lane, York", "YO1 7HH"), (created.DisplayName, created.Kind, created.AddressLine1, created.Postcode));
        Assert.Equal(new[] { "07700 900111", "anne@brown.example" }, created.ContactMethods.Select(x => x.DisplayValue).Order());
        // The commit keeps the source file in the attachments directory under its attachment id
        // (GUID "N" format) with the .sloa extension.
        Assert.True(File.Exists(Path.Combine(w.Paths.AttachmentsDirectory, outcome.SourceAttachmentId.ToString("N") + ".sloa")));
        Assert.True((await s.Smart.ReviewAsync(source, RowProposal(anne))).AlreadyImported);
        // A second commit of the same source is refused as a whole, even though its decisions
        // differ, and the customer count stays at two.
        var again = await Assert.ThrowsAsync<InvalidOperationException>(() => s.Smart.CommitBatchAsync(source, review.SourceHash, [Decide(anne, SmartCustomerBatchAction.Skip), Decide(carl, SmartCustomerBatchAction.CreateNew)]));
        Assert.Equal("This source document was already imported.", again.Message);
        Assert.Equal(2, await s.Customers.CountAsync(new CustomerQuery()));
    }

    [Fact]
    public async Task SmartImportOfOneDocumentAndItsRefusals()
    {
        using var w = await new Workspace().OpenAsync();
        var s = Wire(w);
        // A letter with labelled lines; the interpreter must pick out the customer values and
        // ignore the greeting and the request.
        string[] letter = ["Dear NorvoVan,", "Customer name: Priya Patel", "Email: priya.patel@example.com", "Phone: 07700 900222", "Address: 4 Station Road, Hull", "Postcode: HU1 2AB", "Please book a boiler service."];
        var source = await Source(w, "letter.txt", letter);
        var proposal = SmartImportInterpreter.Interpret(letter);
        Assert.Equal(("Priya Patel", "priya.patel@example.com", "07700 900222", "4 Station Road, Hull", "HU1 2AB"), (proposal.CustomerName.Value, proposal.Email.Value, proposal.Phone.Value, proposal.Address.Value, proposal.Postcode.Value));
        var review = await s.Smart.ReviewAsync(source, proposal);
        // Builds a decision from the letter's proposal. The invoice fields are null and the lines
        // are empty unless they are given.
        SmartImportDecision Decision(string path, string hash, SmartDocumentKind kind = SmartDocumentKind.Customer, Guid? existing = null, IReadOnlyList<DocumentLine>? lines = null) =>
            new(path, hash, kind, existing, proposal.CustomerName.Value, null, proposal.Email.Value, proposal.Phone.Value, proposal.Address.Value, proposal.Postcode.Value, null, null, null, null, null, null, lines ?? [], proposal);

        // A customer-kind commit creates the customer but no invoice, so InvoiceId is null.
        var outcome = await s.Smart.CommitAsync(Decision(source, review.SourceHash) with { BusinessName = "" });
        var priya = (await s.Customers.GetAsync(outcome.CustomerId))!;
        Assert.Equal(("Priya Patel", "HU1 2AB", (Guid?)null), (priya.DisplayName, priya.Postcode, outcome.InvoiceId));
        // Counts the stored source files to show that a refused commit does not store another one.
        int Kept() => Directory.GetFiles(w.Paths.AttachmentsDirectory, "*.sloa").Length;
        Assert.Equal(1, Kept());
        Assert.Equal("This source document was already imported.", (await Assert.ThrowsAsync<InvalidOperationException>(() => s.Smart.CommitAsync(Decision(source, review.SourceHash)))).Message);
        Assert.Equal(1, Kept());

        // Invoice labels and one item line whose trailing numbers read as quantity, unit price and
        // amount. The date 02/06/2026 is day first.
        string[] invoice = ["INVOICE", "Invoice number: INV-0042", "Invoice date: 02/06/2026", "Due date: 16/06/2026", "Bill to: Priya Patel", "Email: priya.patel@example.com", "Boiler service 1 120.00 120.00", "Subtotal: 120.00", "VAT: 0.00", "Total: 120.00"];
        var invoiceSource = await Source(w, "invoice.txt", invoice);
        var read = SmartImportInterpreter.Interpret(invoice);
        // The invoice date comes back as 2026-06-02, which confirms it was read as 2 June.
        Assert.Equal((SmartDocumentKind.Invoice, "INV-0042", "2026-06-02", "120.00"), (read.Kind, read.InvoiceNumber.Value, read.InvoiceDate.Value, read.Total.Value));
        var invoiceReview = await s.Smart.ReviewAsync(invoiceSource, read);
        // Reviewing the invoice finds the customer created from the letter as its only candidate.
        Assert.Equal(outcome.CustomerId, Assert.Single(invoiceReview.Customers).Id);
        var linked = await s.Smart.CommitAsync(Decision(invoiceSource, invoiceReview.SourceHash, SmartDocumentKind.Invoice, outcome.CustomerId, read.Lines) with { InvoiceNumber = "INV-0042", InvoiceDate = new DateOnly(2026, 6, 2) });
        Assert.Equal(outcome.CustomerId, linked.CustomerId);
        var draft = Assert.Single(await s.Finances.QueryInvoicesAsync("INV-0042"));
        // The invoice is created as a Draft totalling 120 and shows the linked customer's name.
        Assert.Equal((linked.InvoiceId!.Value, InvoiceStatus.Draft, 120m, "Priya Patel"), (draft.Id, draft.Status, draft.Total, draft.Customer));
        // Linking the invoice to the existing customer adds no new customer.
        Assert.Equal(1, await s.Customers.CountAsync(new CustomerQuery()));

        var changed = await Source(w, "changed.txt", "Name | Email", "Ann Able | ann@able.example", "Bob Baker | bob@baker.example");
        var hash = (await s.Smart.ReviewAsync(changed, proposal)).SourceHash;
        // Appending a row changes the file after the hash was taken, so both the batch commit and
        // the single commit must refuse with the same message.
        await File.AppendAllTextAsync(changed, "Cat Cole | cat@cole.example\n");
        Assert.Equal("The source file changed during review. Analyse it again.", (await Assert.ThrowsAsync<InvalidOperationException>(() => s.Smart.CommitBatchAsync(changed, hash, [new(2, SmartCustomerBatchAction.CreateNew, null, "Ann Able", null, "ann@able.example", null, null, null), new(3, SmartCustomerBatchAction.CreateNew, null, "Bob Baker", null, "bob@baker.example", null, null, null)]))).Message);
        Assert.Equal("The source file changed during review. Analyse it again.", (await Assert.ThrowsAsync<InvalidOperationException>(() => s.Smart.CommitAsync(Decision(changed, hash)))).Message);
        // Reviewing again gives a fresh hash, so the refusals that follow come from the decisions
        // themselves, not from the file.
        hash = (await s.Smart.ReviewAsync(changed, proposal)).SourceHash;
        // Two CreateNew rows whose emails differ only in case are refused together as a duplicate.
        Assert.Equal("Two new rows have the same email. Resolve the duplicate before importing.", (await Assert.ThrowsAsync<InvalidOperationException>(() => s.Smart.CommitBatchAsync(changed, hash, [new(2, SmartCustomerBatchAction.CreateNew, null, "Ann Able", null, "ann@able.example", null, null, null), new(3, SmartCustomerBatchAction.CreateNew, null, "Bob Baker", null, "ANN@able.example", null, null, null)]))).Message);
        // UseExisting without an existing id is refused. No customer is added by any refused
        // commit.
        await Assert.ThrowsAsync<InvalidOperationException>(() => s.Smart.CommitBatchAsync(changed, hash, [new(2, SmartCustomerBatchAction.UseExisting, null, "Ann Able", null, null, null, null, null), new(3, SmartCustomerBatchAction.Skip, null, null, null, null, null, null, null)]));
        Assert.Equal(1, await s.Customers.CountAsync(new CustomerQuery()));
    }

    [Fact]
    public async Task BusinessImportBringsInCustomersThenTheirInvoicesWithAmountsOutstanding()
    {
        using var w = await new Workspace().OpenAsync();
        var s = Wire(w);
        var carl = await s.Customers.CreateAsync(new CustomerDraft(AccountKind.Individual, "Carl Dee", null));
        var customers = await Source(w, "customers.csv", "Name,Email", "Smith & Sons Ltd,office@smithandsons.co.uk", "Anne Brown,Anne@Brown.example");
        // INV-1001 matches by name, INV-1002 by email despite the unknown name, and INV-1003 by
        // name in lower case. The total "£1,200.00" carries a symbol and a thousands separator,
        // and INV-1003 has no due date.
        var invoices = await Source(w, "invoices.csv", "Invoice Number,Customer,Email,Issue Date,Due Date,Total,VAT,Amount Paid,Description",
            "INV-1001,Smith & Sons Ltd,,01/05/2026,31/05/2026,120.00,20.00,50.00,Boiler service",
            "INV-1002,Someone,anne@brown.example,02/05/2026,01/06/2026,\"£1,200.00\",200.00,,New radiator",
            "INV-1003,carl dee,,03/05/2026,,80.00,0,80.00,Repair");

        var preview = await s.Business.PreviewAsync(customers, BusinessImportType.Customers);
        // Both customer rows read without warnings, and each row's summary is the import type and
        // the name.
        Assert.Equal((2, "", "Customers · Anne Brown"), (preview.TotalRows, string.Concat(preview.Rows.Select(x => x.Warning)), preview.Rows[1].Summary));
        // Two rows read, two imported, none skipped, none held for review.
        Assert.Equal((2, 2, 0, 0), Counts(await s.Business.CommitAsync(preview)));
        var invoicePreview = await s.Business.PreviewAsync(invoices, BusinessImportType.Invoices);
        Assert.Equal(("", "INV-1001 · Smith & Sons Ltd"), (string.Concat(invoicePreview.Rows.Select(x => x.Warning)), invoicePreview.Rows[0].Summary));
        Assert.Equal((3, 3, 0, 0), Counts(await s.Business.CommitAsync(invoicePreview)));

        var rows = (await s.Finances.QueryInvoicesAsync()).ToDictionary(x => x.Number);
        // 120.00 total less 50.00 paid leaves 70.00 outstanding, so the invoice is PART_PAID.
        Assert.Equal((120m, 50m, 70m, "PART_PAID", "Smith & Sons Ltd"), (rows["INV-1001"].Total, rows["INV-1001"].Paid, rows["INV-1001"].Outstanding, rows["INV-1001"].PaymentState, rows["INV-1001"].Customer));
        // The pound sign and comma are stripped to give 1200, and with no paid amount the invoice
        // is UNPAID.
        Assert.Equal((1200m, 0m, 1200m, "UNPAID", "Anne Brown"), (rows["INV-1002"].Total, rows["INV-1002"].Paid, rows["INV-1002"].Outstanding, rows["INV-1002"].PaymentState, rows["INV-1002"].Customer));
        // The invoice is fully paid at 80.00 and Issued. Its blank due date comes out as 2 June,
        // 30 days after the 3 May issue date.
        Assert.Equal((0m, "PAID", carl, InvoiceStatus.Issued, new DateOnly(2026, 6, 2)), (rows["INV-1003"].Outstanding, rows["INV-1003"].PaymentState, rows["INV-1003"].CustomerId, rows["INV-1003"].Status, rows["INV-1003"].DueDate));
        Assert.Equal(3, await s.Customers.CountAsync(new CustomerQuery()));
        // The invoice row's email was blank, so the matched customer keeps only its one imported
        // email.
        Assert.Equal("office@smithandsons.co.uk", (await s.Customers.GetAsync(rows["INV-1001"].CustomerId))!.ContactMethods.Single().DisplayValue);

        await using (var c = await w.Database.OpenAsync())
        await using (var q = c.CreateCommand())
        {
            // Joins three checks into one string: provenance rows imported with a record, the sum
            // of opening settlements in cents, and the batch statuses.
            q.CommandText = "SELECT (SELECT COUNT(*) FROM business_import_provenance WHERE result='Imported' AND record_id IS NOT NULL)||'/'||(SELECT SUM(amount_cents) FROM imported_opening_settlements)||'/'||(SELECT group_concat(status) FROM business_import_batches)";
            // 5 = 2 customers + 3 invoices; 13000 cents = 50.00 + 80.00 paid; both batches
            // Completed.
            Assert.Equal("5/13000/Completed,Completed", await q.ExecuteScalarAsync());
        }
        // Committing the same invoice preview again is refused, and no invoice is added.
        Assert.Equal("This CSV has already been imported for this record type.", (await Assert.ThrowsAsync<InvalidOperationException>(() => s.Business.CommitAsync(invoicePreview))).Message);
        Assert.Equal(3, (await s.Finances.QueryInvoicesAsync()).Count);
    }

    [Fact]
    public async Task BusinessImportRowsThatCannotBeReadAreHeldBack()
    {
        using var w = await new Workspace().OpenAsync();
        var s = Wire(w);
        // Row one lacks a total, row two lacks an invoice number, and row three is complete.
        var csv = await Source(w, "invoices.csv", "Invoice Number,Customer,Issue Date,Total", "INV-1,Anne Brown,01/05/2026,", ",Anne Brown,01/05/2026,10.00", "INV-3,Anne Brown,01/05/2026,10.00");
        var preview = await s.Business.PreviewAsync(csv, BusinessImportType.Invoices);
        Assert.Equal(new[] { "Amount is required", "Document number is required", "" }, preview.Rows.Select(x => x.Warning));
        // Three rows read, one imported, and the two rows with warnings held for review rather
        // than skipped.
        Assert.Equal((3, 1, 0, 2), Counts(await s.Business.CommitAsync(preview)));
        Assert.Equal("INV-3", Assert.Single(await s.Finances.QueryInvoicesAsync()).Number);

        // 31/31/2026 is not a real date, yet preview gives no warning for it. The commit is where
        // the row is held for review.
        var badDate = await Source(w, "payments.csv", "Invoice Number,Customer,Date,Amount", "INV-3,Anne Brown,31/31/2026,5.00");
        var paymentPreview = await s.Business.PreviewAsync(badDate, BusinessImportType.Payments);
        Assert.Equal("", Assert.Single(paymentPreview.Rows).Warning);
        // The held payment changes nothing: the invoice still shows 0 paid.
        Assert.Equal((1, 0, 0, 1), Counts(await s.Business.CommitAsync(paymentPreview)));
        Assert.Equal(0m, Assert.Single(await s.Finances.QueryInvoicesAsync()).Paid);
        await File.WriteAllTextAsync(badDate, "Invoice Number,Customer,Date,Amount\nINV-3,Anne Brown,02/05/2026,5.00\n");
        // With a valid date written to the same file, the payment imports and 10.00 less 5.00
        // leaves 5.00 outstanding.
        Assert.Equal((1, 1, 0, 0), Counts(await s.Business.CommitAsync(await s.Business.PreviewAsync(badDate, BusinessImportType.Payments))));
        Assert.Equal(5m, Assert.Single(await s.Finances.QueryInvoicesAsync()).Outstanding);

        var visits = await Source(w, "appointments.csv", "Customer,Date,Start Time,End Time", "Anne Brown,10/06/2026,09:00,10:30", "Anne Brown,11/06/2026,nine,10:30");
        // The start time "nine" cannot be read, so that appointment is held for review while the
        // other imports.
        Assert.Equal((2, 1, 0, 1), Counts(await s.Business.CommitAsync(await s.Business.PreviewAsync(visits, BusinessImportType.Appointments))));
        await using var c = await w.Database.OpenAsync();
        await using var q = c.CreateCommand();
        // julianday gives days, and multiplying by 1440 minutes per day turns the gap into
        // minutes: 09:00 to 10:30 is 90.
        q.CommandText = "SELECT round((julianday(end_utc)-julianday(start_utc))*1440) FROM appointments";
        Assert.Equal(90.0, await q.ExecuteScalarAsync());
    }

    /// <summary>
    /// Orders the result counts as read, imported, skipped and needs-review to match the tuples
    /// asserted above.
    /// </summary>
    static (int, int, int, int) Counts(BusinessImportResult r) => (r.Read, r.Imported, r.Skipped, r.NeedsReview);
}
