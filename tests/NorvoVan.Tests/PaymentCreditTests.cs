/*
 * Drives the finance service end to end through a FinanceWorkspace and checks the money figures
 * after each step. The first test covers payments and reversals, payment schedules, a credit note
 * and its PDF, customer credit applied and reversed, and a refund and its correction, with the
 * amount owed agreeing across three views. The second drives each refusal rule and checks the
 * exact error message. The third moves the workspace clock past a due date so the invoice reaches
 * the attention list and dashboard, and the fourth imports CSV documents and checks that reporting
 * agrees. Each test opens and disposes its own workspace.
 */
using NorvoVan.Core;
using NorvoVan.Infrastructure;
using Xunit;

namespace NorvoVan.Tests;

public class PaymentCreditTests
{
    /// <summary>
    /// Reads the amount owed from three separate paths: the Outstanding total of this customer's
    /// invoice rows, StillOwed from the customer summary, and TotalOutstanding from the money-owed
    /// report as of Today. That report is not filtered by customer, so the three only agree while
    /// this customer is the only one owing money, which holds wherever the tests call it.
    /// </summary>
    static async Task<(decimal List, decimal Summary, decimal Owed)> OwedEverywhereAsync(FinanceWorkspace w, Guid customer) =>
        ((await w.Finance.QueryInvoicesAsync()).Where(x => x.CustomerId == customer).Sum(x => x.Outstanding),
         (await w.Finance.GetCustomerMoneySummaryAsync(customer)).StillOwed,
         (await w.Finance.GetMoneyOwedAsync(w.Today)).TotalOutstanding);

    [Fact]
    public async Task PaymentsScheduleCreditNoteCustomerCreditAndRefund()
    {
        using var w = await FinanceWorkspace.OpenWithSettingsAsync();
        var customer = await w.CustomerAsync("Jane Smith");
        var invoice = await w.IssuedInvoiceAsync(customer, 120m);

        // An invoice of 120 with 50 paid leaves 120 - 50 = 70 in every view, and the row is
        // PART_PAID rather than UNPAID or PAID.
        var payment = await w.Finance.RecordPaymentAsync(invoice, 50m, w.Today, PaymentMethod.CardExternal);
        Assert.Equal((70m, 70m, 70m), await OwedEverywhereAsync(w, customer));
        Assert.Equal("PART_PAID", (await w.Finance.QueryInvoicesAsync()).Single().PaymentState);
        // The reversal restores the full 120 and is stored as a second payment row of -50, so the
        // original payment stays in the history beside it.
        await w.Finance.ReversePaymentAsync(payment, "Card payment failed");
        Assert.Equal((120m, 120m, 120m), await OwedEverywhereAsync(w, customer));
        Assert.Equal([50m, -50m], (await w.Finance.GetPaymentsAsync(invoice)).Select(x => x.Amount));

        // The two instalments sum to the invoice's 120, and only the first carries a label.
        await w.Finance.SavePaymentScheduleAsync(invoice, [new(60m, w.Today.AddDays(10), "Deposit"), new(60m, w.Today.AddDays(40))]);
        // The next payment is the earliest instalment; it is due in 10 days, so it is not yet
        // overdue.
        var next = await w.Finance.GetNextPaymentAsync(invoice);
        Assert.Equal((60m, w.Today.AddDays(10), false), (next!.Amount, next.ExpectedDate, next.IsOverdue));
        Assert.Equal(2, (await w.Finance.GetPaymentScheduleAsync(invoice)).Count);
        // The list row shows the next instalment as a pound amount with two decimals, then a
        // dd/MM/yy date.
        Assert.Equal($"£60.00 · {w.Today.AddDays(10):dd/MM/yy}", (await w.Finance.QueryInvoicesAsync()).Single().NextPaymentDisplay);

        // This is the first credit note in the workspace, so it takes the first number of the CN
        // sequence.
        var credit = await w.Finance.IssueCreditNoteAsync(invoice, 20m, "Loyalty discount");
        Assert.Equal("CN-000001", credit.Number);
        // The first PDF check covers only the heading, number, date label and reason.
        var pdf = await w.PdfTextAsync(DocumentKind.CreditNote, credit.Id);
        Assert.All(["CREDIT NOTE", "CN-000001", "Issue date: ", "Loyalty discount"], x => Assert.Contains(x, pdf));
        // After the stored PDF is rendered again, it must also carry the original invoice number
        // and both parties' names.
        await w.Finance.RepairPdfLayoutAsync(DocumentKind.CreditNote, credit.Id); // as FinancialViewModel does after issuing
        pdf = await w.PdfTextAsync(DocumentKind.CreditNote, credit.Id);
        Assert.All(["CREDIT NOTE", "CN-000001", "Issue date: ", "Original invoice number: INV-000001", "Acme Vans Ltd", "Jane Smith", "Loyalty discount"], x => Assert.Contains(x, pdf));
        // Crediting 20 lowers the amount owed from 120 to 100. The saved schedule still adds up to
        // 120, so the invoice row flags it for review.
        Assert.Equal((100m, 100m, 100m), await OwedEverywhereAsync(w, customer));
        Assert.True((await w.Finance.QueryInvoicesAsync()).Single().ScheduleNeedsReview);
        Assert.Equal(20m, (await w.Finance.QueryCreditNotesAsync(invoice)).Single().Total);

        // Of the 30 credit added, 25 is applied, so the amount owed goes from 100 to 75 and the
        // credit balance from 30 to 5.
        await w.Finance.AddCustomerCreditAsync(customer, 30m, w.Today, "Goodwill");
        var applied = await w.Finance.ApplyCustomerCreditAsync(customer, invoice, 25m, w.Today);
        Assert.Equal((75m, 75m, 75m), await OwedEverywhereAsync(w, customer));
        Assert.Equal(5m, await w.Finance.GetCustomerCreditBalanceAsync(customer));
        // Removing the application puts both figures back, to 100 owed and 30 of credit.
        await w.Finance.ReverseCreditApplicationAsync(applied, "Meant for the next job");
        Assert.Equal((100m, 100m, 100m), await OwedEverywhereAsync(w, customer));
        Assert.Equal(30m, await w.Finance.GetCustomerCreditBalanceAsync(customer));

        // Refunding 10 takes the credit balance from 30 to 20. Refund references carry an RF
        // prefix with six digits.
        var refund = await w.Finance.RefundCustomerAsync(customer, 10m, w.Today, PaymentMethod.BankTransfer, "Part of the goodwill returned", "Customer credit");
        Assert.Equal(("RF000001", 20m), (refund.Reference, await w.Finance.GetCustomerCreditBalanceAsync(customer)));
        // Correcting the refund sets its state to Corrected and returns the 10, so the balance is
        // 30 again. The refund itself stays listed.
        Assert.Equal(RefundState.Corrected, (await w.Finance.CorrectRefundAsync(refund.Id, "Bank returned it")).State);
        Assert.Equal(30m, await w.Finance.GetCustomerCreditBalanceAsync(customer));
        Assert.Equal(refund.Id, (await w.Finance.QueryRefundsAsync(customer)).Single().Id);
        // Record equality compares every field of the summary at once, so any drift in the
        // customer's name or in either money figure fails here.
        Assert.Equal(new CustomerMoneySummary(customer, "Jane Smith", 30m, 100m, 0m), await w.Finance.GetCustomerMoneySummaryAsync(customer));

        var history = await w.Finance.GetCustomerMoneyHistoryAsync(customer);
        // The kinds are sorted ordinally so the check does not depend on history order. The two
        // Payment entries are the payment and its -50 reversal.
        Assert.Equal(["ApplicationReversed", "ApplicationReversed", "Applied", "CreditNote", "Invoice", "ManualCredit", "Payment", "Payment", "Refunded"], history.Select(x => x.Kind).Order(StringComparer.Ordinal));
        // The enum kinds are sorted by their underlying values before they are compared.
        Assert.Equal([CustomerCreditKind.ManualCredit, CustomerCreditKind.Applied, CustomerCreditKind.ApplicationReversed, CustomerCreditKind.ApplicationReversed, CustomerCreditKind.Refunded], (await w.Finance.GetCustomerCreditMovementsAsync(customer)).Select(x => x.Kind).Order());
    }

    [Fact]
    public async Task MoneyRulesRefuseWhatTheInvoiceOrCreditCannotCover()
    {
        // Each refusal below leaves the data unchanged, so the later steps still start from a 120
        // invoice with no payments.
        using var w = await FinanceWorkspace.OpenWithSettingsAsync();
        var customer = await w.CustomerAsync("Jane Smith");
        var other = await w.CustomerAsync("Bob Jones");
        var invoice = await w.IssuedInvoiceAsync(customer, 120m);
        // The draft is never issued. It tests the rules that an invoice must be issued before
        // money or credit touches it.
        var draft = await w.Finance.CreateInvoiceAsync(new InvoiceDraft(customer, null, null, w.Today, w.Today, w.Today, [new("Draft", 1, "item", 5m)]));

        // Any exception type is accepted, but its Message must match exactly, so changing the
        // wording of a rule breaks these assertions.
        async Task Refused(string message, Func<Task> act) => Assert.Equal(message, (await Assert.ThrowsAnyAsync<Exception>(act)).Message);
        // 200 of credit is enough for the 150 attempt, so that attempt fails only on the invoice
        // balance of 120.
        await w.Finance.AddCustomerCreditAsync(customer, 200m, w.Today, "Prepaid");
        await Refused("The amount is greater than the invoice balance.", () => w.Finance.ApplyCustomerCreditAsync(customer, invoice, 150m, w.Today));
        // 250 is more than both the credit and the 120 balance, yet the credit message comes back,
        // so the credit check runs before the invoice-balance check.
        await Refused("The amount is greater than the customer's available credit.", () => w.Finance.ApplyCustomerCreditAsync(customer, invoice, 250m, w.Today));
        await Refused("This invoice belongs to a different customer.", () => w.Finance.ApplyCustomerCreditAsync(other, invoice, 10m, w.Today));
        await Refused("The refund is greater than this customer's available credit.", () => w.Finance.RefundCustomerAsync(other, 10m, w.Today, PaymentMethod.Cash, "No credit", "Customer credit"));
        // This is one penny over the uncredited 120.
        await Refused("The credit is greater than the remaining creditable invoice amount.", () => w.Finance.IssueCreditNoteAsync(invoice, 120.01m, "Too much"));
        await Refused("Issue the invoice before crediting it.", () => w.Finance.IssueCreditNoteAsync(draft, 1m, "Draft"));
        await Refused("Issue the invoice before recording customer money.", () => w.Finance.RecordPaymentAsync(draft, 1m, w.Today, PaymentMethod.Cash));
        await Refused("Add at least one expected payment.", () => w.Finance.SavePaymentScheduleAsync(invoice, []));
        await Refused("Each expected payment must be greater than zero.", () => w.Finance.SavePaymentScheduleAsync(invoice, [new(0m, w.Today)]));
        // A schedule for 100 of the 120 is refused unless it is marked incomplete, and even with
        // the flag (next line) it may not exceed the total.
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.SavePaymentScheduleAsync(invoice, [new(100m, w.Today.AddDays(5))]));
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.SavePaymentScheduleAsync(invoice, [new(130m, w.Today.AddDays(5))], intentionallyIncomplete: true));
        await w.Finance.SavePaymentScheduleAsync(invoice, [new(100m, w.Today.AddDays(5))], intentionallyIncomplete: true);

        // Paying 150 against 120 clears the invoice, and the 30 surplus becomes customer credit.
        var payment = await w.Finance.RecordPaymentAsync(invoice, 150m, w.Today, PaymentMethod.BankTransfer, "BACS 1", "Paid in full and more");
        var row = (await w.Finance.QueryInvoicesAsync()).Single(x => x.Id == invoice);
        Assert.Equal((0m, "PAID"), (row.Outstanding, row.PaymentState));
        Assert.Equal(230m, await w.Finance.GetCustomerCreditBalanceAsync(customer)); // 200 prepaid + 30 overpaid
        // With the invoice settled, the schedule's next payment reports itself as paid.
        Assert.True((await w.Finance.GetNextPaymentAsync(invoice))!.IsPaid);
        var reversal = await w.Finance.ReversePaymentAsync(payment, "Bounced");
        // Neither the reversed payment nor the reversal row can be reversed.
        await Refused("This payment cannot be reversed again.", () => w.Finance.ReversePaymentAsync(payment, "Again"));
        await Refused("This payment cannot be reversed again.", () => w.Finance.ReversePaymentAsync(reversal, "Reversal of reversal"));
        // The payment is already reversed, yet the missing-reason message is returned, so the
        // reason check runs before the already-reversed check. A reason of only whitespace counts
        // as missing.
        await Refused("A correction reason is required.", () => w.Finance.ReversePaymentAsync(payment, " "));
        var applied = await w.Finance.ApplyCustomerCreditAsync(customer, invoice, 20m, w.Today);
        await w.Finance.ReverseCreditApplicationAsync(applied, "Wrong invoice");
        // An application that has been removed cannot be removed a second time. The same holds for
        // a corrected refund below.
        await Refused("This credit application cannot be removed again.", () => w.Finance.ReverseCreditApplicationAsync(applied, "Again"));
        var refund = await w.Finance.RefundCustomerAsync(customer, 5m, w.Today, PaymentMethod.Cash, "Change", "Customer credit");
        await w.Finance.CorrectRefundAsync(refund.Id, "Typo");
        await Refused("This refund cannot be corrected again.", () => w.Finance.CorrectRefundAsync(refund.Id, "Again"));

        // A reversed payment no longer counts towards the schedule.
        Assert.Equal(100m, (await w.Finance.GetNextPaymentAsync(invoice))!.Amount);

        // Crediting more than is still owed turns the difference into customer credit; a reversed credit application is not money received.
        var paid = await w.IssuedInvoiceAsync(other, 40m);
        // The other customer's 40 invoice gets 10 of goodwill applied and then at once removed, so
        // only the 30 cash payment counts, leaving 10 owed before the 15 credit note.
        await w.Finance.AddCustomerCreditAsync(other, 10m, w.Today, "Goodwill");
        await w.Finance.ReverseCreditApplicationAsync(await w.Finance.ApplyCustomerCreditAsync(other, paid, 10m, w.Today), "Not yet");
        await w.Finance.RecordPaymentAsync(paid, 30m, w.Today, PaymentMethod.Cash);
        await w.Finance.IssueCreditNoteAsync(paid, 15m, "Returned part");
        Assert.Equal(15m, await w.Finance.GetCustomerCreditBalanceAsync(other)); // 10 goodwill + 5 surplus
    }

    [Fact]
    public async Task OverdueInvoiceReachesTheDashboard()
    {
        // The invoice falls due 3 days after the starting Today.
        using var w = await FinanceWorkspace.OpenWithSettingsAsync();
        var customer = await w.CustomerAsync("Jane Smith");
        var invoice = await w.IssuedInvoiceAsync(customer, 120m, due: w.Today.AddDays(3));
        // The dashboard projection reads the same repository, clock and financial service as the
        // workspace.
        var brain = new MainBrain(w.Repository, w.Clock, new NullPerformanceRecorder(), null, null, null, w.Service);
        Assert.DoesNotContain((await brain.ProjectDashboardAsync()).NeedsYou, x => x.LogicalKey == $"payment-overdue:{invoice}");
        // Before the clock moves, the whole 120 falls in the due-soon bucket.
        Assert.Equal(120m, (await w.Finance.GetMoneyOwedAsync(w.Today)).DueSoon);

        // Moving UtcNow forward 5 days also moves Today, which puts the invoice 2 days past its
        // due date.
        w.Clock.UtcNow = w.Clock.UtcNow.AddDays(5);
        var overdue = Assert.Single(await w.Service.GetFinancialAttentionAsync(), x => x.LogicalKey == $"payment-overdue:{invoice}");
        Assert.Equal(AttentionCategory.NeedsYou, overdue.Category);
        Assert.Contains("£120.00", overdue.Message);
        var dashboard = await brain.ProjectDashboardAsync();
        Assert.Contains(dashboard.NeedsYou, x => x.LogicalKey == $"payment-overdue:{invoice}");
        Assert.Contains(dashboard.Information!, x => x.LogicalKey == "finance:money-owed");
        Assert.True((await w.Finance.QueryInvoicesAsync()).Single().IsOverdue);
        var owed = await w.Finance.GetMoneyOwedAsync(w.Today);
        // Being 2 days late puts all 120 in the 1-to-7-day bucket, with nothing left as due soon.
        Assert.Equal((120m, 0m, 120m, 0m), (owed.TotalOutstanding, owed.DueSoon, owed.Overdue1To7, owed.Overdue8To30));
        // Measured 10 days later, it is 12 days late, which moves the 120 into the 8-to-30-day
        // bucket.
        Assert.Equal(120m, (await w.Finance.GetMoneyOwedAsync(w.Today.AddDays(10))).Overdue8To30);
        await w.Finance.CreateInvoiceAsync(new InvoiceDraft(customer, null, null, w.Today, w.Today, w.Today, [new("Draft", 1, "item", 230m)])); // a draft is not owed
        // The money-owed message still starts with 120 after the 230 draft is added.
        Assert.StartsWith("£120.00 ", Assert.Single(await w.Service.GetFinancialAttentionAsync(), x => x.LogicalKey == "finance:money-owed").Message);
    }

    [Fact]
    public async Task ImportedInvoiceShowsTheSameAmountOutstandingEverywhere()
    {
        // The import and reporting services are built on the workspace's database, clock and keys,
        // so they see the same records as Finance.
        using var w = await FinanceWorkspace.OpenWithSettingsAsync();
        var import = new BusinessImportService(w.Database, w.Clock, w.Keys);
        // The helper writes the CSV under the workspace root, previews it, commits the preview and
        // requires exactly one imported row.
        async Task Import(BusinessImportType type, string csv)
        {
            var path = Path.Combine(w.Paths.Root, type + ".csv");
            await File.WriteAllTextAsync(path, csv);
            Assert.Equal(1, (await import.CommitAsync(await import.PreviewAsync(path, type))).Imported);
        }
        // The imported invoice is 120 with 50 already paid. The credit note on the next line takes
        // 20 more, leaving 120 - 50 - 20 = 50 outstanding.
        await Import(BusinessImportType.Invoices, "Customer,Invoice Number,Issue Date,Due Date,Total,Amount Paid\nOld Customer,OLD-1,01/05/2026,31/05/2026,120.00,50.00\n");
        await Import(BusinessImportType.CreditNotes, "Customer,Credit Note Number,Invoice Number,Date,Amount\nOld Customer,OLD-CN-1,OLD-1,05/05/2026,20.00\n");
        var invoice = (await w.Finance.QueryInvoicesAsync()).Single();
        Assert.Equal((50m, 20m), (invoice.Outstanding, invoice.Credited));
        Assert.Equal((50m, 50m, 50m), await OwedEverywhereAsync(w, invoice.CustomerId));
        // With no schedule saved, the next payment is the whole 50 outstanding.
        Assert.Equal(50m, (await w.Finance.GetNextPaymentAsync(invoice.Id))!.Amount);

        // The period spans the whole year of the imported documents, so the report includes the
        // invoice.
        var reports = new ReportingService(w.Database, w.Clock, w.Keys);
        var all = new ReportPeriod(new DateOnly(2026, 1, 1), new DateOnly(2026, 12, 31), "2026");
        Assert.Equal(50m, (await reports.GetSummaryAsync(all)).StillOwed);
        Assert.Equal(50m, (await reports.QueryInvoicesAsync(all)).Single().Outstanding);
        Assert.Equal(50m, (await reports.QueryCustomerBalancesAsync()).Single(x => x.CustomerId == invoice.CustomerId).StillOwesYou);

        // Only 120 - 20 = 100 can still be credited, so 100.01 is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.IssueCreditNoteAsync(invoice.Id, 100.01m, "More than is left"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Finance.SavePaymentScheduleAsync(invoice.Id, [new(120m, w.Today)]));
        await w.Finance.SavePaymentScheduleAsync(invoice.Id, [new(50m, w.Today), new(50m, w.Today.AddDays(30))]); // 120 less the imported credit
        // Paying the remaining 50 brings every view to zero.
        await w.Finance.RecordPaymentAsync(invoice.Id, 50m, w.Today, PaymentMethod.BankTransfer);
        Assert.Equal((0m, 0m, 0m), await OwedEverywhereAsync(w, invoice.CustomerId));
        // The invoice is fully paid, so all 10 of this credit note becomes customer credit.
        await w.Finance.IssueCreditNoteAsync(invoice.Id, 10m, "Paid before and after import, then credited");
        Assert.Equal(10m, await w.Finance.GetCustomerCreditBalanceAsync(invoice.CustomerId));
    }
}
