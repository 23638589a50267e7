/*
 * Turns imported text lines into an editable invoice, quote or unknown-document proposal by
 * pulling labelled values and recognisable patterns out of the text, then warns about anything
 * missing or inconsistent. Interpret trims and filters the lines once, classifies the document by
 * keywords, and then runs the local helpers Find (values after a label, optionally normalised by
 * ParseDate or ParseMoney) and FindMatch (emails, phones and postcodes found anywhere) over that
 * shared list. Each field found carries PleaseCheck quality and its source line. When several
 * distinct candidates are found, the field gets a null value and a note instead of a guess. Line
 * items are kept only when quantity times unit price equals the stated line total, and the
 * warnings report mismatches without altering any extracted value.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace NorvoVan.Core;

public static class SmartImportInterpreter
{
    private static readonly Regex EmailPattern = new(@"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The lookarounds stop a match from starting or ending inside a longer run of digits.
    /// </summary>
    private static readonly Regex PhonePattern = new(@"(?<!\d)(?:(?:\+44\s?|0)\d[\d\s()-]{8,15}\d)(?!\d)", RegexOptions.CultureInvariant);
    private static readonly Regex PostcodePattern = new(@"\b(?:GIR\s?0AA|[A-Z]{1,2}\d[A-Z\d]?\s?\d[A-Z]{2})\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex DatePattern = new(@"\b\d{1,2}[/-]\d{1,2}[/-]\d{2,4}\b|\b\d{1,2}\s+[A-Za-z]{3,9}\s+\d{2,4}\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex AmountPattern = new(@"(?:£|GBP)?\s*(\d{1,3}(?:,\d{3})*\.\d{2}|\d+\.\d{2})\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Groups are description, quantity, unit price and line total, in that order, and both prices
    /// need exactly two decimals; for example "Boiler service 2 x £45.00 £90.00" gives 2, 45.00 and
    /// 90.00.
    /// </summary>
    private static readonly Regex LinePattern = new(@"^(.+?)\s+(\d+(?:\.\d+)?)\s+(?:x\s+)?(?:£|GBP)?\s*(\d+\.\d{2})\s+(?:£|GBP)?\s*(\d+\.\d{2})$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public static SmartImportProposal Interpret(IEnumerable<string> sourceLines)
    {
        // Blank lines are removed before the 500-line cap, so the header index lookup and every
        // helper work on this filtered list.
        var lines = sourceLines.Select(x => x.Trim()).Where(x => x.Length > 0).Take(500).ToList();
        if (lines.Count == 0)
        {
            return new SmartImportProposal(SmartDocumentKind.Unknown, Empty, Empty, Empty, Empty, Empty, Empty, Empty, Empty, Empty, Empty, Empty, Empty, Array.Empty<DocumentLine>(), null, new[] { "No readable text found." });
        }

        var isInvoice = lines.Any(x => Regex.IsMatch(x, @"\b(?:tax\s+invoice|invoice)\b", RegexOptions.IgnoreCase));
        var isQuote = lines.Any(x => Regex.IsMatch(x, @"\b(?:quote|quotation|estimate)\b", RegexOptions.IgnoreCase));
        // Invoice wins when both kinds of keyword appear, so a line such as "Invoice for quote 12"
        // makes the kind Invoice.
        var kind = isInvoice ? SmartDocumentKind.Invoice : isQuote ? SmartDocumentKind.Quote : SmartDocumentKind.Unknown;

        // Unknown documents fall through to the invoice labels.
        var documentNumber = kind == SmartDocumentKind.Quote
            ? Find(@"(?:(?:quote|quotation|estimate)\s*(?:number|no\.?|#|ref(?:erence)?))")
            : Find(@"(?:invoice\s*(?:number|no\.?|#)|invoice\s*ref(?:erence)?)");
        var documentDate = kind == SmartDocumentKind.Quote
            ? Find(@"(?:(?:quote|quotation|estimate)\s*date|issue\s*date|date\s*issued)", ParseDate)
            : Find(@"(?:invoice\s*date|issue\s*date|date\s*issued)", ParseDate);
        var dueOrExpiry = kind == SmartDocumentKind.Quote
            ? Find(@"(?:valid\s*until|expiry\s*date|expires)", ParseDate)
            : Find(@"(?:due\s*date|payment\s*due|pay\s*by)", ParseDate);
        var subtotal = Find(@"(?:sub\s*total|net\s*total)", ParseMoney);
        var vat = Find(@"(?:VAT\s*(?:amount|total)?|tax\s*amount)", ParseMoney);
        var total = Find(@"(?:grand\s*total|invoice\s*total|total\s*due|amount\s*due|total)", ParseMoney);

        var clientName = Find(@"(?:customer\s*name|bill\s*to|billed\s*to|client\s*name|name)");
        var business = Find(@"(?:business\s*name|company\s*name|company)");
        if ((kind is SmartDocumentKind.Invoice or SmartDocumentKind.Quote) && clientName.Value is null)
        {
            // The header must sit alone on its line, with an optional colon, and the next
            // non-blank line is taken as the name.
            var headerIndex = lines.FindIndex(x => Regex.IsMatch(x, @"^(?:bill\s*to|billed\s*to|customer|client)\s*:?$", RegexOptions.IgnoreCase));
            if (headerIndex >= 0 && headerIndex + 1 < lines.Count)
            {
                clientName = new(lines[headerIndex + 1], SuggestedFieldQuality.PleaseCheck, lines[headerIndex + 1]);
            }
        }

        // Without an invoice or quote keyword, business and person names are guessed from the
        // shape of the lines, and only for fields that no label filled.
        if (kind == SmartDocumentKind.Unknown)
        {
            if (business.Value is null)
            {
                var likely = lines.FirstOrDefault(x => Regex.IsMatch(x, @"\b(?:Ltd|Limited|LLP|PLC)\b", RegexOptions.IgnoreCase) && !x.Contains('@'));
                if (likely is not null) business = new(likely, SuggestedFieldQuality.PleaseCheck, likely);
            }

            if (clientName.Value is null)
            {
                // Needs two space-separated words of at least three characters each, and excludes
                // the line already chosen as the business and lines containing street or document
                // words.
                bool LooksLikePersonName(string x) => x != business.Value && Regex.IsMatch(x, @"^[A-Za-z][A-Za-z' -]{2,50}\s+[A-Za-z][A-Za-z' -]{2,50}$") && !Regex.IsMatch(x, @"\b(?:Street|Road|Avenue|Lane|Invoice|Customer|Business|Company)\b", RegexOptions.IgnoreCase);
                var possible = lines.FirstOrDefault(LooksLikePersonName);
                if (possible is not null) clientName = new(possible, SuggestedFieldQuality.PleaseCheck, possible);
            }
        }
        var email = FindMatch(EmailPattern);
        var phone = FindMatch(PhonePattern);
        // Only the text after the label on the same line is captured, so a label standing alone on
        // its line yields nothing.
        var address = Find(@"(?:billing\s*address|service\s*address|address)");
        var postcode = FindMatch(PostcodePattern);

        var items = new List<DocumentLine>();
        foreach (var line in lines)
        {
            var match = LinePattern.Match(line);
            if (!match.Success) continue;
            if (!decimal.TryParse(match.Groups[2].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var qty)) continue;
            if (!decimal.TryParse(match.Groups[3].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var unit)) continue;
            if (!decimal.TryParse(match.Groups[4].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var lineTotal)) continue;
            // For example, 2 at 45.00 is kept only if the total reads 90.00, and a line total of
            // 95.00 drops the row. A zero unit price is allowed, but a zero quantity is not.
            if (qty <= 0 || unit < 0 || decimal.Round(qty * unit, 2, MidpointRounding.AwayFromZero) != lineTotal) continue;
            // Every row gets the unit "item" and VatCode.OutsideScope, because the source text
            // gives neither.
            items.Add(new(match.Groups[1].Value.Trim(), qty, "item", unit, VatCode.OutsideScope));
        }

        var warnings = new List<string>();
        if (kind is SmartDocumentKind.Invoice or SmartDocumentKind.Quote)
        {
            if (lines.Any(x => Regex.IsMatch(x, @"\bdiscount\b", RegexOptions.IgnoreCase)))
            {
                warnings.Add("A discount is mentioned. Check the discounted line prices and totals manually.");
            }
        }

        if (kind is SmartDocumentKind.Invoice or SmartDocumentKind.Quote && items.Count == 0)
        {
            warnings.Add("Line items need to be entered and checked.");
        }

        if (kind is SmartDocumentKind.Invoice or SmartDocumentKind.Quote)
        {
            if (total.Value is null || documentDate.Value is null || dueOrExpiry.Value is null || documentNumber.Value is null)
            {
                warnings.Add($"Some required {(kind == SmartDocumentKind.Quote ? "quote" : "invoice")} values are missing or unclear.");
            }
        }

        // The amounts are in ParseMoney's "0.00" form. If any of the three fields is null,
        // TryParse fails and no warning is raised; 90.00 + 18.00 against 108.00 passes, while
        // against 107.00 it warns.
        if (kind is SmartDocumentKind.Invoice or SmartDocumentKind.Quote && decimal.TryParse(subtotal.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedSubtotal) && decimal.TryParse(vat.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedVat) && decimal.TryParse(total.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedTotal))
        {
            if (decimal.Round(parsedSubtotal + parsedVat, 2, MidpointRounding.AwayFromZero) != decimal.Round(parsedTotal, 2, MidpointRounding.AwayFromZero))
            {
                warnings.Add("The extracted subtotal plus VAT does not equal the extracted total. Check the source values; Office has not changed them.");
            }
        }

        // Compares the unrounded sum of quantity times unit price with the subtotal, after
        // rounding both to two places.
        if (kind is SmartDocumentKind.Invoice or SmartDocumentKind.Quote && items.Count > 0 && decimal.TryParse(subtotal.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedLineSubtotal))
        {
            if (decimal.Round(items.Sum(x => x.Quantity * x.UnitPrice), 2, MidpointRounding.AwayFromZero) != decimal.Round(parsedLineSubtotal, 2, MidpointRounding.AwayFromZero))
            {
                warnings.Add("The extracted line values do not equal the extracted subtotal. Check every line; Office has not changed the source values.");
            }
        }

        // Keeps the whole first matching line as evidence, not a yes/no flag, and null when no
        // line matches.
        var paid = lines.FirstOrDefault(x => Regex.IsMatch(x, @"\b(?:paid\s+in\s+full|payment\s+received)\b", RegexOptions.IgnoreCase));
        return new(
            kind,
            clientName,
            business,
            email,
            phone,
            address,
            postcode,
            documentNumber,
            documentDate,
            dueOrExpiry,
            subtotal,
            vat,
            total,
            items,
            paid,
            warnings);

        // The label pattern is placed into the regex as it stands and must start the line,
        // followed by a colon, hash, dash or space. A parser result of null discards that line,
        // and case-insensitive de-duplication means a value repeated on several lines counts once.
        // Exactly one candidate gives the value, more than one gives a null value with a note, and
        // none gives Empty.
        SmartField Find(string pattern, Func<string, string?>? parse = null)
        {
            var values = lines
                .Select(line => new { line, match = Regex.Match(line, @"^\s*(?:" + pattern + @")\s*(?:[:#–-]|\s)\s*(.+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase) })
                .Where(x => x.match.Success)
                .Select(x => new { value = parse is null ? x.match.Groups[1].Value.Trim() : parse(x.match.Groups[1].Value), line = x.line })
                .Where(x => !string.IsNullOrWhiteSpace(x.value))
                .DistinctBy(x => x.value!, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return values.Count == 1 ? new(values[0].value, SuggestedFieldQuality.PleaseCheck, values[0].line) : values.Count > 1 ? new(null, SuggestedFieldQuality.PleaseCheck, "Several possible values were found.") : Empty;
        }

        SmartField FindMatch(Regex pattern)
        {
            // Every match on every line counts, so two different emails anywhere in the text make
            // the field ambiguous.
            var values = lines.SelectMany(x => pattern.Matches(x).Select(m => new { value = m.Value.Trim(), line = x })).DistinctBy(x => x.value, StringComparer.OrdinalIgnoreCase).ToList();
            return values.Count == 1 ? new(values[0].value, SuggestedFieldQuality.PleaseCheck, values[0].line) : values.Count > 1 ? new(null, SuggestedFieldQuality.PleaseCheck, "Several possible values were found.") : Empty;
        }
    }

    /// <summary>
    /// Rejects the text unless it holds exactly one date-shaped substring. Parsing uses en-GB
    /// day-first order, and the result is returned in the ISO yyyy-MM-dd form that "O" gives for
    /// DateOnly.
    /// </summary>
    internal static string? ParseDate(string raw)
    {
        var dates = DatePattern.Matches(raw).Select(x => x.Value).ToList();
        if (dates.Count != 1) return null;
        var formats = new[] { "d/M/yyyy", "dd/MM/yyyy", "d/M/yy", "dd/MM/yy", "d-M-yyyy", "dd-MM-yyyy", "d-M-yy", "dd-MM-yy", "d MMM yyyy", "dd MMM yyyy", "d MMM yy", "dd MMM yy", "d MMMM yyyy", "dd MMMM yyyy" };
        return DateOnly.TryParseExact(dates[0], formats, CultureInfo.GetCultureInfo("en-GB"), DateTimeStyles.None, out var date) ? date.ToString("O") : null;
    }

    internal static string? ParseMoney(string raw)
    {
        // Thousands separators are removed before de-duplication, so "£1,250.00" becomes
        // "1250.00". Amounts without two decimals, such as "£90", are not matched.
        var amounts = AmountPattern.Matches(raw).Select(x => x.Groups[1].Value.Replace(",", "")).Distinct().ToList();
        // Two different amounts on one line, such as "90.00 was 100.00", give null rather than a
        // choice between them.
        return amounts.Count == 1 && decimal.TryParse(amounts[0], NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value.ToString("0.00", CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// Each access builds a new NotFound field with no value and no source line.
    /// </summary>
    private static SmartField Empty => new(null, SuggestedFieldQuality.NotFound, null);
}
