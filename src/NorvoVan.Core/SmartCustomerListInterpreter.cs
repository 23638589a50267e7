/*
 * Turns pasted text lines into customer record proposals on an all-or-nothing basis. It first
 * finds a header line. If that header splits into cells, each row is read as columns; otherwise
 * each row is split around a single email address. The first problem found stops the scan, and any
 * warning discards every row already read.
 */
namespace NorvoVan.Core;

public sealed record SmartImportBatchProposal(
    IReadOnlyList<SmartCustomerRecordProposal> Customers,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// This is true only for a result holding at least two customers and no warnings, which is the
    /// shape Interpret returns on success.
    /// </summary>
    public bool IsClear => Customers.Count >= 2 && Warnings.Count == 0;
}

public static class SmartCustomerListInterpreter
{
    private static readonly System.Text.RegularExpressions.Regex Email =
        new("\\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\\.[A-Z]{2,}\\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex Phone =
        new("(?<!\\d)(?:(?:\\+44\\s?|0)\\d[\\d\\s()-]{8,15}\\d)(?!\\d)",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex Postcode =
        new("\\b(?:GIR\\s?0AA|[A-Z]{1,2}\\d[A-Z\\d]?\\s?\\d[A-Z]{2})\\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// A blank value becomes null and is marked PleaseCheck. Any other value is trimmed and marked
    /// LooksGood. Every field receives the whole row text as its evidence.
    /// </summary>
    private static SmartField Field(string? value, string evidence) =>
        new(string.IsNullOrWhiteSpace(value) ? null : value.Trim(),
            string.IsNullOrWhiteSpace(value)
                ? SuggestedFieldQuality.PleaseCheck
                : SuggestedFieldQuality.LooksGood,
            evidence);

    public static SmartImportBatchProposal Interpret(IEnumerable<string> sourceLines)
    {
        // Line numbers are assigned before blank lines are dropped, so warnings refer to the
        // original 1-based positions. At most 500 non-blank lines are read.
        var lines = sourceLines
            .Select((text, index) => (Text: text.Trim(), Line: index + 1))
            .Where(x => x.Text.Length > 0)
            .Take(500)
            .ToList();
        // The header is the first line that has a name-like word and a contact-like word but not
        // "invoice". For example, "Name | Email | Phone" qualifies.
        var header = lines.FindIndex(x =>
            System.Text.RegularExpressions.Regex.IsMatch(
                x.Text, "\\b(?:name|customer|business|company)\\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            && System.Text.RegularExpressions.Regex.IsMatch(
                x.Text, "\\b(?:email|e-mail|phone|telephone|address|postcode)\\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            && !System.Text.RegularExpressions.Regex.IsMatch(
                x.Text, "\\binvoice\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        if (header < 0)
            return new([], ["No clear customer-list header was found."]);

        // Cells are separated by a pipe, by tabs, or by two or more spaces. Empty pieces, such as
        // the one before a leading pipe, are dropped.
        var headerCells = System.Text.RegularExpressions.Regex
            .Split(lines[header].Text, "\\s*\\|\\s*|\\t+|\\s{2,}")
            .Where(x => x.Length > 0).ToArray();
        // A header with fewer than two cells, such as "Name Email" with single spaces, switches to
        // free-text parsing.
        var delimited = headerCells.Length >= 2;
        var columns = delimited ? headerCells.Select(Normalize).ToArray() : [];
        // After Normalize runs, a "Customer Name" header becomes "name", which meets the rule that
        // one name-like column is required.
        if (delimited && !columns.Any(x => x is "name" or "customer" or "business" or "company"))
            return new([], ["The customer-list columns are unclear."]);

        var customers = new List<SmartCustomerRecordProposal>();
        var warnings = new List<string>();
        // Each failed check adds a warning and breaks out of the loop, so one bad row rejects the
        // whole list.
        foreach (var row in lines.Skip(header + 1))
        {
            if (System.Text.RegularExpressions.Regex.IsMatch(
                    row.Text, "\\b(?:invoice|total|subtotal)\\b",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            { warnings.Add("The list appears to contain another document type."); break; }
            string? name = null, business = null, email = null,
                    phone = null, address = null, postcode = null;
            if (delimited)
            {
                // Outer pipes are removed before splitting, and empty cells are kept here, so "Bob
                // |  | x" still yields three cells.
                var cells = System.Text.RegularExpressions.Regex.Split(
                    System.Text.RegularExpressions.Regex.Replace(row.Text, "^\\|\\s*|\\s*\\|$", string.Empty),
                    "\\s*\\|\\s*|\\t+|\\s{2,}");
                // A value containing two spaces splits into an extra cell. For example, "12  High
                // St" produces a mismatch.
                if (cells.Length != columns.Length)
                {
                    warnings.Add($"Row {row.Line} does not match the list columns.");
                    break;
                }
                // Columns with no matching case are ignored. If two columns map to the same field,
                // the later one wins.
                for (var i = 0; i < columns.Length; i++)
                {
                    var value = cells[i].Trim();
                    switch (columns[i])
                    {
                        case "name" or "customer": name = value; break;
                        case "business" or "company": business = value; break;
                        case "email" or "e-mail": email = value; break;
                        case "phone" or "telephone": phone = value; break;
                        case "address": address = value; break;
                        case "postcode" or "post code": postcode = value; break;
                    }
                }
            }
            else
            {
                // Free-text rows need exactly one email, and that email marks the boundary between
                // the name and the other details.
                var emails = Email.Matches(row.Text);
                if (emails.Count != 1)
                {
                    warnings.Add($"Row {row.Line} has no clear email boundary.");
                    break;
                }
                email = emails[0].Value;
                var left = row.Text[..emails[0].Index].Trim();
                var rest = row.Text[(emails[0].Index + emails[0].Length)..].Trim();
                // The text before the email must be 1–80 characters and at most six words. It must
                // not contain request words and must start with a letter followed by at least one
                // allowed character.
                if (left.Length == 0 || left.Length > 80
                    || left.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 6
                    || System.Text.RegularExpressions.Regex.IsMatch(left,
                        "\\b(?:please|contact|email|send|invoice|regarding|about|at|for)\\b",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                    || !System.Text.RegularExpressions.Regex.IsMatch(left,
                        "^[\\p{L}][\\p{L}\\p{M}0-9 &'.,()-]+$"))
                {
                    warnings.Add($"Row {row.Line} has no clear name.");
                    break;
                }
                // A company suffix such as Ltd makes the text a business name; otherwise it is
                // treated as a person's name.
                if (System.Text.RegularExpressions.Regex.IsMatch(left,
                        "\\b(?:Ltd|Limited|LLP|PLC)\\b",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    business = left;
                else name = left;
                var phones = Phone.Matches(rest);
                var postcodes = Postcode.Matches(rest);
                if (phones.Count > 1 || postcodes.Count > 1)
                {
                    warnings.Add($"Row {row.Line} has several contact values.");
                    break;
                }
                // Matched values are cut out of the text after the email. For "01234 567890 High
                // St AB1 2CD", the phone and postcode are removed, leaving "High St" as the
                // address.
                if (phones.Count == 1) { phone = phones[0].Value; rest = rest.Replace(phone, "").Trim(); }
                if (postcodes.Count == 1) { postcode = postcodes[0].Value; rest = rest.Replace(postcode, "").Trim(); }
                address = rest.Length == 0 ? null : rest;
            }
            if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(business))
            { warnings.Add($"Row {row.Line} has no clear customer name."); break; }
            // Mainly affects column rows, because an empty email cell is an empty string, not
            // null, so it fails the match.
            if (email is not null && !Email.IsMatch(email))
            { warnings.Add($"Row {row.Line} has an unclear email address."); break; }
            customers.Add(new SmartCustomerRecordProposal(
                row.Line, Field(name, row.Text), Field(business, row.Text),
                Field(email, row.Text), Field(phone, row.Text),
                Field(address, row.Text), Field(postcode, row.Text)));
        }
        // A single row is rejected too, even if it is valid.
        if (customers.Count < 2)
            warnings.Add("At least two clearly separated customer rows are needed.");
        return warnings.Count == 0
            ? new(customers, [])
            : new([], warnings);
    }

    /// <summary>
    /// Lowercases the text, collapses whitespace, and maps known synonyms to the column keys used
    /// in Interpret. Any other text is returned in its normalised form.
    /// </summary>
    private static string Normalize(string value)
    {
        var normalised = System.Text.RegularExpressions.Regex
            .Replace(value.Trim().ToLowerInvariant(), "\\s+", " ");
        return normalised switch
        {
            "customer name" or "contact name" or "person name" => "name",
            "business name" => "business",
            "company name" => "company",
            "email address" or "e-mail address" => "email",
            "phone number" or "contact number" or "telephone number" => "phone",
            "postal address" => "address",
            "post code" or "zip code" => "postcode",
            _ => normalised
        };
    }
}
