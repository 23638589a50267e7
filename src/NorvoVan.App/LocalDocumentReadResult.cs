/*
 * Carries what was read from a local document: its format, page count and recognized text lines.
 */
using NorvoVan.Core;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace NorvoVan.App;

public sealed record LocalDocumentReadResult(LocalDocumentFormat Format, uint PageCount, IReadOnlyList<ReceiptOcrLine> Lines)
{
    /// <summary>
    /// Joins the line texts with newlines, so an empty Lines list gives an empty string.
    /// </summary>
    public string Text => string.Join('\n', Lines.Select(x => x.Text));
}
