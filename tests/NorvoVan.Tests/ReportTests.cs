/*
 * Builds one month of business activity through the office services, then checks that the
 * reporting and accountant-pack services total it, filter it and export it. BusinessMonthAsync
 * drives the services in a set order so that each later step finds the records it needs: settings
 * before invoices, an issued invoice before its payment, credit before the refund taken from it,
 * and payment reconciliation last. Both tests start from that same data and dispose the Office at
 * the end. They read the exports back from disk or from the zip to check what was written.
 */
using System.IO.Compression;
using NorvoVan.Core;
using NorvoVan.Infrastructure;
using Xunit;

namespace NorvoVan.Tests;

public class ReportTests
{
    /// <summary>
    /// Returns the open Office, which the caller must dispose, along with the customer and job ids
    /// and the date every record carries, taken from the test clock's local date.
    /// </summary>
    static async Task<(Office Office, Guid Customer, Guid Job, DateOnly Today)> BusinessMonthAsync()
    {
        var office = await new Office().OpenAsync();
        IFinancialService f = office.Financial;
        // Every record takes this date, and the tests later resolve their period from the same
        // date, so all records fall inside the period.
        var today = DateOnly.FromDateTime(office.Clock.LocalNow.Date);
        await f.SaveSettingsAsync(new DocumentSettings("Acme Vans Ltd", "Acme", BusinessStructure.LimitedCompany, "1 Yard Lane, Leeds LS1 1AA", null!, "01234567", "office@acme.test", null!, false, null!));
        var customer = await office.Customers.CreateAsync(new CustomerDraft(AccountKind.Individual, "Jane Smith", null, Email: "jane@example.test", AddressLine1: "2 High Street", Town: "York", Postcode: "YO1 7HH", Relationship: RelationshipState.Customer));
        var job = await office.Scheduling.CreateJobAsync(new JobDraft(customer, "Van repair"));
        // One line of 1 × 120 gives a 120 invoice due 14 days after today. That due date comes
        // back as the expected payment date in the report test.
        var invoice = await f.CreateInvoiceAsync(new InvoiceDraft(customer, job, null, today, today, today.AddDays(14), [new DocumentLine("Repair", 1, "job", 120m)]));
        await f.IssueInvoiceAsync(invoice);
        // A part payment of 50 leaves 70 owed. The summary, invoice, balance and CSV checks all
        // expect that 70.
        await f.RecordPaymentAsync(invoice, 50m, today, PaymentMethod.BankTransfer);
        var quote = await f.CreateQuoteAsync(new QuoteDraft(customer, null, "Service plan", today, today.AddDays(30), [new DocumentLine("Plan", 1, "year", 300m)]));
        await f.IssueQuoteAsync(quote);
        await f.MarkQuoteSentAsync(quote);
        await office.Scheduling.SetJobStatusAsync(job, JobStatus.Completed);
        // The description starts with '=' so the CSV export can be checked for how it writes such
        // text. Linking the record to the job makes it the job's recorded cost.
        await office.Money.AddManualAsync(new MoneyRecordDraft(today, MoneyDirection.Out, 40m, "Materials / stock", "=HYPERLINK(\"http://x\")", JobId: job));
        await office.Money.AddManualAsync(new MoneyRecordDraft(today, MoneyDirection.In, 25m, "Other business income", "Scrap sale"));
        // Credit of 15, less the refund of 5 below, leaves the 10 of credit that the summary and
        // credit reports expect.
        await f.AddCustomerCreditAsync(customer, 15m, today, "Goodwill");
        await f.RefundCustomerAsync(customer, 5m, today, PaymentMethod.BankTransfer, "Part returned", "Customer credit");
        await office.Money.ReconcileInvoicePaymentsAsync();
        return (office, customer, job, today);
    }

    [Fact]
    public async Task ReportsTotalThePeriodAndExportPdfAndCsv()
    {
        var (office, customer, job, today) = await BusinessMonthAsync();
        using var _ = office;
        var reporting = new ReportingService(office.Database, office.Clock, office.Keys);
        var period = ReportPeriod.Resolve(ReportPeriodPreset.ThisMonth, today);

        var summary = await reporting.GetSummaryAsync(period);
        // Received 75 is the 50 payment plus the 25 manual income. Spent 45 is the 40 for
        // materials plus the 5 refund. The difference is 75 − 45 = 30, still owed is 120 − 50 =
        // 70, and credit held is 15 − 5 = 10.
        Assert.Equal((75m, 45m, 30m, 70m, 5m, 10m), (summary.MoneyReceived, summary.MoneySpent, summary.RecordedDifference, summary.StillOwed, summary.RefundsMade, summary.CustomerCreditHeld));
        Assert.Equal((1, 0, 1, 1, 1), (summary.InvoicesIssued, summary.InvoicesPaid, summary.InvoicesOutstanding, summary.JobsCompleted, summary.QuotesSent));
        Assert.Equal([50m, 25m], (await reporting.QueryMoneyAsync(period, MoneyDirection.In)).Select(x => x.Amount).Order().Reverse());
        // There are two outgoing records: the 40 materials entry and the 5 refund.
        Assert.Equal(2, (await reporting.QueryMoneyAsync(period, MoneyDirection.Out)).Count);
        // The part payment puts the invoice under the 'Part Paid' filter, so the 'Paid' filter
        // below finds nothing.
        var invoice = (await reporting.QueryInvoicesAsync(period, "Part Paid")).Single();
        Assert.Equal((120m, 50m, 70m), (invoice.Total, invoice.Paid, invoice.Outstanding));
        Assert.Empty(await reporting.QueryInvoicesAsync(period, "Paid"));
        Assert.Equal((70m, today.AddDays(14)), (await reporting.QueryExpectedPaymentsAsync(period)).Select(x => (x.Amount, x.ExpectedDate)).Single());
        // The job's difference is the 120 charged less the 40 of linked cost, which gives 80.
        Assert.Equal((job, 120m, 40m, 80m), (await reporting.QueryJobsAsync(period)).Select(x => (x.JobId, x.CustomerCharged, x.RecordedJobCosts, x.DifferenceBeforeOtherCosts)).Single());
        var quotes = await reporting.GetQuotesAsync(period);
        Assert.Equal((1, 1, 1, 300m), (quotes.Created, quotes.Issued, quotes.StillOpen, quotes.QuotedValue));
        // Balances take no period, so the row is picked out by customer id.
        Assert.Equal((70m, 10m), (await reporting.QueryCustomerBalancesAsync()).Where(x => x.CustomerId == customer).Select(x => (x.StillOwesYou, x.CreditAvailable)).Single());
        Assert.Equal(5m, (await reporting.QueryRefundsAsync(period)).Single().Amount);
        Assert.Equal(10m, (await reporting.QueryCustomerCreditsAsync()).Single().AvailableCredit);

        var folder = Path.Combine(office.Paths.Root, "Reports");
        Directory.CreateDirectory(folder);
        // Each report PDF is read back to confirm it is a PDF and carries none of the invoice
        // layout's labels.
        foreach (var report in new[] { "Business Summary", "Money Report", "Invoices & Payments", "Jobs Report", "Customer Balances", "VAT Records" })
        {
            var pdf = Path.Combine(folder, report + ".pdf");
            if (report == "Business Summary") await reporting.ExportBusinessSummaryPdfAsync(period, pdf); else await reporting.ExportReportPdfAsync(report, period, pdf);
            // Latin1 maps each byte to exactly one character, so binary PDF content decodes
            // without error and its text stays searchable.
            var text = System.Text.Encoding.Latin1.GetString(await File.ReadAllBytesAsync(pdf));
            Assert.StartsWith("%PDF", text);
            Assert.DoesNotContain("document number", text);
            Assert.DoesNotContain("BILL TO", text);
        }
        var csv = Path.Combine(folder, "Money Spent.csv");
        await reporting.ExportCsvAsync("Money Spent", period, csv);
        var lines = await File.ReadAllLinesAsync(csv);
        // The file may begin with a byte order mark, which is trimmed off before the header is
        // compared.
        Assert.Equal("Date,Customer / Description,Amount,Invoice,Job,Category,Receipt Ref", lines[0].TrimStart('\uFEFF'));
        // The '=' description comes back with a leading apostrophe and its quotes doubled inside a
        // quoted field, so a spreadsheet reads it as text. The job column shows the job title, not
        // its id.
        Assert.Contains(lines, x => x.Contains("\"'=HYPERLINK(\"\"http://x\"\")\",40.00,,Van repair,Materials / stock"));
        await reporting.ExportCsvAsync("Invoices", period, csv);
        // The invoice row ends with total 120.00, paid 50.00, a 0.00 column, outstanding 70.00 and
        // the status label.
        Assert.EndsWith(",120.00,50.00,0.00,70.00,Part Paid", (await File.ReadAllLinesAsync(csv))[1]);
    }

    [Fact]
    public async Task AccountantPackHoldsRecordsReceiptsAndDocuments()
    {
        // The pack covers the month that the test clock's date falls in, so every record from
        // BusinessMonthAsync lies inside it.
        var (office, _, job, today) = await BusinessMonthAsync();
        using var __ = office;
        // An in-memory image file becomes an imported receipt. Confirming it below supplies the
        // supplier, date, amounts, category and job.
        var receipt = await office.Money.ImportReceiptAsync(new MemoryStream([137, 80, 78, 71, 13, 10, 26, 10, 1, 2, 3, 4]), "till.png");
        await office.Money.ConfirmReceiptAsync(receipt.Id, new ReceiptConfirmation("Screwfix", today, 12m, 2m, "Materials / stock", job));
        // Reversing the 40 materials record is what puts a -40.00 row into the Money Out export.
        await office.Money.ReverseAsync((await office.Money.QueryAsync(MoneyDirection.Out)).Single(x => x.Amount == 40m).Id, "Returned");
        var packs = new AccountantPackService(office.Database, office.Attachments, office.Keys);
        var zipPath = Path.Combine(office.Paths.Root, "Exports", "June pack.zip");
        var steps = new List<string>();

        // SynchronousProgress records each step name as soon as it is reported, so the list is
        // complete when CreateAsync returns.
        var pack = await packs.CreateAsync(new AccountantPackRequest(new DateOnly(2026, 6, 1), new DateOnly(2026, 6, 30), zipPath, new BusinessRecordExportOptions()), new SynchronousProgress(steps));

        // The pack holds one receipt file from the confirmed receipt, one invoice PDF from the
        // issued invoice, and no credit notes because none were raised.
        Assert.Equal((1, 1, 0), (pack.ReceiptFiles, pack.InvoiceFiles, pack.CreditNoteFiles));
        Assert.Contains("Adding receipts", steps);
        using var zip = ZipFile.OpenRead(pack.Path);
        var names = zip.Entries.Select(x => x.FullName).ToList();
        // The entry list the pack reports must match the zip's entries exactly; both are sorted
        // before comparing.
        Assert.Equal(names.Order(), pack.Entries.Order());
        Assert.Contains("Invoices/INV-000001.pdf", names);
        // Receipt files are named from the supplier, the date as day-month-year and the
        // two-decimal total, and they keep the extension of the imported file.
        Assert.Contains(names, x => x.StartsWith("Receipts/") && x.EndsWith(" - Screwfix - 10-06-2026 - 12.00.png"));
        Assert.All(new[] { "Business Summary.pdf", "Money In.csv", "Money Out.csv", "Invoices.csv", "Outstanding Invoices.csv", "Refunds.csv", "VAT Records.csv", "Read Me.pdf" }, x => Assert.Contains(x, names));
        // The outstanding invoice row ends with its 120.00 total and the 70.00 still owed.
        using (var outstanding = new StreamReader(zip.GetEntry("Outstanding Invoices.csv")!.Open()))
            Assert.EndsWith(",Jane Smith,120.00,70.00", (await outstanding.ReadToEndAsync()).Trim());
        using (var moneyOut = new StreamReader(zip.GetEntry("Money Out.csv")!.Open()))
            Assert.Contains("\",-40.00,0.00,Materials / stock,Van repair,", await moneyOut.ReadToEndAsync());

        // Dates given in reverse order are rejected with an ArgumentException carrying this
        // message.
        Assert.Equal("The end date must not be before the start date.", (await Assert.ThrowsAsync<ArgumentException>(() => packs.CreateAsync(new AccountantPackRequest(new DateOnly(2026, 6, 30), new DateOnly(2026, 6, 1), zipPath + "2", new BusinessRecordExportOptions())))).Message);
        // A bare path root counts as having no export location.
        Assert.Equal("Choose an export location.", (await Assert.ThrowsAsync<ArgumentException>(() => packs.CreateAsync(new AccountantPackRequest(new DateOnly(2026, 6, 1), new DateOnly(2026, 6, 30), Path.GetPathRoot(zipPath)!, new BusinessRecordExportOptions())))).Message);
    }

    /// <summary>
    /// Progress&lt;T&gt; would raise its handler through the captured synchronization context,
    /// possibly later. This version adds each step on the calling thread straight away.
    /// </summary>
    sealed class SynchronousProgress(List<string> steps) : IProgress<string> { public void Report(string value) => steps.Add(value); }
}
