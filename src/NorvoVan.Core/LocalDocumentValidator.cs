/*
 * Check a locally chosen document before it is used, rejecting it when it is empty or over the
 * size limit, when its extension is not supported, or when its first bytes do not match the format
 * the extension names. The caller supplies the file name, the total length and a span of leading
 * bytes. The result records the detected format and the length. Each failure throws
 * InvalidOperationException with a message meant for the user.
 */
namespace NorvoVan.Core;

public sealed record LocalDocumentValidation(LocalDocumentFormat Format, long Length)
{
    /// <summary>
    /// 25 MiB, which is 26,214,400 bytes; a length of exactly this value is still accepted.
    /// </summary>
    public const long MaximumBytes = 25L * 1024 * 1024;
    public const uint MaximumPdfPages = 20;
}

public static class LocalDocumentValidator
{
    public const string SupportedFileMessage = "Choose a JPG, JPEG, PNG or PDF document smaller than 25 MB.";
    public const string UnreadableMessage = "We couldn't confidently read this document. Try using a clearer photo, make sure the whole document is visible, or enter the details manually.";

    public static LocalDocumentValidation Validate(
        string fileName,
        ReadOnlySpan<byte> header,
        long length,
        bool allowWebp = true)
    {
        // The length checks come first, so an empty or oversized file is rejected before its name
        // or header is looked at.
        if (length <= 0)
            throw new InvalidOperationException("This document is empty. Choose a JPG, JPEG, PNG or PDF document.");
        if (length > LocalDocumentValidation.MaximumBytes)
            throw new InvalidOperationException("Choose a document smaller than 25 MB.");

        // The extension is matched case-insensitively, so "Scan.PDF" maps to Pdf. A ".webp" file
        // is refused with the generic message when allowWebp is false.
        var format = Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => LocalDocumentFormat.Jpeg,
            ".png" => LocalDocumentFormat.Png,
            ".pdf" => LocalDocumentFormat.Pdf,
            ".webp" when allowWebp => LocalDocumentFormat.Webp,
            _ => throw new InvalidOperationException(SupportedFileMessage),
        };

        // Each format checks a minimum header length before slicing, so a header shorter than the
        // signature gives false instead of an out-of-range exception.
        var signatureMatches = format switch
        {
            LocalDocumentFormat.Jpeg => header.Length >= 3
                && header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF,
            LocalDocumentFormat.Png => header.Length >= 8
                && header[..8].SequenceEqual((byte[])[137, 80, 78, 71, 13, 10, 26, 10]),
            LocalDocumentFormat.Pdf => header.Length >= 5 && header[..5].SequenceEqual("%PDF-"u8),
            LocalDocumentFormat.Webp => header.Length >= 12
                && header[..4].SequenceEqual("RIFF"u8)
                && header[8..12].SequenceEqual("WEBP"u8),
            _ => false,
        };

        // This catches a file whose bytes disagree with its extension, such as a PNG renamed to
        // ".jpg".
        if (!signatureMatches)
            throw new InvalidOperationException("The selected file does not contain the document format shown by its filename.");

        return new LocalDocumentValidation(format, length);
    }
}
