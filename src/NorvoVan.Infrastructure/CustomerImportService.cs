/*
 * Imports customer records from CSV or XLSX files in stages: inspect the sheets, preview a slice
 * under a detected header, suggest column-to-field mappings, review drafted rows, then commit.
 * Preview fixes the header row, sheet, column ordinals and column keys that review and commit rely
 * on, so those calls need the preview of the same file. Commit reads the whole source file again
 * and rebuilds every draft rather than using the preview rows. It writes the batch, mappings,
 * source rows, duplicate candidates, customer changes and an audit entry in one SQLite
 * transaction.
 */
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ExcelDataReader;
using Microsoft.Data.Sqlite;
using NorvoVan.Core; namespace NorvoVan.Infrastructure;

public sealed class CustomerImportService
{
    private readonly LocalPaths paths;
    private readonly IWorkspaceKeyProvider keys;
    private readonly IClock clock;
    private readonly CustomerService customers;

    public CustomerImportService(LocalPaths paths, IWorkspaceKeyProvider keys, IClock clock, CustomerService customers)
    {
        this.paths = paths;
        this.keys = keys;
        this.clock = clock;
        this.customers = customers;
    }

    /// <summary>
    /// Each read of this property builds a new engine; CommitAsync reads it once to open its
    /// connection.
    /// </summary>
    private EncryptedDatabaseEngine Database { get => new(paths, keys, clock); }

    /// <summary>
    /// Keys are matched against headings after NormalizeHeading, so "  Business   Name " becomes
    /// "business name" and maps to DisplayName. The values are the field names that ToDraft reads.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["name"] = "DisplayName", ["customer"] = "DisplayName", ["customer name"] = "DisplayName",
        ["business"] = "DisplayName", ["business name"] = "DisplayName", ["company"] = "DisplayName",
        ["first name"] = "FirstName", ["firstname"] = "FirstName", ["last name"] = "LastName", ["surname"] = "LastName",
        ["email"] = "Email", ["email address"] = "Email", ["phone"] = "Phone", ["telephone"] = "Phone", ["mobile"] = "Phone",
        ["website"] = "Website", ["web site"] = "Website", ["url"] = "Website",
        ["address"] = "AddressLine1", ["address 1"] = "AddressLine1", ["address line 1"] = "AddressLine1",
        ["address 2"] = "AddressLine2", ["town"] = "Town", ["city"] = "Town", ["county"] = "County",
        ["postcode"] = "Postcode", ["post code"] = "Postcode", ["zip"] = "Postcode",
        ["notes"] = "Notes", ["note"] = "Notes", ["status"] = "Relationship", ["relationship"] = "Relationship",
        ["pipeline"] = "Pipeline", ["do not contact"] = "DoNotContact", ["follow up"] = "FollowUp", ["follow-up"] = "FollowUp", ["follow up date"] = "FollowUp"
    };

    /// <summary>
    /// Row counts include header and blank rows. A CSV file is reported as a single sheet named
    /// "CSV".
    /// </summary>
    public async Task<ImportWorkbook> InspectAsync(string path, CancellationToken ct = default)
    {
        EnsureExtension(path);
        var sheets = new List<ImportSheet>();
        if (Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase))
        {
            var rows = await ReadCsvAsync(path, ct);
            sheets.Add(new("CSV", rows.Count));
        }
        else
        {
            // ExcelDataReader needs the code page encodings registered before it creates a reader
            // on .NET Core.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            await using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = ExcelReaderFactory.CreateReader(stream);
            // NextResult moves to the next worksheet, so the do/while counts every sheet,
            // including the first.
            do { var count = 0; while (reader.Read()) { ct.ThrowIfCancellationRequested(); count++; } sheets.Add(new(reader.Name, count)); } while (reader.NextResult());
        }
        return new(path, Path.GetExtension(path).TrimStart('.').ToUpperInvariant(), sheets);
    }

    public async Task<ImportPreview> PreviewAsync(string path, string? sheet = null, int? headerRow = null, int limit = 100, CancellationToken ct = default)
    {
        EnsureExtension(path);
        var raw = Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase)
            ? await ReadCsvAsync(path, ct)
            : await ReadExcelAsync(path, sheet, ct);
        if (raw.Count == 0) throw new InvalidDataException("The selected sheet is empty.");
        // The header row is a zero-based index into the raw rows; when none is given, DetectHeader
        // chooses one.
        int header = headerRow ?? DetectHeader(raw);
        if (header < 0 || header >= raw.Count) throw new ArgumentOutOfRangeException(nameof(headerRow));
        // The width is the widest row among the header and the next 99 rows, so extra data cells
        // still get columns. A 3-cell header with a 5-cell data row yields "Column 4" and "Column
        // 5".
        int width = raw.Skip(header).Take(100).Select(x => x.Count).DefaultIfEmpty(0).Max();
        var rawHeading = Enumerable.Range(0, width).Select(i => i < raw[header].Count && !string.IsNullOrWhiteSpace(raw[header][i])
            ? raw[header][i].Trim() : $"Column {i + 1}").ToArray();
        var duplicates = new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
        // Keys append a running count per heading, compared ignoring case, so columns "Phone" and
        // "phone" become "Phone#1" and "phone#2". Mappings refer to columns by these keys.
        var columns = rawHeading.Select((x,i) => { duplicates[x]=duplicates.GetValueOrDefault(x)+1; return new ImportColumn(i,x,$"{x}#{duplicates[x]}"); }).ToList();
        // SourceRow is taken before skipping, so it is the one-based row number in the file. Rows
        // with only blank cells are dropped, and the limit is clamped to 1–1000, so a limit of 0
        // shows one row.
        var rows = raw.Select((x,i)=>new ImportRow(i+1,x)).Skip(header+1).Where(x => x.Values.Any(v => !string.IsNullOrWhiteSpace(v))).Take(Math.Clamp(limit,1,1000)).ToList();
        // The SHA-256 of the file bytes is carried in the preview and stored on the import batch
        // at commit.
        await using var hashStream = File.OpenRead(path); var hash = Convert.ToHexString(await SHA256.HashDataAsync(hashStream, ct));
        // For an XLSX file with no sheet chosen, Sheet stays null, and ReadExcelAsync then reads
        // the first worksheet again during commit.
        return new(path, Path.GetExtension(path).TrimStart('.').ToUpperInvariant(), sheet ?? (Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase) ? "CSV" : null!), header, columns, rows, hash);
    }

    /// <summary>
    /// Every mapping is marked as suggested; headings with no alias get a null target and are
    /// ignored by review and commit.
    /// </summary>
    public IReadOnlyList<ImportMapping> SuggestMappings(ImportPreview preview) => preview.Columns.Select(c => new ImportMapping(c.Key, Aliases.GetValueOrDefault(NormalizeHeading(c.Heading)), true)).ToList();

    public async Task<IReadOnlyList<ImportReviewRow>> ReviewAsync(ImportPreview preview, IReadOnlyList<ImportMapping> mappings, CancellationToken ct = default)
    {
        // Column keys must be unique across the mappings, or ToDictionary throws.
        var map = mappings.Where(x=>x.TargetField!=null).ToDictionary(x=>x.ColumnKey,x=>x.TargetField!,StringComparer.OrdinalIgnoreCase);
        var result = new List<ImportReviewRow>();
        foreach (var row in preview.Rows)
        {
            var values = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            // When several columns map to one field, the first column in column order wins. Cells
            // beyond a short row are left unset.
            foreach (var c in preview.Columns) if (c.Ordinal < row.Values.Count && map.TryGetValue(c.Key, out var target) && !values.ContainsKey(target)) values[target]=row.Values[c.Ordinal].Trim();
            var draft = ToDraft(values);
            var duplicate = await customers.FindDuplicateAsync(draft, ct);
            var warnings = new List<string>();
            // ToDraft replaces an empty name with "Unnamed record", so both forms count as
            // missing.
            if (string.IsNullOrWhiteSpace(draft.DisplayName) || draft.DisplayName == "Unnamed record") warnings.Add("Missing name");
            if (CustomerNormalization.Email(draft.Email).Validation == ValidationState.InvalidFormat) warnings.Add("Invalid email format");
            // Unlike email and website, a non-empty phone is flagged whenever it is not a valid
            // format, not only when it is invalid.
            if (CustomerNormalization.Phone(draft.Phone).Validation != ValidationState.ValidFormat && !string.IsNullOrWhiteSpace(draft.Phone))
                warnings.Add("Unknown phone format");
            if (CustomerNormalization.Website(draft.Website).Validation == ValidationState.InvalidFormat)
                warnings.Add("Invalid website");
            if (duplicate.Confidence != DuplicateConfidence.NotDuplicate) warnings.Add(duplicate.Confidence switch { DuplicateConfidence.ExactDuplicate=>"Exact duplicate", DuplicateConfidence.LikelyDuplicate=>"Likely duplicate", _=>"Possible duplicate"});
            // This default matches the one CommitAsync applies to rows that have no explicit
            // decision.
            var decision = duplicate.Confidence == DuplicateConfidence.NotDuplicate ? DuplicateDecision.ImportSeparately : DuplicateDecision.NeedsReview;
            result.Add(new ImportReviewRow(row.SourceRow, draft.DisplayName,$"{draft.Email}  {draft.Phone}  {draft.Website}".Trim(),
                string.Join("; ", warnings), duplicate.Confidence, duplicate.ExistingId == Guid.Empty ? default(Guid?) : duplicate.ExistingId,decision));
        }
        return result;
    }

    public async Task<ImportResult> CommitAsync(ImportPreview preview, IReadOnlyList<ImportMapping> mappings, IReadOnlyList<ImportDecision>? decisions = null, CancellationToken ct = default, IProgress<(int done,int total)>? progress = null)
    {
        var map = mappings.Where(x=>x.TargetField!=null).ToDictionary(x=>x.ColumnKey,x=>x.TargetField!,StringComparer.OrdinalIgnoreCase);
        // A row can only get a name from DisplayName or from FirstName/LastName, so at least one
        // of the two name fields must be mapped.
        if (!map.Values.Contains("DisplayName") && !map.Values.Contains("FirstName")) throw new InvalidOperationException("Map a customer/business name or first name before importing.");
        var raw = Path.GetExtension(preview.SourcePath).Equals(".csv", StringComparison.OrdinalIgnoreCase) ? await ReadCsvAsync(preview.SourcePath, ct) : await ReadExcelAsync(preview.SourcePath, preview.Sheet, ct);
        var rows = raw.Skip(preview.HeaderRow + 1).Where(x => x.Any(v => !string.IsNullOrWhiteSpace(v))).ToList();
        // This is a parallel list of one-based file row numbers, built the same way as
        // ImportRow.SourceRow, so decisions keyed by SourceRow find their rows. Unlike the
        // preview, every non-blank row is included.
        var ordinals = raw.Select((x,i)=>(x,i)).Skip(preview.HeaderRow + 1).Where(p => p.x.Any(v => !string.IsNullOrWhiteSpace(v))).Select(p => p.i + 1).ToList();
        // A SourceRow repeated in the decisions makes ToDictionary throw.
        var resolved = (decisions ?? Array.Empty<ImportDecision>()).ToDictionary(x=>x.SourceRow);
        var prepared = new List<(int Row, IReadOnlyList<string> Source, CustomerDraft Draft, DuplicateMatch Duplicate)>();
        // Duplicate lookups for all rows run before the transaction opens. Progress is reported at
        // 0, 100, 200 and so on of the total.
        for (int i = 0; i < rows.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            int ordinal = ordinals[i];
            var values = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in preview.Columns) if (c.Ordinal < rows[i].Count && map.TryGetValue(c.Key, out var target) && !values.ContainsKey(target)) values[target] = rows[i][c.Ordinal].Trim();
            var draft = ToDraft(values);
            var duplicate = await customers.FindDuplicateAsync(draft, ct);
            prepared.Add((ordinal, rows[i], draft, duplicate));
            if (i % 100 == 0) progress?.Report((i, rows.Count));
        }
        var batch = Guid.NewGuid(); int created=0, merged=0, skipped=0, review=0;
        await using var connection = await Database.OpenAsync(ct);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(ct);
        // The batch starts as 'Staged' with zero counts and is updated at the end. VALUES is
        // positional, so it depends on the table's column order.
        await Exec(connection, transaction, "INSERT INTO import_batches VALUES($id,$label,$type,$sheet,$utc,NULL,'Staged',$read,0,0,0,0,$hash)", ct,
            ("$id",batch),("$label",Path.GetFileName(preview.SourcePath)),("$type",preview.SourceType),("$sheet",preview.Sheet),("$utc",clock.UtcNow.ToString("O")),("$read",rows.Count),("$hash",preview.SourceSha256));
        foreach (var m in mappings) await Exec(connection, transaction, "INSERT INTO import_field_mappings VALUES($id,$batch,$column,$target,$suggested)", ct,
            ("$id",Guid.NewGuid()),("$batch",batch),("$column",m.ColumnKey),("$target",m.TargetField),("$suggested",m.Suggested));
        int done = 0;
        foreach (var item in prepared)
        {
            ct.ThrowIfCancellationRequested(); var (ordinal,source,draft,duplicate)=item; var resolution=resolved.GetValueOrDefault(ordinal);
            // An explicit decision for the row wins; otherwise a row with any duplicate match
            // needs review.
            var decision=resolution?.Decision ?? (duplicate.Confidence == DuplicateConfidence.NotDuplicate ? DuplicateDecision.ImportSeparately : DuplicateDecision.NeedsReview);
            var existing=resolution?.ExistingAccountId ?? (duplicate.ExistingId == Guid.Empty ? default(Guid?) : duplicate.ExistingId);
            Guid? accountId=null;
            // A held row (NeedsReview with a known account) writes no customer and counts as both
            // skipped and review. A merge adds values to the existing account. Any other case,
            // including a merge or review with no known account, creates a customer, flagged for
            // review if it was NeedsReview or HasWarnings finds a problem.
            if(decision==DuplicateDecision.Skip) skipped++;
            else if(decision==DuplicateDecision.NeedsReview && existing is {} held) { accountId=held; skipped++; review++; }
            else if(decision==DuplicateDecision.MergeIntoExisting && existing is {} ex) { accountId=ex; merged++; await customers.AddImportedValuesAsync(connection,transaction,ex,draft,batch,ct); }
            else { var rowReview=decision==DuplicateDecision.NeedsReview || HasWarnings(draft); accountId=await customers.CreateImportedAsync(connection,transaction,draft,batch,ordinal,rowReview,ct); created++; if(rowReview) review++; }
            // The untrimmed source row is stored as a JSON array of strings; Exec stores the
            // decision as its enum name.
            await Exec(connection,transaction,"INSERT INTO import_source_rows VALUES($id,$batch,$row,$json,$decision,$account,$utc)",ct,
                ("$id",Guid.NewGuid()),("$batch",batch),("$row",ordinal),("$json",JsonSerializer.Serialize(source)),("$decision",decision),("$account",accountId),("$utc",clock.UtcNow.ToString("O")));
            // The candidate records the match found by the lookup, not any account chosen in the
            // decision.
            if (duplicate.Confidence != DuplicateConfidence.NotDuplicate) await Exec(connection,transaction,"INSERT INTO duplicate_candidates VALUES($id,$batch,$row,$existing,$confidence,$reasons,$decision,$utc)",ct,
                ("$id",Guid.NewGuid()),("$batch",batch),("$row",ordinal),("$existing",duplicate.ExistingId),("$confidence",duplicate.Confidence),("$reasons",JsonSerializer.Serialize(duplicate.ReasonCodes)),("$decision",decision),("$utc",clock.UtcNow.ToString("O")));
            // Progress is reported every 100 rows and once more on the last row.
            if(++done%100==0 || done==rows.Count) progress?.Report((done,rows.Count));
        }
        await Exec(connection,transaction,"UPDATE import_batches SET completed_utc=$utc,status='Completed',records_created=$created,records_merged=$merged,rows_skipped=$skipped,rows_needing_review=$review WHERE id=$id",ct,
            ("$utc",clock.UtcNow.ToString("O")),("$created",created),("$merged",merged),("$skipped",skipped),("$review",review),("$id",batch));
        await customers.AuditImportAsync(connection,transaction,"IMPORT_COMPLETED",batch,new{rows=rows.Count,created,merged,skipped,review},ct);
        // If anything throws before this point, the transaction is disposed without committing, so
        // none of the batch persists.
        await transaction.CommitAsync(ct);
        return new ImportResult(batch,rows.Count,created,merged,skipped,review);
    }

    /// <summary>
    /// Null values become DBNull and enum values are stored by name; any other value is passed to
    /// the parameter unchanged.
    /// </summary>
    private static async Task Exec(SqliteConnection c, SqliteTransaction t, string sql, CancellationToken ct, params (string Name, object? Value)[] args)
    {
        await using var command = c.CreateCommand();
        command.Transaction = t;
        command.CommandText = sql;
        foreach (var (name, value) in args)
            command.Parameters.AddWithValue(name, value is null ? DBNull.Value : value is Enum e ? e.ToString() : value);
        await command.ExecuteNonQueryAsync(ct);
    }

    private static CustomerDraft ToDraft(Dictionary<string,string> v)
    {
        var display = v.GetValueOrDefault("DisplayName"); var first=v.GetValueOrDefault("FirstName"); var last=v.GetValueOrDefault("LastName");
        // A row is an individual when either first or last name is present; otherwise it is a
        // business.
        var kind = string.IsNullOrWhiteSpace(first) && string.IsNullOrWhiteSpace(last) ? AccountKind.Business : AccountKind.Individual;
        // Without a display name, the non-blank first and last names are joined: first "Ann" with
        // a blank last name gives "Ann".
        display = string.IsNullOrWhiteSpace(display) ? string.Join(' ', new[] { first, last }.Where(x => !string.IsNullOrWhiteSpace(x))) : display;
        // Only "customer", "former" and "former customer" are recognised, ignoring case; any other
        // value, or none, means a prospect.
        var rel = v.GetValueOrDefault("Relationship")?.Trim().ToLowerInvariant() switch
        {
            "customer" => RelationshipState.Customer,
            "former" or "former customer" => RelationshipState.FormerCustomer,
            _ => RelationshipState.Prospect
        };
        // Spaces are removed and case is ignored, so "follow up" is tried as "followup".
        // Enum.TryParse also accepts numeric strings, and anything unparsable falls back to New.
        var pipeline = Enum.TryParse<PipelineState>(v.GetValueOrDefault("Pipeline")?.Replace(" ", ""), true, out var p) ? p : PipelineState.New;
        // Only "yes", "true", "1" and "do not contact", ignoring case, set do-not-contact; those
        // rows also get an imported reason text.
        var token=v.GetValueOrDefault("DoNotContact")?.Trim().ToLowerInvariant(); var dnc=token=="yes"||token=="true"||token=="1"||token=="do not contact";
        // Dates are parsed in the invariant culture, which accepts the yyyy-MM-dd form
        // ReadExcelAsync writes. Unparsable dates become null with no warning.
        DateOnly? follow=DateOnly.TryParse(v.GetValueOrDefault("FollowUp"),CultureInfo.InvariantCulture,DateTimeStyles.None,out var d)?d:null;
        return new CustomerDraft(kind,display is ""?"Unnamed record":display,null,first,last,v.GetValueOrDefault("Email"),v.GetValueOrDefault("Phone"),v.GetValueOrDefault("Website"),v.GetValueOrDefault("AddressLine1"),v.GetValueOrDefault("AddressLine2"),v.GetValueOrDefault("Town"),v.GetValueOrDefault("County"),v.GetValueOrDefault("Postcode"),v.GetValueOrDefault("Notes"),rel,pipeline,follow,PreferredContactMethod.None,dnc,dnc?"Imported Do Not Contact":null,LegalForm.Unknown,ValueOrigin.UserConfirmed);
    }

    /// <summary>
    /// This check differs from ReviewAsync: a phone counts only when it is invalid, postcodes are
    /// checked too, and duplicates are not considered.
    /// </summary>
    private static bool HasWarnings(CustomerDraft d) => d.DisplayName=="Unnamed record" || CustomerNormalization.Email(d.Email).Validation==ValidationState.InvalidFormat || CustomerNormalization.Phone(d.Phone).Validation==ValidationState.InvalidFormat || CustomerNormalization.Website(d.Website).Validation==ValidationState.InvalidFormat || CustomerNormalization.Postcode(d.Postcode).Validation==ValidationState.InvalidFormat;

    /// <summary>
    /// Scores the first 20 rows: 10 per recognised heading plus the non-blank and distinct cell
    /// counts. "Name, Email, Phone" scores 30 + 3 + 3 = 36. The strict comparison keeps the earlier
    /// row on ties, and row 0 wins when there is no better score.
    /// </summary>
    private static int DetectHeader(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        int best=0; int bestScore=-1;
        for(int i=0;i<Math.Min(20,rows.Count);i++)
        {
            var nonblank = rows[i].Count(x=>!string.IsNullOrWhiteSpace(x));
            var score=rows[i].Count(x=>Aliases.ContainsKey(NormalizeHeading(x)));
            var distinct = rows[i].Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            int weighted = score * 10 + nonblank + distinct;
            if(weighted>bestScore){bestScore=weighted;best=i;}
        }
        return best;
    }
    /// <summary>
    /// Splitting with a null separator splits on whitespace, so runs of spaces or tabs collapse to
    /// single spaces.
    /// </summary>
    private static string NormalizeHeading(string s) => string.Join(' ', s.Trim().ToLowerInvariant().Split(default(char[]),StringSplitOptions.RemoveEmptyEntries));
    private static void EnsureExtension(string path)
    {
        // The existence check runs first, so a missing file reports not found even when its
        // extension is unsupported.
        if (!File.Exists(path)) throw new FileNotFoundException("Import file not found.", path);
        if (!new[] { ".csv", ".xlsx" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            throw new NotSupportedException("Only CSV and XLSX files are supported.");
    }

    /// <summary>
    /// Parses quoted fields by hand. A quote toggles quoted mode wherever it appears, and inside
    /// quotes a doubled quote adds one quote character. Commas and line breaks inside quotes stay
    /// in the field. A blank line gives a row with one empty cell, which later steps drop as blank.
    /// </summary>
    private static async Task<List<IReadOnlyList<string>>> ReadCsvAsync(string path, CancellationToken ct)
    {
        var result = new List<IReadOnlyList<string>>();
        await using var stream = File.OpenRead(path);
        using var reader = new StreamReader(stream, detectEncodingFromByteOrderMarks: true);
        var row = new List<string>(); var field = new StringBuilder(); bool quoted = false;
        var buffer = new char[4096]; int read;
        while ((read = await reader.ReadAsync(buffer, ct)) > 0)
        {
            for (int index = 0; index < read; index++)
            {
                char ch = buffer[index];
                if (ch == '"') { if (quoted && index + 1 < read && buffer[index+1] == '"'){field.Append('"');index++;} else quoted = !quoted; continue; }
                if (ch == ',' && !quoted) { row.Add(field.ToString()); field.Clear(); continue; }
                if ((ch == '\n' || ch == '\r') && !quoted) { if (ch=='\r' && index+1<read && buffer[index+1]=='\n') index++; row.Add(field.ToString()); field.Clear(); result.Add(row); row = new(); continue; }
                field.Append(ch);
            }
        }
        // A quote left open at end of file throws rather than returning a partial row.
        if (quoted) throw new InvalidDataException("CSV contains an unterminated quoted field.");
        // This adds the last row when the file does not end with a line break.
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); result.Add(row); }
        return result;
    }

    /// <summary>
    /// A null sheet takes the first worksheet; otherwise the first sheet whose name matches,
    /// ignoring case, is returned.
    /// </summary>
    private static async Task<List<IReadOnlyList<string>>> ReadExcelAsync(string path, string? sheet, CancellationToken ct)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        await using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = ExcelReaderFactory.CreateReader(stream);
        do
        {
            if (sheet is null || reader.Name.Equals(sheet, StringComparison.OrdinalIgnoreCase))
            {
                var rowsResult = new List<IReadOnlyList<string>>();
                while (reader.Read())
                {
                    ct.ThrowIfCancellationRequested();
                    var values = new string[reader.FieldCount];
                    // Dates become yyyy-MM-dd, and doubles use G17 so they round-trip: 0.1 becomes
                    // "0.10000000000000001". Empty cells become empty strings.
                    for (int i = 0; i < values.Length; i++) values[i] = reader.GetValue(i) switch
                    {
                        null => "", DateTime d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        double n => n.ToString("G17", CultureInfo.InvariantCulture), IFormattable f => f.ToString(null, CultureInfo.InvariantCulture) ?? "",
                        var other => other.ToString() ?? ""
                    };
                    rowsResult.Add(values);
                }
                return rowsResult;
            }
        } while (reader.NextResult());
        // This is reached only when no worksheet name matched the requested sheet.
        throw new InvalidDataException("The selected worksheet was not found.");
    }
}
