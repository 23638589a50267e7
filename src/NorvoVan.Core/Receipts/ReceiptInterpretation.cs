/*
 * Turns OCR text lines from a receipt into suggested supplier, date, total, VAT and reference
 * fields, each with a quality grade and the source text as evidence. Interpret trims the lines and
 * drops blank ones, then scans them with the generated regexes below. DateField and MoneyField
 * reduce the collected matches and accept a value only when all matches agree. Supplier and
 * reference come from the first fitting line and are graded only PleaseCheck or NotFound.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace NorvoVan.Core;

public sealed record SuggestedReceiptField(string? Value, SuggestedFieldQuality Quality, string? Evidence);

public sealed record ReceiptSuggestions(
    SuggestedReceiptField Supplier,
    SuggestedReceiptField Date,
    SuggestedReceiptField Total,
    SuggestedReceiptField Vat,
    SuggestedReceiptField Reference,
    string ParserVersion = "SLO-UK-1");

public static partial class UkReceiptInterpreter
{
    public static ReceiptSuggestions Interpret(ReceiptOcrResult result)
    {
        var lines = result.Lines.Select(x => x.Text.Trim()).Where(x => x.Length > 0).ToList();
        // The supplier guess is the first line containing any letter that is not just a bare label
        // word such as TOTAL.
        var supplier = lines.FirstOrDefault(x => x.Any(char.IsLetter) && !LabelOnly().IsMatch(x));
        var dates = lines.SelectMany(x => DatePattern().Matches(x).Select(m => (Evidence: m.Value, Value: ParseDate(m.Value)))).Where(x => x.Value is not null).ToList();
        var money = new List<(decimal Value, string Evidence)>();
        var vat = new List<(decimal Value, string Evidence)>();
        foreach (var line in lines)
        {
            foreach (Match match in MoneyPattern().Matches(line))
            {
                // Group 1 holds the digits without the currency marker, and thousands commas are
                // stripped, so "£1,234.50" parses as 1234.50 under invariant culture.
                if (!decimal.TryParse(match.Groups[1].Value.Replace(",", string.Empty), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)) continue;
                // A line naming both VAT and a total label, such as "TOTAL VAT 2.00", counts only
                // as a total.
                if (VatLabel().IsMatch(line) && !TotalLabel().IsMatch(line)) vat.Add((value, line));
                // Every amount on a total line is kept. "SUBTOTAL" does not match, because the
                // label needs a word boundary before TOTAL.
                if (TotalLabel().IsMatch(line)) money.Add((value, line));
            }
        }

        // The reference comes from the first line that starts with a reference label and still has
        // text after the label is removed and the ends are trimmed. For example, "INVOICE NO:
        // 4471" gives "4471", while a bare "RECEIPT" line is skipped.
        var reference = lines.Select(x => new { Line = x, Clean = ReferenceLabel().Replace(x, string.Empty).Trim(' ', ':', '#', '-') })
            .FirstOrDefault(x => ReferenceLabel().IsMatch(x.Line) && !string.IsNullOrWhiteSpace(x.Clean));
        return new ReceiptSuggestions(
            Field(supplier, supplier is null ? SuggestedFieldQuality.NotFound : SuggestedFieldQuality.PleaseCheck, supplier),
            DateField(dates), MoneyField(money), MoneyField(vat),
            Field(string.IsNullOrWhiteSpace(reference?.Clean) ? null : reference.Clean, string.IsNullOrWhiteSpace(reference?.Clean) ? SuggestedFieldQuality.NotFound : SuggestedFieldQuality.PleaseCheck, reference?.Line));
    }

    private static SuggestedReceiptField DateField(List<(string Evidence, DateOnly? Value)> values)
    {
        // Dates are compared after parsing, so the same day written in two formats counts once.
        var distinct = values.Select(x => x.Value).Distinct().ToList();
        return distinct.Count == 1
            ? Field(values[0].Value!.Value.ToString("O"), SuggestedFieldQuality.LooksGood, values[0].Evidence)
            : Field(null, values.Count == 0 ? SuggestedFieldQuality.NotFound : SuggestedFieldQuality.PleaseCheck, values.Count == 0 ? null : string.Join(" | ", values.Select(x => x.Evidence)));
    }

    private static SuggestedReceiptField MoneyField(List<(decimal Value, string Evidence)> values)
    {
        // A single distinct amount gives LooksGood with the first line as evidence, so totals
        // 12.00 and 12.00 give "12.00". Totals 12.00 and 10.00 give no value, PleaseCheck, and
        // both lines joined by " | ". An empty list gives NotFound.
        var distinct = values.Select(x => x.Value).Distinct().ToList();
        return distinct.Count == 1
            ? Field(values[0].Value.ToString("0.00", CultureInfo.InvariantCulture), SuggestedFieldQuality.LooksGood, values[0].Evidence)
            : Field(null, values.Count == 0 ? SuggestedFieldQuality.NotFound : SuggestedFieldQuality.PleaseCheck, values.Count == 0 ? null : string.Join(" | ", values.Select(x => x.Evidence)));
    }

    private static SuggestedReceiptField Field(string? value, SuggestedFieldQuality quality, string? evidence) => new(value, quality, evidence);

    private static DateOnly? ParseDate(string value)
    {
        string[] formats = ["dd/MM/yyyy", "dd/MM/yy", "dd-MM-yyyy", "dd-MM-yy", "dd MMM yyyy", "dd MMM yy"];
        // en-GB supplies the month abbreviations for the "dd MMM" forms. A regex match that fits
        // no format returns null and is dropped in Interpret.
        return DateOnly.TryParseExact(value, formats, CultureInfo.GetCultureInfo("en-GB"), DateTimeStyles.AllowWhiteSpaces, out var date) ? date : null;
    }

    [GeneratedRegex(@"\b(\d{1,2}[/-]\d{1,2}[/-](?:\d{2}|\d{4})|\d{1,2}\s+[A-Za-z]{3}\s+(?:\d{2}|\d{4}))\b", RegexOptions.IgnoreCase)] private static partial Regex DatePattern();
    [GeneratedRegex(@"(?:GBP|£)?\s*(\d+(?:,\d{3})*\.\d{2})\b", RegexOptions.IgnoreCase)] private static partial Regex MoneyPattern();
    [GeneratedRegex(@"\b(TOTAL|AMOUNT\s+DUE|BALANCE\s+DUE|CARD\s+TOTAL)\b", RegexOptions.IgnoreCase)] private static partial Regex TotalLabel();
    [GeneratedRegex(@"\b(VAT|V\.A\.T\.)\b", RegexOptions.IgnoreCase)] private static partial Regex VatLabel();
    [GeneratedRegex(@"^\s*(?:RECEIPT|REFERENCE|REF|ORDER|INVOICE)(?:\s+(?:NO|NUMBER|REFERENCE|REF))?\s*[:#-]?", RegexOptions.IgnoreCase)] private static partial Regex ReferenceLabel();
    [GeneratedRegex(@"^(TOTAL|VAT|DATE|RECEIPT)$", RegexOptions.IgnoreCase)] private static partial Regex LabelOnly();
}
