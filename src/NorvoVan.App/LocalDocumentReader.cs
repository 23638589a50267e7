/*
 * Checks and reads a local PDF or image with Windows PDF rendering, bitmap decoding and an
 * injected OCR engine. ValidateAsync passes up to the first 16 bytes, the path, length and WebP
 * setting to LocalDocumentValidator, then confirms the content really opens. ReadAsync repeats
 * that validation, requires the OCR engine to report Available, and collects recognized lines from
 * each rendered PDF page or from the image file itself. Unexpected failures are wrapped in
 * InvalidOperationException with a user-facing message.
 */
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using NorvoVan.Core;

namespace NorvoVan.App;

public sealed class LocalDocumentReader
{
    private readonly IReceiptOcrEngine _ocr;

    public LocalDocumentReader(IReceiptOcrEngine ocr)
    {
        _ocr = ocr;
    }

    public async Task<LocalDocumentValidation> ValidateAsync(
        string path,
        bool allowWebp = true,
        CancellationToken ct = default)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
            throw new InvalidOperationException("The selected document could not be found.");

        // A 5-byte file gives a 5-byte header and an empty file a zero-length one, so the read
        // below is skipped; Math.Min keeps the int cast in range for large files.
        var headerBytes = new byte[(int)Math.Min(info.Length, 16)];
        await using (var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true))
        {
            if (headerBytes.Length > 0)
                await stream.ReadExactlyAsync(headerBytes, ct);
        }

        // The Format returned here picks which decoding branch runs below.
        var validation = LocalDocumentValidator.Validate(path, headerBytes, info.Length, allowWebp);

        try
        {
            if (validation.Format == LocalDocumentFormat.Pdf)
            {
                using var input = await OpenRandomAccessAsync(path, ct);
                var pdf = await PdfDocument.LoadFromStreamAsync(input);
                // The pattern rejects both an empty PDF and one with more than 20 pages.
                if (pdf.PageCount is 0 or > 20)
                    throw new InvalidOperationException(
                        "Choose a PDF with 1 to 20 pages.");
            }
            else
            {
                using var input = await OpenRandomAccessAsync(path, ct);
                var decoder = await BitmapDecoder.CreateAsync(input);
                if (decoder.PixelWidth == 0 || decoder.PixelHeight == 0)
                    throw new InvalidOperationException("This image has no readable dimensions.");
            }

            return validation;
        }
        catch (InvalidOperationException)
        {
            // Page-count and dimension errors are rethrown unchanged, so their specific messages
            // reach the caller instead of the generic damaged-document message.
            throw;
        }
        catch (Exception ex)
        {
            // Any other load or decode failure keeps the original exception as the inner
            // exception.
            throw new InvalidOperationException(
                "This document appears to be damaged or incomplete. Try opening it normally or choose another copy.",
                ex);
        }
    }

    public async Task<LocalDocumentReadResult> ReadAsync(
        string path,
        bool allowWebp = true,
        CancellationToken ct = default)
    {
        // Validation runs before the capability check, so a missing or invalid file is reported
        // even when OCR is unavailable.
        var validation = await ValidateAsync(path, allowWebp, ct);
        if (_ocr.Capability != ReceiptOcrCapability.Available)
            throw new InvalidOperationException(
                "Local document reading is unavailable. Check that an English Windows OCR language is installed.");

        try
        {
            var lines = new List<ReceiptOcrLine>();
            // An image counts as one page; the PDF branch replaces this with the real count.
            uint pageCount = 1;

            if (validation.Format == LocalDocumentFormat.Pdf)
            {
                using var input = await OpenRandomAccessAsync(path, ct);
                var pdf = await PdfDocument.LoadFromStreamAsync(input);
                pageCount = pdf.PageCount;

                for (uint page = 0; page < pageCount; page++)
                {
                    // Cancellation is checked between pages because rendering takes no token.
                    ct.ThrowIfCancellationRequested();

                    using var pdfPage = pdf.GetPage(page);
                    using var pageStream = new InMemoryRandomAccessStream();
                    await pdfPage.RenderToStreamAsync(pageStream);
                    // Rendering leaves the position at the end, so the stream is rewound before
                    // OCR reads it.
                    pageStream.Seek(0);

                    var result = await _ocr.RecognizeAsync(
                        pageStream.AsStreamForRead(), ct);
                    lines.AddRange(result.Lines);
                }
            }
            else
            {
                await using var fileStream = new FileStream(
                    path, FileMode.Open, FileAccess.Read,
                    FileShare.Read, bufferSize: 65536, useAsync: true);
                var result = await _ocr.RecognizeAsync(fileStream, ct);
                lines.AddRange(result.Lines);
            }

            // Keep only bounded, non-empty lines and ensure measurable readable content.
            lines = lines
                .Where(x => !string.IsNullOrWhiteSpace(x.Text))
                .Take(1000)
                .ToList();

            // Letters and digits are counted only over the first 1000 non-blank lines; lines "A"
            // and "1 2" give 3, which is rejected.
            if (lines.Sum(x => x.Text.Count(char.IsLetterOrDigit)) < 4)
                throw new InvalidOperationException(
                    "We couldn't confidently read this document. Try using a clearer photo, make sure the whole document is visible, or enter the details manually.");

            return new LocalDocumentReadResult(
                validation.Format,
                pageCount,
                lines);
        }
        catch (OperationCanceledException)
        {
            // Cancellation and this method's own messages pass through; only other exceptions
            // become the generic read failure.
            throw;
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "This document appears to be damaged or could not be read locally.",
                ex);
        }
    }

    /// <summary>
    /// Copies the whole file into memory, since the PDF and bitmap loaders take a random-access
    /// stream.
    /// </summary>
    private static async Task<InMemoryRandomAccessStream> OpenRandomAccessAsync(
        string path,
        CancellationToken ct)
    {
        var stream = new InMemoryRandomAccessStream();
        try
        {
            var bytes = await File.ReadAllBytesAsync(path, ct);
            var writer = new DataWriter(stream);
            try
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
                await writer.FlushAsync();
                // Detaching first stops the writer's disposal from closing the stream being
                // returned.
                writer.DetachStream();
            }
            finally
            {
                writer.Dispose();
            }

            // Writing leaves the position at the end, so it is reset for the loader.
            stream.Seek(0);
            return stream;
        }
        catch
        {
            // The caller never receives the stream on failure, so it is disposed here.
            stream.Dispose();
            throw;
        }
    }
}
