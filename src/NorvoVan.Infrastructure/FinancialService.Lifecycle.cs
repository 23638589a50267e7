/*
 * Records the acceptance or refusal of an issued or sent quote as one conditional update, stamping
 * the decision time, source and note.
 */
using NorvoVan.Core;

namespace NorvoVan.Infrastructure;

public sealed partial class FinancialService
{
    // Records how a quote decision was communicated.
    public async Task RecordQuoteDecisionAsync(Guid id, bool accepted, AcceptanceSource source, string? note, CancellationToken ct = default)
    {
        await using var connection = await db.OpenAsync(ct);
        // Checking the status in the WHERE clause makes the test and the write one statement, so a
        // quote that is already decided or unknown updates no row.
        var updated = await Exec(connection, null,
            "UPDATE quotes SET status=$status,decision_utc=$utc,decision_source=$source,decision_note=$note,updated_utc=$utc WHERE id=$id AND status IN ('Issued','Sent')", ct,
            ("$status", accepted ? QuoteStatus.Accepted : QuoteStatus.Declined), ("$utc", clock.UtcNow.ToString("O")),
            ("$source", source), ("$note", note), ("$id", id));
        // An unknown id also ends here, with the same message as a quote in the wrong status.
        if (updated != 1) { throw new InvalidOperationException("Only an issued or sent quote can be accepted or declined."); }
    }
}
