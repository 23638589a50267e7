/*
 * Tests exercise the Money service of a freshly opened Office. They cover manual income and
 * spending records and their reversal, invoice payments mirrored into Money, period summaries,
 * receipt import with OCR suggestions, bank CSV import with match suggestions, VAT adjustments and
 * accountant notes. PaidInvoice sets up a customer, a job and an issued invoice with a part
 * payment through the Financial service, and two tests build on it. Sql reads single values
 * straight from the office database where no query method exposes them. Refused checks both the
 * exception type and its exact message, so any change to refusal wording breaks these tests.
 */
using NorvoVan.Core;
using NorvoVan.Infrastructure;
using Xunit;

namespace NorvoVan.Tests;

public class MoneyTests
{
    /// <summary>
    /// Bounds of the period given to GetSummaryAsync; records dated outside them must not be
    /// counted.
    /// </summary>
    static readonly DateOnly June1 = new(2026, 6, 1), June30 = new(2026, 6, 30);

    /// <summary>Stands in for Windows OCR: returns the lines a photo of a UK till receipt gives.</summary>
    sealed class TillReceiptOcr(params string[] lines) : IReceiptOcrEngine
    {
        /// <summary>
        /// Reports one available language, which is also the selected one.
        /// </summary>
        public ReceiptOcrCapability Capability => ReceiptOcrCapability.Available;
        public IReadOnlyList<string> AvailableLanguages => ["en-GB"];
        public string? SelectedLanguage => "en-GB";
        /// <summary>
        /// Ignores the image. It returns the lines given to the constructor, each with confidence
        /// 0.9, under a fixed engine name and version.
        /// </summary>
        public Task<ReceiptOcrResult> RecognizeAsync(Stream image, CancellationToken ct = default) =>
            Task.FromResult(new ReceiptOcrResult(Capability, "en-GB", "Windows.Media.Ocr", "10.0", lines.Select(x => new ReceiptOcrLine(x, 0.9)).ToList()));
    }

    /// <summary>
    /// Puts a fixed eight-byte header in front of the UTF-8 text. With that header,
    /// ImportReceiptAsync accepts the bytes as a picture; the last receipt assertion shows the same
    /// text without it is refused.
    /// </summary>
    static byte[] Png(string text) => [137, 80, 78, 71, 13, 10, 26, 10, .. System.Text.Encoding.UTF8.GetBytes(text)];

    /// <summary>
    /// Opens a new connection on each call and binds only $id, so every query passed here must use
    /// that parameter and return one value.
    /// </summary>
    static async Task<object?> Sql(Office office, string sql, object id)
    {
        using var c = await office.Database.OpenAsync();
        using var q = c.CreateCommand();
        q.CommandText = sql; q.Parameters.AddWithValue("$id", id);
        return await q.ExecuteScalarAsync();
    }

    /// <summary>
    /// Asserts that act throws exactly T, not a derived type, and that the message matches word for
    /// word.
    /// </summary>
    static async Task Refused<T>(string message, Func<Task> act) where T : Exception => Assert.Equal(message, (await Assert.ThrowsAsync<T>(act)).Message);

    /// <summary>Ada's £500 boiler invoice, issued, with £200 paid on 8 June (FinancialService, as the Financial view does it).</summary>
    static async Task<(Guid Customer, Guid Job, Guid Invoice, Guid Payment)> PaidInvoice(Office office)
    {
        // Legal name and invoice address are saved before the invoice is created and issued. A
        // payment of 200 is then recorded against the 500 invoice, leaving 300 owed, which the
        // summary assertions rely on.
        var ada = await office.Customers.CreateAsync(new CustomerDraft(AccountKind.Individual, "Ada Lovelace", null, "Ada", "Lovelace", "ada@example.com", AddressLine1: "12 High Street", Postcode: "LS1 1AA"));
        var job = await office.Scheduling.CreateJobAsync(new JobDraft(ada, "New boiler"));
        var settings = await office.Financial.GetSettingsAsync();
        (settings.LegalName, settings.InvoiceAddress) = ("Norvo Plumbing", "1 Yard Lane, Leeds");
        await office.Financial.SaveSettingsAsync(settings);
        var invoice = await office.Financial.CreateInvoiceAsync(new InvoiceDraft(ada, job, null, new(2026, 6, 6), new(2026, 6, 6), new(2026, 7, 6), [new DocumentLine("Boiler fitted", 1, "job", 500m)]));
        await office.Financial.IssueInvoiceAsync(invoice);
        return (ada, job, invoice, await office.Financial.RecordPaymentAsync(invoice, 200m, new(2026, 6, 8), PaymentMethod.BankTransfer, "BOILER", ""));
    }

    [Fact]
    public async Task MoneyRecordsInvoicePaymentsSummaryJobAndCustomerMoney()
    {
        using var office = await new Office().OpenAsync();
        var money = office.Money;
        var (ada, job, invoice, payment) = await PaidInvoice(office);
        // Only the job created in PaidInvoice is listed, with its customer's display name and id.
        Assert.Equal(("New boiler", "Ada Lovelace", ada), (await money.QueryMoneyJobsAsync()).Select(x => (x.Title, x.Customer, x.CustomerId)).Single());

        // MoneyCategories.All[1] picks a category by position, so reordering that list changes how
        // this record is filed.
        var sale = await money.AddManualAsync(new MoneyRecordDraft(new(2026, 6, 3), MoneyDirection.In, 120m, MoneyCategories.All[1], "Cash call-out", CustomerId: ada));
        // The 10 VAT on this 60 spend is the whole of VatOnPurchases below. The job argument is
        // what makes it a job cost in GetJobFinancialSummaryAsync.
        var pipe = await money.AddManualAsync(new MoneyRecordDraft(new(2026, 6, 4), MoneyDirection.Out, 60m, "Materials / stock", "Copper pipe", "Pipes Ltd", job, VatAmount: 10m));
        var parking = await money.AddManualAsync(new MoneyRecordDraft(new(2026, 6, 5), MoneyDirection.Out, 25m, "Travel / vehicle", "Parking"));
        // A zero amount is refused with the same message as missing fields.
        await Refused<ArgumentException>("Date, amount, category and description are required.", () => money.AddManualAsync(new MoneyRecordDraft(June1, MoneyDirection.Out, 0m, "Premises", "Rent")));

        // Reversal leaves the original and adds a new record of -25 that points at parking and is
        // dated with the office clock's local date. A second reversal of the same record, or a
        // blank reason, is refused.
        var reversal = await money.ReverseAsync(parking, "Entered twice");
        await Refused<InvalidOperationException>("This record cannot be reversed again.", () => money.ReverseAsync(parking, "Again"));
        await Refused<ArgumentException>("A correction reason is required.", () => money.ReverseAsync(pipe, " "));
        var reversed = (await money.QueryAsync(MoneyDirection.Out)).Single(x => x.Id == reversal);
        Assert.Equal((-25m, parking, DateOnly.FromDateTime(office.Clock.LocalNow.Date)), (reversed.Amount, reversed.ReversesRecordId, reversed.Date));

        // Called twice to show reconciliation is repeatable: the payment still yields one mirrored
        // record and exactly one MONEY_RECORD_CONFIRMED audit event.
        await money.ReconcileInvoicePaymentsAsync();
        await money.ReconcileInvoicePaymentsAsync();
        var paid = (await money.QueryAsync(MoneyDirection.In)).Single(x => x.PaymentId == payment);
        Assert.Equal(1L, await Sql(office, "SELECT COUNT(*) FROM audit_events WHERE event_type='MONEY_RECORD_CONFIRMED' AND entity_reference=$id", paid.Id.ToString()));
        Assert.Equal((200m, MoneySource.InvoicePayment, MoneyRecordState.Confirmed, invoice, ada, "Ada Lovelace"), (paid.Amount, paid.Source, paid.State, paid.InvoiceId, paid.CustomerId, paid.Party));

        // Received is 320: the 120 cash call-out plus the 200 invoice payment. Spent is 60,
        // because parking and its reversal add nothing. The difference is 320 - 60 = 260, still
        // owed is 500 - 200 = 300, and VAT on purchases is the pipe's 10.
        var summary = await money.GetSummaryAsync(June1, June30);
        Assert.Equal((320m, 60m, 260m, 300m, 10m), (summary.Received, summary.Spent, summary.RecordedDifference, summary.StillOwed, summary.VatOnPurchases));
        // The month before holds no records, so nothing is received.
        Assert.Equal(0m, (await money.GetSummaryAsync(new(2026, 5, 1), new(2026, 5, 31))).Received);

        // Job costs of 60 come only from the record linked to the job. Charged is the 500 invoice
        // total, not the 200 paid, so 500 - 60 = 440.
        var jobMoney = await money.GetJobFinancialSummaryAsync(job);
        Assert.Equal((60m, 500m, 440m), (jobMoney.RecordedJobCosts, jobMoney.CustomerCharged, jobMoney.DifferenceBeforeOtherCosts));
        Assert.Equal(("Pipes Ltd", "Materials / stock", false), jobMoney.Costs.Select(x => (x.SupplierOrDescription, x.Category, x.HasReceipt)).Single());
        // Customer activity is listed newest first. It includes both the mirrored invoice payment
        // and the manual income linked through CustomerId.
        Assert.Equal([(new DateOnly(2026, 6, 8), "Invoice payment recorded", 200m), (new DateOnly(2026, 6, 3), "Customer-related Money In recorded", 120m)],
            (await money.GetCustomerFinancialActivityAsync(ada)).Select(x => (x.Date, x.Summary, x.Amount)));
        Assert.Contains(await money.QueryAsync(), x => x.Id == sale);

        // Reversing the payment in Financial carries through to Money. Received falls by 200 to
        // 120 and still owed returns to 500. The mirrored record and its -200 counterpart both end
        // in the Reversed state.
        await office.Financial.ReversePaymentAsync(payment, "Payment bounced");
        summary = await money.GetSummaryAsync(June1, June30);
        Assert.Equal((120m, 500m), (summary.Received, summary.StillOwed));
        Assert.Equal([(MoneyRecordState.Reversed, 200m), (MoneyRecordState.Reversed, -200m)], (await money.QueryAsync(MoneyDirection.In)).Where(x => x.InvoiceId == invoice).Select(x => (x.State, x.Amount)).OrderByDescending(x => x.Amount));
    }

    [Fact]
    public async Task ReceiptsAreStoredReadConfirmedAndCorrected()
    {
        using var office = await new Office().OpenAsync();
        var money = office.Money;
        // Lines as a till receipt reads: supplier and address, tax number, date and time, an item,
        // subtotal, VAT, total, card line and receipt number.
        var ocr = new TillReceiptOcr("SCREWFIX", "Unit 4 Trade Park, Leeds", "VAT No. GB 123 4567 89", "08/06/2026 14:32", "15mm Copper Pipe 3m   £45.00", "SUBTOTAL £45.00", "VAT 20%   £9.00", "TOTAL £54.00", "VISA DEBIT £54.00", "Receipt No: 4471");
        var image = Png("till receipt photo");

        // Import keeps the bytes unchanged, sets NeedsReview and a New duplicate state, and lists
        // the receipt in attention as NeedsYou.
        var receipt = await money.ImportReceiptAsync(new MemoryStream(image), "screwfix.png");
        Assert.Equal((ReceiptState.NeedsReview, "New"), (receipt.State, receipt.DuplicateState));
        using (var copy = new MemoryStream()) { await money.LoadReceiptAttachmentAsync(receipt.Id, copy); Assert.Equal(image, copy.ToArray()); }
        Assert.Contains(await money.GetMoneyAttentionAsync(), x => x.Id == receipt.Id && x.Category == AttentionCategory.NeedsYou);

        // The test runs the OCR and the interpreter itself and then stores the result with
        // SaveReceiptSuggestionsAsync.
        var read = await ocr.RecognizeAsync(new MemoryStream(image));
        var s = UkReceiptInterpreter.Interpret(new ReceiptOcrResult(ocr.Capability, ocr.SelectedLanguage ?? "", "Windows.Media.Ocr", "10.0", read.Lines));
        // Supplier is taken from the first line but only rated PleaseCheck, while total and VAT
        // are LooksGood. The date is read day first and returned in year-month-day form, and
        // amounts stay as two-decimal text.
        Assert.Equal(("SCREWFIX", SuggestedFieldQuality.PleaseCheck), (s.Supplier.Value, s.Supplier.Quality));
        Assert.Equal(("2026-06-08", "54.00", "9.00", "4471"), (s.Date.Value, s.Total.Value, s.Vat.Value, s.Reference.Value));
        Assert.Equal((SuggestedFieldQuality.LooksGood, SuggestedFieldQuality.LooksGood), (s.Total.Quality, s.Vat.Quality));
        // A TOTAL INC VAT line above a thousand is still found as the total. With no VAT line, VAT
        // is null and NotFound.
        var large = UkReceiptInterpreter.Interpret(new ReceiptOcrResult(ocr.Capability, "en-GB", "Windows.Media.Ocr", "10.0", [new("BOILER WORLD", 0.9), new("TOTAL INC VAT £1234.56", 0.9)]));
        Assert.Equal(("1234.56", SuggestedFieldQuality.LooksGood, null, SuggestedFieldQuality.NotFound), (large.Total.Value, large.Total.Quality, large.Vat.Value, large.Vat.Quality));
        await money.SaveReceiptSuggestionsAsync(receipt.Id, s);
        var suggested = (await money.QueryReceiptsAsync()).Single();
        // The parsed text becomes typed values. Because one field is PleaseCheck, the stored
        // quality is Please check OCR suggestions.
        Assert.Equal(("SCREWFIX", new DateOnly(2026, 6, 8), 54m, 9m, "Please check OCR suggestions"), (suggested.Supplier, suggested.Date, suggested.Total, suggested.VatAmount, suggested.Quality));

        var details = new ReceiptConfirmation(suggested.Supplier!, suggested.Date!.Value, suggested.Total!.Value, suggested.VatAmount!.Value, "Materials / stock", null, s.Reference.Value);
        // Correction is refused before confirmation, confirmation refuses an empty supplier, and a
        // receipt can be confirmed only once.
        await Refused<InvalidOperationException>("Confirm this receipt before correcting it.", () => money.CorrectReceiptAsync(receipt.Id, details));
        await Refused<ArgumentException>("Supplier, date, amount and category are required.", () => money.ConfirmReceiptAsync(receipt.Id, details with { Supplier = "" }));
        // Confirmation creates the single Money Out record, sourced from the receipt, and gives
        // the receipt the first sequential reference, R000001.
        var record = await money.ConfirmReceiptAsync(receipt.Id, details);
        await Refused<InvalidOperationException>("This receipt has already been confirmed.", () => money.ConfirmReceiptAsync(receipt.Id, details));
        var spent = (await money.QueryAsync(MoneyDirection.Out)).Single();
        Assert.Equal((record, 54m, 9m, MoneySource.Receipt, receipt.Id, "SCREWFIX"), (spent.Id, spent.Amount, spent.VatAmount, spent.Source, spent.ReceiptId, spent.Party));
        var confirmed = (await money.QueryReceiptsAsync()).Single();
        Assert.Equal((ReceiptState.Confirmed, "R000001"), (confirmed.State, confirmed.ReceiptReference));

        // Correction changes the linked record in place, so there is still one Out record. It
        // writes the previous supplier and total in cents (54.00 as 5400) to
        // receipt_correction_history, and quality becomes Owner corrected.
        await money.CorrectReceiptAsync(receipt.Id, details with { Supplier = "Screwfix Leeds", Total = 50m, VatAmount = 8.33m });
        spent = (await money.QueryAsync(MoneyDirection.Out)).Single();
        Assert.Equal((50m, 8.33m, "Screwfix Leeds"), (spent.Amount, spent.VatAmount, spent.Party));
        Assert.Equal(("Screwfix Leeds", 50m, "Owner corrected"), (await money.QueryReceiptsAsync()).Select(x => (x.Supplier!, x.Total!.Value, x.Quality)).Single());
        Assert.Equal("SCREWFIX|5400", await Sql(office, "SELECT group_concat(supplier||'|'||total_cents) FROM receipt_correction_history WHERE receipt_id=$id", receipt.Id));

        // The same bytes under another file name are flagged ExactDuplicate. Confirming that copy
        // is refused, so no second expense appears.
        var again = await money.ImportReceiptAsync(new MemoryStream(image), "screwfix-again.png");
        Assert.Equal("ExactDuplicate", again.DuplicateState);
        await Refused<InvalidOperationException>("This exact receipt or document has already been imported. Use the original receipt instead of creating the expense again.", () => money.ConfirmReceiptAsync(again.Id, details));
        Assert.Single(await money.QueryAsync(MoneyDirection.Out));
        // Bytes without the image header are refused at import.
        await Assert.ThrowsAsync<InvalidOperationException>(() => money.ImportReceiptAsync(new MemoryStream("not a picture"u8.ToArray()), "fake.png"));
    }

    [Fact]
    public async Task BankCsvIsInspectedPreviewedImportedAndMatched()
    {
        using var office = await new Office().OpenAsync();
        var money = office.Money;
        var (_, _, _, payment) = await PaidInvoice(office);
        var number = (await office.Financial.QueryInvoicesAsync()).Single().Number;
        var csv = Path.Combine(office.Paths.Root, "statement.csv");
        // Two preamble lines come before the header, which is detected as row index 2, counting
        // from zero. The data rows are a debit, a credit naming the invoice number, a quoted
        // description and amount containing commas, a fee, an impossible day of the month and an
        // all-empty line.
        await File.WriteAllLinesAsync(csv, [
            "Business Current Account,,,,",
            "Sort code 20-00-00,Account 12345678,,,",
            "Date,Description,Amount,Type,Reference",
            "08/06/2026,SCREWFIX CARD PAYMENT,-54.00,DEBIT,SCR4471",
            $"08/06/2026,ADA LOVELACE {number},200.00,CREDIT,",
            "09/06/2026,\"TRANSFER FROM SAVINGS, MONTHLY\",\"1,000.00\",CREDIT,",
            "10/06/2026,MONTHLY ACCOUNT FEE,-5.00,DEBIT,",
            "31/02/2026,BROKEN ROW,1.00,CREDIT,",
            ",,,,"]);

        var inspection = await money.InspectBankCsvAsync(csv);
        Assert.Equal(2, inspection.DetectedHeaderRow);
        // Columns are keyed C0 to C4 by position, and each takes its first data row as the sample.
        Assert.Equal([("C0", "Date", "08/06/2026"), ("C1", "Description", "SCREWFIX CARD PAYMENT"), ("C2", "Amount", "-54.00"), ("C3", "Type", "DEBIT"), ("C4", "Reference", "SCR4471")], inspection.Columns.Select(x => (x.Key, x.Heading, x.Sample)));
        // The Type column C3 is left unmapped here, so direction comes only from the sign of the
        // amount.
        BankMapping[] mappings = [new("C0", BankOfficeField.Date), new("C1", BankOfficeField.Description), new("C2", BankOfficeField.Amount), new("C4", BankOfficeField.Reference)];

        // Five rows are read and the empty line is not counted: four are ready and the impossible
        // date is invalid, shown as Needs Review. With PositiveIsMoneyIn, -54.00 becomes 54 out,
        // and the quoted 1,000.00 parses as 1000.
        var preview = await money.PreviewBankCsvAsync(csv, inspection.DetectedHeaderRow, mappings, SignedAmountConvention.PositiveIsMoneyIn, "Current account");
        Assert.Equal((5, 4, 1, 0), (preview.RowsRead, preview.Ready, preview.Invalid, preview.PossibleDuplicates));
        Assert.Equal([(null, 54m, "SCR4471"), (200m, null, null), (1000m, null, null), (null, 5m, null)], preview.Rows.Take(4).Select(x => (x.MoneyIn, x.MoneyOut, x.Reference)));
        Assert.Equal(("TRANSFER FROM SAVINGS, MONTHLY", "Needs Review"), (preview.Rows[2].Description, preview.Rows[4].Status));
        // PositiveIsMoneyOut reverses the sign rule, so -54.00 becomes money in.
        var reversed = await money.PreviewBankCsvAsync(csv, inspection.DetectedHeaderRow, mappings, SignedAmountConvention.PositiveIsMoneyOut, "Current account");
        Assert.Equal((54m, null), (reversed.Rows[0].MoneyIn, reversed.Rows[0].MoneyOut));
        // Mapping C3 as Direction overrides the convention, and DEBIT puts the 54 back as money
        // out.
        var typed = await money.PreviewBankCsvAsync(csv, inspection.DetectedHeaderRow, [.. mappings, new("C3", BankOfficeField.Direction)], SignedAmountConvention.PositiveIsMoneyOut, "Current account");
        Assert.Equal((null, 54m), (typed.Rows[0].MoneyIn, typed.Rows[0].MoneyOut));

        // Commit imports the four ready rows and skips the invalid one. Every stored row is
        // Unmatched under the new batch id, and each counts both in the summary and in attention.
        var result = await money.CommitBankImportAsync(preview);
        Assert.Equal((5, 4, 0, 1), (result.RowsRead, result.Imported, result.Duplicates, result.Invalid));
        var rows = await money.QueryBankRowsAsync();
        Assert.All(rows, x => Assert.Equal(("Unmatched", result.BatchId), (x.State, x.BatchId)));
        Assert.Equal(4, (await money.GetSummaryAsync(June1, June30)).BankRowsNeedMatching);
        Assert.Equal(4, (await money.GetMoneyAttentionAsync()).Count(x => x.Title == "Bank transaction needs matching"));
        var screwfix = rows.Single(x => x.Description.StartsWith("SCREWFIX"));
        var customer = rows.Single(x => x.Amount == 200m);
        var transfer = rows.Single(x => x.Amount == 1000m);
        var fee = rows.Single(x => x.Amount == 5m);

        // The first record matches the debit on amount, reference, supplier name and day. The
        // second matches only the amount and is dated four days later, so the two rank apart.
        var record = await money.AddManualAsync(new MoneyRecordDraft(new(2026, 6, 8), MoneyDirection.Out, 54m, "Materials / stock", "Copper pipe", "Screwfix", Reference: "SCR4471"));
        await money.AddManualAsync(new MoneyRecordDraft(new(2026, 6, 12), MoneyDirection.Out, 54m, "Tools / equipment", "Drill bits"));
        var suggestions = await money.GetBankMatchSuggestionsAsync(screwfix.Id);
        Assert.Equal(2, suggestions.Count);
        // Suggestions come strongest first. The full match scores 135 and gives its reason codes
        // in a fixed order, with one plain phrase for each.
        Assert.Equal((record, 135, "Strong match"), (suggestions[0].MoneyRecordId, suggestions[0].Score, suggestions[0].Confidence));
        Assert.Equal(["EXACT_AMOUNT", "EXACT_REFERENCE", "SUPPLIER_NAME_MATCH", "DATE_SAME_DAY"], suggestions[0].ReasonCodes);
        Assert.Equal(["Amount matches", "Reference matches", "Description looks similar", "Date matches"], suggestions[0].HumanReasons);
        Assert.Equal(["Amount matches", "Date is close"], suggestions[1].HumanReasons);
        // No record of 1000 coming in exists, so the transfer gets no suggestion.
        Assert.Empty(await money.GetBankMatchSuggestionsAsync(transfer.Id));
        var paid = (await money.QueryAsync(MoneyDirection.In)).Single(x => x.PaymentId == payment);
        // The customer's credit finds the mirrored invoice-payment record through the invoice
        // number in the description and the customer's name, scoring 130. The label joins the
        // invoice number and the customer name with a middle dot.
        var fromCustomer = (await money.GetBankMatchSuggestionsAsync(customer.Id)).Single();
        Assert.Equal((paid.Id, 130, "Strong match", $"{number} · Ada Lovelace"), (fromCustomer.MoneyRecordId, fromCustomer.Score, fromCustomer.Confidence, fromCustomer.CandidateLabel));
        Assert.Equal(["EXACT_AMOUNT", "INVOICE_NUMBER_IN_DESCRIPTION", "CUSTOMER_NAME_MATCH", "DATE_SAME_DAY"], fromCustomer.ReasonCodes);

        await money.MatchBankRowAsync(customer.Id, fromCustomer.MoneyRecordId);
        await money.MatchBankRowAsync(screwfix.Id, record);
        await money.IgnoreBankRowAsync(transfer.Id);
        // Creating from a bank row makes a new Out record that takes the row's amount and date and
        // the given category, and links the row to it as Matched.
        var created = await money.CreateFromBankRowAsync(fee.Id, "Bank / finance charges");
        var feeRecord = (await money.QueryAsync()).Single(x => x.Id == created);
        Assert.Equal((5m, MoneyDirection.Out, MoneySource.BankImport, fee.Id, "Bank / finance charges", new DateOnly(2026, 6, 10)), (feeRecord.Amount, feeRecord.Direction, feeRecord.Source, feeRecord.BankRowId, feeRecord.Category, feeRecord.Date));
        rows = await money.QueryBankRowsAsync();
        Assert.Equal([("Matched", record), ("Matched", paid.Id), ("Ignored", null), ("Matched", created)], new[] { screwfix, customer, transfer, fee }.Select(x => rows.Single(r => r.Id == x.Id)).Select(x => (x.State, x.MatchedMoneyRecordId)));
        // A matched row gets no more suggestions.
        Assert.Empty(await money.GetBankMatchSuggestionsAsync(screwfix.Id));
        // Matching a row that is already matched or ignored gives the same message as a direction
        // or amount mismatch. Ignoring needs an unmatched row, and unmatching refuses a row whose
        // record was created from it.
        const string refusedMatch = "The bank row and money record must have the same direction and amount and cannot already be reconciled.";
        await Refused<InvalidOperationException>(refusedMatch, () => money.MatchBankRowAsync(screwfix.Id, record));
        await Refused<InvalidOperationException>(refusedMatch, () => money.MatchBankRowAsync(transfer.Id, record));
        await Refused<InvalidOperationException>("This bank row has already been handled.", () => money.CreateFromBankRowAsync(transfer.Id, "Other business income"));
        await Refused<InvalidOperationException>("Only an unmatched row can be ignored.", () => money.IgnoreBankRowAsync(fee.Id));
        await Refused<InvalidOperationException>("Only a row matched to an existing record can be unmatched.", () => money.UnmatchBankRowAsync(fee.Id));
        // Unmatching returns the row to Unmatched with no record, so one row needs matching again.
        await money.UnmatchBankRowAsync(screwfix.Id);
        Assert.Equal(("Unmatched", null), (await money.QueryBankRowsAsync()).Where(x => x.Id == screwfix.Id).Select(x => (x.State, x.MatchedMoneyRecordId)).Single());
        Assert.Equal(1, (await money.GetSummaryAsync(June1, June30)).BankRowsNeedMatching);

        // Previewing the same file again finds every ready row already imported. Commit therefore
        // adds none, and four rows remain.
        var again = await money.PreviewBankCsvAsync(csv, inspection.DetectedHeaderRow, mappings, SignedAmountConvention.PositiveIsMoneyIn, "Current account");
        Assert.Equal((4, 4), (again.Ready, again.PossibleDuplicates));
        Assert.Equal((0, 4), (await money.CommitBankImportAsync(again)) is var repeat ? (repeat.Imported, repeat.Duplicates) : default);
        Assert.Equal(4, (await money.QueryBankRowsAsync()).Count);

        // A stream with no preamble and separate Money In and Money Out columns imports without
        // mappings, with headings recognised by name; a filled Money Out cell gives an Out row. A
        // file with neither Amount nor Money Out is refused.
        var savings = await money.ImportBankCsvAsync(new MemoryStream("Date,Details,Money In,Money Out\n11/06/2026,INTEREST,0.42,\n12/06/2026,TRANSFER TO CURRENT,,\"1,000.00\"\n"u8.ToArray()), "Savings account");
        Assert.Equal([(0.42m, MoneyDirection.In), (1000m, MoneyDirection.Out)], (await money.QueryBankRowsAsync()).Where(x => x.BatchId == savings).OrderBy(x => x.Date).Select(x => (x.Amount, x.Direction)));
        await Refused<InvalidDataException>("Map or name columns Date, Description, and either Amount or Money In/Money Out.", () => money.ImportBankCsvAsync(new MemoryStream("Date,Details,Money In\n"u8.ToArray()), "Savings account"));
    }

    [Fact]
    public async Task VatAdjustmentsAndAccountantNotes()
    {
        using var office = await new Office().OpenAsync();
        var money = office.Money;
        const string source = "Entered in Money & Records";
        // Only the two adjustments inside the period count: 12.50 added minus 2.50 subtracted
        // gives 10, and the later 99 falls outside it. This office records no other VAT, so the
        // recorded VAT difference is also 10.
        var added = await money.AddVatAdjustmentAsync(new(2026, 6, 15), 12.50m, VatAdjustmentDirection.AddToRecordedVat, "Fuel VAT missed in May", source);
        await money.AddVatAdjustmentAsync(new(2026, 6, 20), 2.50m, VatAdjustmentDirection.SubtractFromRecordedVat, "Personal share of phone bill", source);
        await money.AddVatAdjustmentAsync(new(2026, 7, 2), 99m, VatAdjustmentDirection.AddToRecordedVat, "Next quarter", source);
        // A zero amount or a blank reason is refused with one shared message.
        await Refused<ArgumentException>("Amount and reason are required.", () => money.AddVatAdjustmentAsync(new(2026, 6, 15), 0m, VatAdjustmentDirection.AddToRecordedVat, "No amount", source));
        await Refused<ArgumentException>("Amount and reason are required.", () => money.AddVatAdjustmentAsync(new(2026, 6, 15), 5m, VatAdjustmentDirection.AddToRecordedVat, " ", source));
        var adjustments = await money.QueryVatAdjustmentsAsync();
        Assert.Equal(3, adjustments.Count);
        Assert.Equal((new DateOnly(2026, 6, 15), 12.50m, VatAdjustmentDirection.AddToRecordedVat, "Fuel VAT missed in May", source), adjustments.Where(x => x.Id == added).Select(x => (x.Date, x.Amount, x.Direction, x.Reason, x.Source)).Single());
        var summary = await money.GetSummaryAsync(June1, June30);
        Assert.Equal((10m, 10m), (summary.VatAdjustments, summary.RecordedVatDifference));

        // The amount is optional, and notes come back with the later-dated one first.
        await money.AddAccountantNoteAsync(new(2026, 6, 18), "Van bought on finance", 18000m, "Hire purchase agreement, first payment in July.", source);
        await money.AddAccountantNoteAsync(new(2026, 6, 19), "Home office", null, "Worked from home three days a week.", source);
        await Refused<ArgumentException>("Title and note are required.", () => money.AddAccountantNoteAsync(new(2026, 6, 19), "No note", 5m, "", source));
        Assert.Equal([("Home office", (decimal?)null), ("Van bought on finance", 18000m)], (await money.QueryAccountantNotesAsync()).Select(x => (x.Title, x.Amount)));
    }
}
