/*
 * Receipt OCR output: recognised lines with optional confidence and position, plus engine details
 * and an optional failure code.
 */
namespace NorvoVan.Core;

public sealed record ReceiptOcrLine(
    string Text,
    double? Confidence = null,
    double X = 0,
    double Y = 0,
    double Width = 0,
    double Height = 0);

public sealed record ReceiptOcrResult(
    ReceiptOcrCapability Capability,
    string Language,
    string Engine,
    string Version,
    IReadOnlyList<ReceiptOcrLine> Lines,
    string? FailureCode = null)
{
    /// <summary>
    /// Joins the line texts with '\n' in list order on every read, so no lines gives an empty
    /// string.
    /// </summary>
    public string Text => string.Join('\n', Lines.Select(x => x.Text));
}
