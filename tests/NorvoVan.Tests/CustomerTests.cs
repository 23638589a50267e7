/*
 * Each test drives CustomerService, and some also drive CustomerImportService, against a fresh
 * Workspace whose paths, keys and settable clock are shared by every service built from it. The
 * first test follows one business and one individual from creation through updates, notes,
 * contacts, suppression, follow-ups, filters, search and archiving. The second covers duplicate
 * detection, and the third covers CSV and XLSX import through inspect, preview, mapping
 * suggestion, review and commit. The last checks that review, follow-up and duplicate items reach
 * the dashboard built by MainBrain. WriteWorkbook builds the minimal spreadsheet the XLSX import
 * reads.
 */
using System.IO.Compression;
using System.Text;
using NorvoVan.Core;
using NorvoVan.Infrastructure;
using Xunit;

namespace NorvoVan.Tests;

public class CustomerTests
{
    /// <summary>
    /// The postcode is deliberately lower case; the lifecycle test expects it to be stored upper
    /// case. Callers override the name or email to probe duplicate matching.
    /// </summary>
    static CustomerDraft Business(string name = "Smith & Sons Ltd", string? email = "office@smithandsons.co.uk") =>
        new(AccountKind.Business, name, "Smith and Sons Limited", Email: email, Phone: "020 7946 0958", Website: "www.smithandsons.co.uk",
            AddressLine1: "1 High Street", Town: "Leeds", Postcode: "ls1 4ap", Notes: "Met at the trade fair", Relationship: RelationshipState.Customer, Pipeline: PipelineState.Won);

    /// <summary>
    /// Every count goes through both QueryAsync and CountAsync with the same query and asserts that
    /// they agree, so the two paths cannot drift apart unnoticed.
    /// </summary>
    async Task<int> Count(CustomerService s, string? search = null, string filter = "All", PipelineState? pipeline = null)
    {
        var rows = await s.QueryAsync(new CustomerQuery(search, filter, pipeline));
        Assert.Equal(rows.Count, await s.CountAsync(new CustomerQuery(search, filter, pipeline)));
        return rows.Count;
    }

    [Fact]
    public async Task CustomerRecordIsKeptThroughItsWholeLife()
    {
        using var w = await new Workspace().OpenAsync();
        var s = new CustomerService(w.Paths, w.Keys, w.Clock);
        var business = await s.CreateAsync(Business());
        var person = await s.CreateAsync(new CustomerDraft(AccountKind.Individual, "Jane Smith", null, Email: "jane@example.com", Phone: "07700 900123", PreferredContact: PreferredContactMethod.Phone));

        // Moves the shared clock forward one minute so the updates below happen at a later clock
        // time than the creates.
        w.Clock.UtcNow = w.Clock.UtcNow.AddMinutes(1);
        // The update passes Notes = null, yet the original note is still expected afterwards
        // (checked below), so a null note in an update does not delete existing notes.
        await s.UpdateAsync(business, Business() with { Phone = "0113 496 0000", Town = "Bradford", Notes = null });
        await s.UpdateAsync(person, new CustomerDraft(AccountKind.Individual, "Jane Brown", null, Email: "jane@example.com", Phone: "07700 900123", PreferredContact: PreferredContactMethod.Phone));
        var detail = (await s.GetAsync(business))!;
        Assert.Equal((AccountKind.Business, "Smith & Sons Ltd", "Smith and Sons Limited", RelationshipState.Customer, PipelineState.Won), (detail.Kind, detail.DisplayName, detail.LegalName, detail.Relationship, detail.Pipeline));
        Assert.Equal(("1 High Street", "Bradford", "LS1 4AP", "www.smithandsons.co.uk"), (detail.AddressLine1, detail.Town, detail.Postcode, detail.Website));
        // The changed phone replaces the old one while the email is kept, leaving exactly two
        // contact methods.
        Assert.Equal(new[] { "0113 496 0000", "office@smithandsons.co.uk" }, detail.ContactMethods.Select(x => x.DisplayValue).Order());
        Assert.Equal("Met at the trade fair", Assert.Single(detail.Notes).Text);
        var jane = (await s.GetAsync(person))!;
        // Relationship and pipeline were never given for the individual, so the test expects the
        // Prospect and New defaults.
        Assert.Equal(("Jane Brown", AccountKind.Individual, PreferredContactMethod.Phone, RelationshipState.Prospect, PipelineState.New), (jane.DisplayName, jane.Kind, jane.PreferredContact, jane.Relationship, jane.Pipeline));
        // An individual gets one contact of its own, and that contact's display name follows the
        // rename.
        Assert.Equal("Jane Brown", Assert.Single(await s.GetContactsAsync(person)).DisplayName);

        await s.AddNoteAsync(person, " Wants a quote in spring ");
        var note = Assert.Single((await s.GetAsync(person))!.Notes);
        await s.EditNoteAsync(person, note.Id, "Wants a quote in May");
        Assert.Equal("Wants a quote in May", Assert.Single((await s.GetAsync(person))!.Notes).Text);
        // The note id belongs to the individual, so looking it up under the business must fail
        // with KeyNotFoundException: notes are found only under their owning customer.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => s.EditNoteAsync(business, note.Id, "not this customer's note"));

        var contact = await s.AddContactAsync(business, "Tom", "Smith", "tom@smithandsons.co.uk", "07700 900456");
        // Replaces the contact under the same id with new names and a new email; the stored
        // contact must then show the combined display name.
        await s.UpdateContactAsync(business, new BusinessContact(contact, "Thomas", "Smith", "", "thomas@smithandsons.co.uk", "07700 900456"));
        var stored = Assert.Single(await s.GetContactsAsync(business));
        Assert.Equal(("Thomas Smith", "thomas@smithandsons.co.uk", "07700 900456"), (stored.DisplayName, stored.Email, stored.Phone));
        // Searching "thomas" finds the business, so search covers names of a customer's contacts.
        Assert.Equal(1, await Count(s, "thomas"));
        await s.RemoveContactAsync(business, contact);
        Assert.Empty(await s.GetContactsAsync(business));

        await s.SetDoNotContactAsync(person, true, "Customer asked by phone");
        jane = (await s.GetAsync(person))!;
        // Setting do-not-contact stores the reason and also moves the pipeline to DoNotContact.
        Assert.Equal((true, "Customer asked by phone", PipelineState.DoNotContact), (jane.DoNotContact, jane.SuppressionReason, jane.Pipeline));
        Assert.Equal(1, await Count(s, filter: "Do Not Contact"));
        await s.SetDoNotContactAsync(person, false, null);
        Assert.False((await s.GetAsync(person))!.DoNotContact);
        Assert.Equal(0, await Count(s, filter: "Do Not Contact"));

        await s.SetFollowUpAsync(person, new DateOnly(2026, 6, 1));
        Assert.Equal(new DateOnly(2026, 6, 1), (await s.GetAsync(person))!.FollowUpOn);
        Assert.Equal(person, Assert.Single(await s.QueryAsync(new CustomerQuery(Filter: "Follow-up Due"))).Id);
        await s.SetFollowUpAsync(person, new DateOnly(2026, 7, 1));
        Assert.Equal(0, await Count(s, filter: "Follow-up Due"));

        Assert.Equal(person, Assert.Single(await s.QueryAsync(new CustomerQuery(Filter: "Prospects"))).Id);
        Assert.Equal(business, Assert.Single(await s.QueryAsync(new CustomerQuery(Filter: "Customers"))).Id);
        Assert.Equal(business, Assert.Single(await s.QueryAsync(new CustomerQuery(Pipeline: PipelineState.Won))).Id);
        // Each search must hit exactly one record. "smith and" matches the legal name, and
        // "07700900" matches a phone stored with a space. "ls1 4" matches the upper-cased
        // postcode, "bradford" matches the updated town, and "smithandsons" and "office" match
        // website or email text.
        foreach (var (search, expected) in new[] { ("smith and", business), ("jane b", person), ("07700900", person), ("0113 496", business), ("ls1 4", business), ("bradford", business), ("smithandsons", business), ("office", business) })
            Assert.Equal(expected, Assert.Single(await s.QueryAsync(new CustomerQuery(search))).Id);
        // The old name of the renamed individual must no longer match anything.
        Assert.Equal(0, await Count(s, "Jane Smith"));

        await s.ArchiveAsync(business, true);
        Assert.True((await s.GetAsync(business))!.IsArchived);
        // An archived record drops out of the default list but appears under "Archived". The next
        // line shows it is also excluded from the "Customers" filter even when the search text
        // matches.
        Assert.Equal((1, 1), (await Count(s), await Count(s, filter: "Archived")));
        Assert.Equal(0, await Count(s, "smith", "Customers"));
        await s.ArchiveAsync(business, false);
        Assert.Equal((2, 0), (await Count(s), await Count(s, filter: "Archived")));
        // Restoring from the archive writes a "Record restored" activity entry.
        Assert.Contains("Record restored", (await s.GetAsync(business))!.Activity);

        // A display name of only whitespace counts as missing and is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => s.CreateAsync(new CustomerDraft(AccountKind.Business, " ", null)));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => s.UpdateAsync(Guid.NewGuid(), Business()));
        Assert.Null(await s.GetAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task DuplicatesAreFoundByCanonicalContactValuesThenByNameAndPostcode()
    {
        using var w = await new Workspace().OpenAsync();
        var s = new CustomerService(w.Paths, w.Keys, w.Clock);
        var existing = await s.CreateAsync(Business());

        // The email differs only in case and surrounding spaces, yet it must be an exact duplicate
        // with the single reason code EXACT_EMAIL, even though the kind and name differ.
        var byEmail = (await s.FindDuplicateAsync(new CustomerDraft(AccountKind.Individual, "Someone Else", null, Email: "  Office@SmithAndSons.co.uk ")))!;
        Assert.Equal((existing, DuplicateConfidence.ExactDuplicate), (byEmail.ExistingId, byEmail.Confidence));
        Assert.Equal(["EXACT_EMAIL"], byEmail.ReasonCodes);
        Assert.Equal(DuplicateConfidence.ExactDuplicate, (await s.FindDuplicateAsync(new CustomerDraft(AccountKind.Business, "Other", null, Phone: "+44 20 7946 0958")))!.Confidence);
        Assert.Equal(DuplicateConfidence.ExactDuplicate, (await s.FindDuplicateAsync(new CustomerDraft(AccountKind.Business, "Other", null, Website: "https://smithandsons.co.uk/contact")))!.Confidence);
        // With no shared contact value, a name that differs only in case, punctuation and "&"
        // versus "and", plus the same postcode written without a space, rates LikelyDuplicate.
        var byName = (await s.FindDuplicateAsync(new CustomerDraft(AccountKind.Business, "SMITH AND SONS, LTD.", null, Postcode: "LS14AP")))!;
        Assert.Equal((existing, DuplicateConfidence.LikelyDuplicate), (byName.ExistingId, byName.Confidence));
        // The name alone, without a postcode, only reaches PossibleDuplicate.
        Assert.Equal(DuplicateConfidence.PossibleDuplicate, (await s.FindDuplicateAsync(new CustomerDraft(AccountKind.Business, "Smith and Sons Ltd", null)))!.Confidence);

        // Here the name matches exactly, but the email and postcode both differ, and the test
        // expects NotDuplicate with an empty id. Conflicting contact details outweigh an identical
        // name.
        var unrelated = (await s.FindDuplicateAsync(new CustomerDraft(AccountKind.Business, "Smith & Sons Ltd", null, Email: "hello@brown.example", Postcode: "M1 1AE")))!;
        Assert.Equal((Guid.Empty, DuplicateConfidence.NotDuplicate), (unrelated.ExistingId, unrelated.Confidence));
    }

    [Fact]
    public async Task CustomerFilesImportFromCsvAndExcelAfterReview()
    {
        using var w = await new Workspace().OpenAsync();
        var s = new CustomerService(w.Paths, w.Keys, w.Clock);
        var imports = new CustomerImportService(w.Paths, w.Keys, w.Clock, s);
        var existing = await s.CreateAsync(Business());
        var csv = Path.Combine(w.Paths.Root, "customers.csv");
        // Six lines: a title row, the header, a row whose quoted name contains a comma, a row
        // whose email differs from the existing one only in case, an all-empty row, and a row with
        // an invalid email. The notes cell escapes quotes by doubling them.
        await File.WriteAllTextAsync(csv, "Our customer list,,,,\r\nName,Email,Phone,Postcode,Notes\r\n\"Brown, Anne\",anne@brown.example,07700 900111,M1 1AE,\"Likes \"\"early\"\" visits\"\r\nSmith and Sons,OFFICE@smithandsons.co.uk,,,\r\n,,,,\r\nCarl Dee,not-an-email,,,\r\n");

        var book = await imports.InspectAsync(csv);
        // Inspection reports the file type and estimates the row count as the six physical lines.
        Assert.Equal(("CSV", 6), (book.SourceType, Assert.Single(book.Sheets).EstimatedRows));
        var preview = await imports.PreviewAsync(csv);
        // The header is found on the second line (index 1), past the title row. Only three data
        // rows remain because the all-empty row is dropped.
        Assert.Equal((1, 3), (preview.HeaderRow, preview.Rows.Count));
        var mappings = imports.SuggestMappings(preview);
        Assert.Equal(new[] { "DisplayName", "Email", "Phone", "Postcode", "Notes" }, mappings.Select(x => x.TargetField));
        var review = await imports.ReviewAsync(preview, mappings);
        Assert.Equal(new[] { 3, 4, 6 }, review.Select(x => x.SourceRow));
        Assert.Equal(("", DuplicateConfidence.NotDuplicate, DuplicateDecision.ImportSeparately), (review[0].Warning, review[0].DuplicateConfidence, review[0].Decision));
        // The exact email match is not resolved automatically: its decision starts as NeedsReview
        // and carries the existing record's id.
        Assert.Equal((DuplicateConfidence.ExactDuplicate, existing, DuplicateDecision.NeedsReview), (review[1].DuplicateConfidence, review[1].ExistingId, review[1].Decision));
        Assert.Equal("Invalid email format", review[2].Warning);

        var appMappings = mappings.Select(x => new ImportMapping(x.ColumnKey, x.TargetField)).ToList();
        // Clearing the DisplayName mapping makes commit throw, so a name column is required.
        await Assert.ThrowsAsync<InvalidOperationException>(() => imports.CommitAsync(preview, appMappings.Select(x => x.TargetField == "DisplayName" ? x with { TargetField = null! } : x).ToList()));
        // Row 4 is merged into the existing record and row 6 skipped, and row 3 keeps its
        // suggested ImportSeparately. That gives read 3, created 1, merged 1, skipped 1 and none
        // left for review.
        var result = await imports.CommitAsync(preview, appMappings, review.Select(x => new ImportDecision(x.SourceRow, x.SourceRow switch { 4 => DuplicateDecision.MergeIntoExisting, 6 => DuplicateDecision.Skip, _ => x.Decision }, x.ExistingId)).ToList());
        Assert.Equal((3, 1, 1, 1, 0), (result.Read, result.Created, result.Merged, result.Skipped, result.NeedsReview));
        var anne = Assert.Single(await s.QueryAsync(new CustomerQuery("anne")));
        Assert.Equal(("Brown, Anne", "anne@brown.example", "07700 900111", false), (anne.Name, anne.Email, anne.Phone, anne.NeedsReview));
        // The CSV's doubled quotes come back as single quotes in the stored note.
        Assert.Equal("Likes \"early\" visits", Assert.Single((await s.GetAsync(anne.Id))!.Notes).Text);
        Assert.Equal(0, await Count(s, "carl"));
        // The existing record already had an email and a phone. Merging a row with the same email
        // still leaves two contact methods, so no duplicate email is added.
        Assert.Equal(2, (await s.GetAsync(existing))!.ContactMethods.Count);

        var xlsx = Path.Combine(w.Paths.Root, "customers.xlsx");
        // Three rows under split name columns: a new person, a row whose email matches the record
        // just imported, and a row with only a town.
        WriteWorkbook(xlsx, "Leads", ["First name", "Surname", "Email", "Town"], ["Dan", "Evans", "dan@evans.example", "York"], ["Jane", "Brown", "anne@brown.example", "Hull"], ["", "", "", "Leeds"]);
        Assert.Equal(("XLSX", "Leads"), ((await imports.InspectAsync(xlsx)).SourceType, (await imports.InspectAsync(xlsx)).Sheets[0].Name));
        var sheet = await imports.PreviewAsync(xlsx, "Leads");
        var sheetMappings = imports.SuggestMappings(sheet).Select(x => new ImportMapping(x.ColumnKey, x.TargetField)).ToList();
        // "First name" and "Surname" are suggested as FirstName and LastName rather than a single
        // display name.
        Assert.Equal(new[] { "FirstName", "LastName", "Email", "Town" }, sheetMappings.Select(x => x.TargetField));
        var sheetReview = await imports.ReviewAsync(sheet, sheetMappings);
        // The second row has a different name but the same email as the CSV import, so it is
        // flagged as an exact duplicate of that record.
        Assert.Equal((DuplicateConfidence.ExactDuplicate, anne.Id), (sheetReview[1].DuplicateConfidence, sheetReview[1].ExistingId));
        var imported = await imports.CommitAsync(sheet, sheetMappings, sheetReview.Select(x => new ImportDecision(x.SourceRow, x.Decision, x.ExistingId)).ToList());
        // With the suggested decisions left unchanged: three rows read, two created, one skipped,
        // and two left needing review.
        Assert.Equal((3, 2, 1, 2), (imported.Read, imported.Created, imported.Skipped, imported.NeedsReview));
        // The row with no name still produces a record, under the placeholder name "Unnamed
        // record" and flagged NeedsReview.
        Assert.True(Assert.Single(await s.QueryAsync(new CustomerQuery("Unnamed record"))).NeedsReview);
        var dan = Assert.Single(await s.QueryAsync(new CustomerQuery("york")));
        // First and last name are joined into the display name, and an imported person defaults to
        // Individual and Prospect.
        Assert.Equal(("Dan Evans", AccountKind.Individual, RelationshipState.Prospect), (dan.Name, dan.Kind, dan.Relationship));
        Assert.Equal("Dan Evans", Assert.Single(await s.GetContactsAsync(dan.Id)).DisplayName);
        // Previewing with no sheet name still reads the single sheet, and committing with no
        // decisions list still reads all three rows.
        Assert.Equal(3, (await imports.CommitAsync(await imports.PreviewAsync(xlsx), sheetMappings)).Read);
        // Naming a sheet the workbook does not contain throws InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => imports.PreviewAsync(xlsx, "Missing"));
        await File.WriteAllTextAsync(csv + ".txt", "Name\nA\n");
        // A .txt extension is refused at inspection even though the content is CSV.
        await Assert.ThrowsAsync<NotSupportedException>(() => imports.InspectAsync(csv + ".txt"));
    }

    [Fact]
    public async Task CustomersNeedingReviewOrFollowUpReachTheDashboard()
    {
        using var w = await new Workspace().OpenAsync();
        var s = new CustomerService(w.Paths, w.Keys, w.Clock);
        var imports = new CustomerImportService(w.Paths, w.Keys, w.Clock, s);
        // The dashboard reads customer state through the same CustomerService instance that the
        // records are written with.
        var brain = new MainBrain(w.Repository, w.Clock, new NullPerformanceRecorder(), null, s);
        var lead = await s.CreateAsync(new CustomerDraft(AccountKind.Individual, "Lena Lead", null, FollowUpOn: new DateOnly(2026, 6, 1)));
        await s.CreateAsync(new CustomerDraft(AccountKind.Individual, "Later Lead", null, FollowUpOn: new DateOnly(2026, 7, 1)));
        // This record is due on the same day as the first, but it is marked do-not-contact; the
        // expected dashboard items below leave it out.
        await s.CreateAsync(new CustomerDraft(AccountKind.Individual, "Quiet Lead", null, FollowUpOn: new DateOnly(2026, 6, 1), DoNotContact: true));
        var csv = Path.Combine(w.Paths.Root, "leads.csv");
        // "call me" is not a usable phone, so that row should import flagged for review. The
        // second row repeats an existing name, which should raise a possible-duplicate item.
        await File.WriteAllTextAsync(csv, "Name,Phone\nRita Review,call me\nLena Lead,\n");
        var preview = await imports.PreviewAsync(csv);
        await imports.CommitAsync(preview, imports.SuggestMappings(preview));

        // Only items from the customers-leads source are checked, so other departments' items do
        // not affect the counts.
        var needs = (await brain.ProjectDashboardAsync()).NeedsYou.Where(x => x.SourceDepartmentId == "customers-leads").ToList();
        // Three items are expected: one follow-up (the July lead is not yet due and the suppressed
        // lead is excluded), one record needing review, and one possible duplicate.
        Assert.Equal(new[] { "Customer follow-up is due", "Customer record needs review", "Possible duplicate customer" }, needs.Select(x => x.Title).Order());
        // The follow-up message includes the customer name and the due date written day first.
        Assert.Contains("Lena Lead · due 01/06/2026", needs.Single(x => x.Title == "Customer follow-up is due").Message);
        // The duplicate item points at the existing record that the imported row resembles.
        Assert.Equal(lead, needs.Single(x => x.Title == "Possible duplicate customer").EntityId);
        var rita = needs.Single(x => x.Title == "Customer record needs review").EntityId!.Value;

        Assert.Equal(rita, Assert.Single(await s.QueryAsync(new CustomerQuery(Filter: "Needs Review"))).Id);
        await s.ResolveReviewAsync(rita);
        await s.SetFollowUpAsync(lead, null);
        Assert.False((await s.GetAsync(rita))!.NeedsReview);
        // Resolving the review and clearing the follow-up remove those two items, and the
        // duplicate item stays.
        Assert.Equal(["Possible duplicate customer"], (await brain.ProjectDashboardAsync()).NeedsYou.Where(x => x.SourceDepartmentId == "customers-leads").Select(x => x.Title));
    }

    /// <summary>A minimal .xlsx: one worksheet of inline strings.</summary>
    internal static void WriteWorkbook(string path, string sheet, params string[][] rows)
    {
        // The workbook is written straight into a new zip archive. All entries are created before
        // the archive is disposed, because a Create-mode archive has to be written in one pass.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Each part is written as UTF-8 without a byte-order mark, and each entry stream is
        // disposed before the next entry is created.
        void Put(string name, string xml) { using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)); writer.Write(xml); }
        const string ns = "http://schemas.openxmlformats.org/", rel = ns + "officeDocument/2006/relationships";
        // Registers content types for the workbook and its single worksheet part; the other parts
        // fall back to the .rels and .xml defaults.
        Put("[Content_Types].xml", $"<?xml version=\"1.0\"?><Types xmlns=\"{ns}package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
        // The package relationships point the reader at xl/workbook.xml as the main document.
        Put("_rels/.rels", $"<?xml version=\"1.0\"?><Relationships xmlns=\"{ns}package/2006/relationships\"><Relationship Id=\"r1\" Type=\"{rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        // The workbook lists one sheet under the given name, linked by relationship id r1.
        Put("xl/workbook.xml", $"<?xml version=\"1.0\"?><workbook xmlns=\"{ns}spreadsheetml/2006/main\" xmlns:r=\"{rel}\"><sheets><sheet name=\"{sheet}\" sheetId=\"1\" r:id=\"r1\"/></sheets></workbook>");
        // r1 resolves to worksheets/sheet1.xml, relative to the xl folder.
        Put("xl/_rels/workbook.xml.rels", $"<?xml version=\"1.0\"?><Relationships xmlns=\"{ns}package/2006/relationships\"><Relationship Id=\"r1\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
        // Rows are numbered from 1, and cell references come from 'A' plus the column index, so
        // each column is a single letter. Values are written as inline strings, which avoids a
        // shared-strings part, and are XML-escaped so characters such as & survive.
        var data = string.Concat(rows.Select((r, i) => $"<row r=\"{i + 1}\">" + string.Concat(r.Select((v, j) => $"<c r=\"{(char)('A' + j)}{i + 1}\" t=\"inlineStr\"><is><t>{System.Security.SecurityElement.Escape(v)}</t></is></c>")) + "</row>"));
        Put("xl/worksheets/sheet1.xml", $"<?xml version=\"1.0\"?><worksheet xmlns=\"{ns}spreadsheetml/2006/main\"><sheetData>{data}</sheetData></worksheet>");
    }
}
