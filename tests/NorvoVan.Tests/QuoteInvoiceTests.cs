/*
 * FinanceWorkspace extends the test Workspace with a fixed clock, a FinancialService reachable
 * both directly and through IFinancialService, a CustomerService, and helpers that create
 * customers, create issued invoices and read back saved PDFs as text. Tests must call OpenAsync,
 * or use OpenWithSettingsAsync, before using the services. QuoteInvoiceTests uses it to take a
 * quote through issuing, acceptance, job and invoice creation, and revision. It also covers
 * issuing readiness, document numbering with configured and manual numbers, and a logo that is
 * stored encrypted and drawn when an issued PDF is rendered again.
 */
using System.Text;
using NorvoVan.Core;
using NorvoVan.Infrastructure;
using Xunit;

namespace NorvoVan.Tests;

/// <summary>A workspace with FinancialService and CustomerService built as App.xaml.cs builds them.</summary>
public sealed class FinanceWorkspace : Workspace
{
    public FinanceWorkspace()
    {
        // A fixed instant keeps Today, due dates and overdue buckets the same on every run.
        Clock.UtcNow = new(2026, 6, 10, 12, 0, 0, TimeSpan.Zero);
        // The services share the base workspace's Paths, Keys and Clock.
        Service = new FinancialService(Database, new EncryptedAttachmentService(Paths, Keys), Clock, Keys);
        Customers = new CustomerService(Paths, Keys, Clock);
    }
    public FinancialService Service { get; }
    public IFinancialService Finance => Service; // the App's view models hold the interface
    public CustomerService Customers { get; }
    /// <summary>
    /// Today is taken from local time, so a test that moves Clock.UtcNow also moves Today and every
    /// date built from it.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(Clock.LocalNow.Date);

    /// <summary>
    /// Saving business settings after opening lets documents pass the business checks in issuing
    /// readiness. vatRegistered also supplies a VAT number.
    /// </summary>
    public static async Task<FinanceWorkspace> OpenWithSettingsAsync(bool vatRegistered = false)
    {
        var w = new FinanceWorkspace();
        await w.OpenAsync();
        await w.Finance.SaveSettingsAsync(new DocumentSettings("Acme Vans Ltd", "Acme", BusinessStructure.LimitedCompany, "1 Yard Lane, Leeds LS1 1AA", null!, "01234567", "office@acme.test", null!, vatRegistered, vatRegistered ? "GB123456789" : null!));
        return w;
    }

    public Task<Guid> CustomerAsync(string name, string? address = "2 High Street") =>
        Customers.CreateAsync(new CustomerDraft(AccountKind.Individual, name, null, Email: name.Replace(" ", ".").ToLowerInvariant() + "@example.test", AddressLine1: address, Town: "York", Postcode: "YO1 7HH", Relationship: RelationshipState.Customer));

    /// <summary>
    /// This creates a one-line draft dated Today and due in 30 days unless a due date is given,
    /// then issues it so it gets a number and counts as owed.
    /// </summary>
    public async Task<Guid> IssuedInvoiceAsync(Guid customer, decimal amount, DateOnly? due = null)
    {
        var id = await Finance.CreateInvoiceAsync(new InvoiceDraft(customer, null, null, Today, Today, due ?? Today.AddDays(30), [new DocumentLine("Service", 1, "job", amount)]));
        await Finance.IssueInvoiceAsync(id);
        return id;
    }

    public async Task<string> PdfTextAsync(DocumentKind kind, Guid id)
    {
        // Each call uses a fresh file name, so repeated reads of the same document never overwrite
        // each other.
        var path = Path.Combine(Paths.Root, Guid.NewGuid().ToString("N") + ".pdf");
        await Finance.SavePdfCopyAsync(kind, id, path);
        // Latin1 maps every byte to one character, so the binary PDF can be searched for text
        // without decoding errors.
        return Encoding.Latin1.GetString(await File.ReadAllBytesAsync(path));
    }
}

public class QuoteInvoiceTests
{
    /// <summary>
    /// Labour is 2 × 40 = 80 with no VAT code. Parts is 50 at the standard rate.
    /// </summary>
    static readonly DocumentLine Labour = new("Labour", 2, "hour", 40m);
    static readonly DocumentLine Parts = new("Brake pads", 1, "set", 50m, VatCode.StandardRate);

    [Fact]
    public async Task QuoteFromDraftToAcceptedJobAndInvoice()
    {
        // Registering for VAT is what makes the standard rate on Parts add tax to the quote total.
        using var w = await FinanceWorkspace.OpenWithSettingsAsync(vatRegistered: true);
        var customer = await w.CustomerAsync("Jane Smith");
        var draft = new QuoteDraft(customer, null, "Brake service", w.Today, w.Today.AddDays(30), [Labour, Parts], FollowUpOn: w.Today.AddDays(7));
        var id = await w.Finance.CreateQuoteAsync(draft);
        var stored = await w.Finance.GetQuoteDraftAsync(id);
        // The stored lines must round-trip unchanged, in order.
        Assert.Equal(draft.Lines, stored.Lines);
        Assert.Equal(w.Today.AddDays(7), stored.FollowUpOn);
        await w.Finance.UpdateQuoteDraftAsync(id, draft with { Title = "Brake service and check", Notes = "Parts ordered" });
        Assert.Equal("Brake service and check", (await w.Finance.GetQuoteDraftAsync(id)).Title);
        Assert.Equal(140m, (await w.Finance.QueryQuotesAsync()).Single().Total); // 80 + 50 + 20% VAT on the parts only
        Assert.True((await w.Finance.GetReadinessAsync(DocumentKind.Quote, id)).CanIssue);

        var issued = await w.Finance.IssueQuoteAsync(id);
        Assert.Equal("Q-000001", issued.Number);
        var pdf = await w.PdfTextAsync(DocumentKind.Quote, id);
        Assert.StartsWith("%PDF", pdf);
        Assert.Contains("Q-000001", pdf);
        Assert.Contains("Acme Vans Ltd", pdf);
        Assert.Contains("Jane Smith", pdf);
        // Once the quote is issued, its draft can no longer be read.
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.GetQuoteDraftAsync(id));
        await w.Finance.MarkQuoteSentAsync(id);
        await w.Finance.SetQuoteFollowUpAsync(id, w.Today.AddDays(7));
        await w.Finance.RecordQuoteDecisionAsync(id, true, AcceptanceSource.Phone);
        var quote = (await w.Finance.QueryQuotesAsync()).Single();
        Assert.Equal(QuoteStatus.Accepted, quote.Status);

        var job = await w.Finance.CreateJobFromAcceptedQuoteAsync(id);
        // A second call returns the same job instead of creating another.
        Assert.Equal(job, await w.Finance.CreateJobFromAcceptedQuoteAsync(id));
        // A separate SchedulingService sees the new job under the quote's updated title.
        Assert.Equal("Brake service and check", (await new SchedulingService(w.Paths, w.Keys, w.Clock).QueryJobsAsync()).Single(x => x.Id == job).Title);
        var invoice = await w.Finance.CreateInvoiceFromQuoteAsync(id);
        var invoiceDraft = await w.Finance.GetInvoiceDraftAsync(invoice);
        // The invoice draft links to both the job and the source quote, and is due 30 days after
        // Today.
        Assert.Equal((job, id, w.Today.AddDays(30)), (invoiceDraft.JobId, invoiceDraft.SourceQuoteId, invoiceDraft.DueDate));
        Assert.Equal(draft.Lines, invoiceDraft.Lines);

        var revision = await w.Finance.CreateQuoteRevisionAsync(id);
        // A revision of the issued quote is numbered 2 and starts as an editable draft with the
        // same title.
        Assert.Equal(2, (await w.Finance.QueryQuotesAsync()).Single(x => x.Id == revision).Revision);
        Assert.Equal("Brake service and check", (await w.Finance.GetQuoteDraftAsync(revision)).Title);
        await w.Finance.DeleteDraftQuoteAsync(revision);
        await w.Finance.DeleteQuoteAsync(id);
        Assert.Empty(await w.Finance.QueryQuotesAsync());
        // Deleting the quote leaves the invoice draft in place but clears its source quote link.
        Assert.Null((await w.Finance.GetInvoiceDraftAsync(invoice)).SourceQuoteId);
    }

    [Fact]
    public async Task InvoiceIssuedSentAndListedWithAmountDue()
    {
        using var w = await FinanceWorkspace.OpenWithSettingsAsync();
        var customer = await w.CustomerAsync("Jane Smith");
        var id = await w.Finance.CreateInvoiceAsync(new InvoiceDraft(customer, null, null, w.Today, w.Today, w.Today.AddDays(14), [Labour], "PO-7"));
        // A new invoice draft lists as needing details before it is issued.
        Assert.Equal("Draft — Needs Details", (await w.Finance.QueryInvoicesAsync()).Single().DisplayStatus);
        var issued = await w.Finance.IssueInvoiceAsync(id);
        Assert.Equal("INV-000001", issued.Number);
        Assert.Contains("INV-000001", await w.PdfTextAsync(DocumentKind.Invoice, id));
        await w.Finance.MarkInvoiceSentAsync(id);
        // Marking the same invoice as sent a second time is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.MarkInvoiceSentAsync(id));
        // Searching with the draft's PO-7 value finds this invoice.
        var row = Assert.Single(await w.Finance.QueryInvoicesAsync("PO-7"));
        // Without VAT registration the total is just the 80 of labour, all of it still outstanding
        // and not yet overdue.
        Assert.Equal((InvoiceStatus.Sent, 80m, 80m, "UNPAID", false), (row.Status, row.Total, row.Outstanding, row.PaymentState, row.IsOverdue));

        var quote = await w.Finance.CreateQuoteAsync(new QuoteDraft(customer, null, "Not yet agreed", w.Today, w.Today.AddDays(30), [Labour]));
        await w.Finance.IssueQuoteAsync(quote);
        await w.Finance.RecordQuoteDecisionAsync(quote, false, AcceptanceSource.CustomerToldMe);
        Assert.Equal(QuoteStatus.Declined, (await w.Finance.QueryQuotesAsync()).Single().Status);
        // A declined quote can be used neither for an invoice nor for a job.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.GetAcceptedQuoteForInvoiceAsync(quote));
        Assert.Equal("This quote can no longer be used for an invoice.", refused.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.CreateInvoiceFromQuoteAsync(quote));
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.CreateJobFromAcceptedQuoteAsync(quote));
    }

    [Fact]
    public async Task ReadinessNamesWhatIsMissing()
    {
        // The workspace is opened without saved settings, so both business requirements fail.
        using var w = new FinanceWorkspace();
        await w.OpenAsync();
        var customer = await w.CustomerAsync("No Address", address: null);
        var id = await w.Finance.CreateQuoteAsync(new QuoteDraft(customer, null, "Check", w.Today, w.Today.AddDays(30), []));
        var readiness = await w.Finance.GetReadinessAsync(DocumentKind.Quote, id);
        Assert.False(readiness.CanIssue);
        // The requirement codes come back in this order: business details first, then the
        // customer, then the items.
        Assert.Equal(["business-name", "business-address", "customer-address", "items"], readiness.Requirements.Select(x => x.Code));
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.IssueQuoteAsync(id));
        Assert.Contains("Add at least one priced item.", refused.Message);
        // Settings without the required values are refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.SaveSettingsAsync(new DocumentSettings("Acme Vans Ltd", null!, BusinessStructure.LimitedCompany, "1 Yard Lane", null!, null!, null!, null!, false, null!)));
        await w.Finance.DeleteQuoteAsync(id);
        Assert.Empty(await w.Finance.QueryQuotesAsync());
    }

    [Fact]
    public async Task NumberingComesFromTheNumberingScreenAndTheDocumentSettingsPrefix()
    {
        using var w = await FinanceWorkspace.OpenWithSettingsAsync();
        var customer = await w.CustomerAsync("Jane Smith");
        var settings = await w.Finance.GetSettingsAsync();
        // The prefix can change here because nothing has been numbered with it yet.
        settings.InvoicePrefix = "SALE-";
        await w.Finance.SaveSettingsAsync(settings);
        var first = await w.IssuedInvoiceAsync(customer, 10m);
        Assert.Equal("SALE-000001", (await w.Finance.QueryInvoicesAsync()).Single().Number);
        settings.InvoicePrefix = "NEW-";
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.SaveSettingsAsync(settings)); // a used sequence keeps its prefix

        // The preview continues the configured start number by raising its trailing digits and
        // keeping their width.
        var config = await w.Finance.ConfigureNumberingAsync(DocumentKind.Invoice, "INV-2026-0041", 1, false);
        Assert.Equal(["INV-2026-0041", "INV-2026-0042", "INV-2026-0043"], config.Preview);
        // A different second argument, or a start with no digits, is refused with
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => w.Finance.ConfigureNumberingAsync(DocumentKind.Invoice, "INV-2026-0041", 2, false));
        await Assert.ThrowsAsync<ArgumentException>(() => w.Finance.ConfigureNumberingAsync(DocumentKind.Invoice, "INVOICE", 0, false));
        await w.IssuedInvoiceAsync(customer, 10m);
        await w.Finance.SaveSettingsAsync(await w.Finance.GetSettingsAsync()); // saving unchanged settings keeps the numbering screen's prefix
        await w.IssuedInvoiceAsync(customer, 10m);
        // The first invoice keeps its SALE number, and the next two follow the configured
        // sequence.
        Assert.Equal(["INV-2026-0041", "INV-2026-0042", "SALE-000001"], (await w.Finance.QueryInvoicesAsync()).Select(x => x.Number).Order(StringComparer.Ordinal));
        // A start number that an issued invoice already has is refused.
        var used = await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.ConfigureNumberingAsync(DocumentKind.Invoice, "INV-2026-0042", 1, false));
        Assert.StartsWith("INV-2026-0042 is already in your records.", used.Message);

        // An empty start with the flag set switches quotes to manual numbering, which the
        // numbering list shows as text.
        await w.Finance.ConfigureNumberingAsync(DocumentKind.Quote, "", 0, true);
        Assert.Equal("Entered when issuing", (await w.Finance.GetNumberingAsync()).Single(x => x.Kind == DocumentKind.Quote).NextNumber);
        var quote = await w.Finance.CreateQuoteAsync(new QuoteDraft(customer, null, "Manual", w.Today, w.Today.AddDays(30), [Labour]));
        // A quote under manual numbering cannot be issued until a number is set.
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.IssueQuoteAsync(quote));
        var blank = await Assert.ThrowsAsync<ArgumentException>(() => w.Finance.SetManualDocumentNumberAsync(DocumentKind.Quote, quote, " "));
        Assert.Equal("Enter a unique document number.", blank.Message);
        await w.Finance.SetManualDocumentNumberAsync(DocumentKind.Quote, quote, "JS/2026/7");
        Assert.Equal("JS/2026/7", (await w.Finance.IssueQuoteAsync(quote)).Number);
        var other = await w.Finance.CreateQuoteAsync(new QuoteDraft(customer, null, "Manual", w.Today, w.Today.AddDays(30), [Labour]));
        var duplicate = await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.SetManualDocumentNumberAsync(DocumentKind.Quote, other, "JS/2026/7"));
        Assert.Equal("JS/2026/7 is already in your records.", duplicate.Message);

        // Issued documents are fixed: their number and lines cannot change, and they cannot be
        // deleted or issued again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.SetManualDocumentNumberAsync(DocumentKind.Quote, quote, "JS/2026/8"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.UpdateInvoiceDraftAsync(first, new InvoiceDraft(customer, null, null, w.Today, w.Today, w.Today, [Parts])));
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.UpdateQuoteDraftAsync(quote, new QuoteDraft(customer, null, "Changed", w.Today, w.Today, [Parts])));
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.DeleteDraftInvoiceAsync(first));
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.IssueInvoiceAsync(first));
    }

    [Fact]
    public async Task LogoIsStoredEncryptedAndRepairRendersIssuedPdfWithIt()
    {
        using var w = await FinanceWorkspace.OpenWithSettingsAsync();
        var invoice = await w.IssuedInvoiceAsync(await w.CustomerAsync("Jane Smith"), 80m);
        // These bytes are passed as the logo and must round-trip exactly.
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xC0, 0x00, 0x11, 0x08, 0x00, 0x64, 0x01, 0x2C, 0x03, 0x01, 0x22, 0x00, 0x02, 0x11, 0x01, 0x03, 0x11, 0x01, 0x4E, 0x56, 0x4C, 0x4F, 0x47, 0x4F, 0xFF, 0xD9];
        // The wrong content type is refused, and so is a width of 9000 (next line).
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.SetBusinessLogoAsync(new MemoryStream(jpeg), "image/gif", 32, 16));
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.SetBusinessLogoAsync(new MemoryStream(jpeg), "image/jpeg", 9000, 16));
        var logo = await w.Finance.SetBusinessLogoAsync(new MemoryStream(jpeg), "image/jpeg", 32, 16);
        Assert.Equal(logo, (await w.Finance.GetSettingsAsync()).LogoAttachmentId);
        // The stored attachment file name starts with the logo id in N format.
        var stored = Directory.GetFiles(w.Paths.AttachmentsDirectory, logo.ToString("N") + "*").Single();
        // The stored bytes do not contain the marker text that the rendered PDF later does, so the
        // file is not kept as plain bytes.
        Assert.DoesNotContain("NVLOGO", Encoding.Latin1.GetString(await File.ReadAllBytesAsync(stored)));
        using (var loaded = new MemoryStream()) { await w.Finance.LoadBusinessLogoAsync(loaded); Assert.Equal(jpeg, loaded.ToArray()); }

        // The invoice was issued before the logo existed, so its saved PDF draws no logo.
        Assert.DoesNotContain("/Logo Do", await w.PdfTextAsync(DocumentKind.Invoice, invoice));
        // German culture writes decimals with commas. The dotted numbers expected below show that
        // PDF drawing commands are formatted without regard to the current culture.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        var repaired = await w.Finance.RepairPdfLayoutAsync(DocumentKind.Invoice, invoice);
        Assert.Equal("INV-000001", repaired.Number);
        var pdf = await w.PdfTextAsync(DocumentKind.Invoice, invoice);
        Assert.Contains("q 190 0 0 63.33 48 721.67 cm /Logo Do", pdf);
        Assert.Contains("NVLOGO", pdf);
        Assert.Contains("INV-000001", pdf);

        await w.Finance.RemoveBusinessLogoAsync();
        Assert.Null((await w.Finance.GetSettingsAsync()).LogoAttachmentId);
        // After removal there is no logo to load.
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.LoadBusinessLogoAsync(new MemoryStream()));
        var draft = await w.Finance.CreateQuoteAsync(new QuoteDraft((await w.Finance.QueryInvoicesAsync()).Single().CustomerId, null, "Draft", w.Today, w.Today, [Labour]));
        // Only issued documents can be rendered again, so the draft quote is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.RepairPdfLayoutAsync(DocumentKind.Quote, draft));
    }
}
