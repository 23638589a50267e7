/*
 * Wraps the Windows OCR engine for receipt images. The constructor picks an English recogniser
 * once and records the outcome in Capability, which callers can check before recognising.
 * RecognizeAsync decodes the image stream to a bitmap, runs recognition and returns each text line
 * with a box around its words. When no engine was created, it returns an empty result carrying the
 * capability reason instead.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using NorvoVan.Core;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace NorvoVan.App;

/// <summary>Windows' own OCR (Windows.Media.Ocr) with an installed English recogniser, preferring en-GB.</summary>
public sealed class WindowsReceiptOcrEngine : IReceiptOcrEngine
{
    private readonly OcrEngine? engine;

    public WindowsReceiptOcrEngine()
    {
        // Any exception while querying or creating the recogniser marks OCR as
        // PlatformUnsupported. AvailableLanguages stays empty if the first query is what failed.
        try
        {
            AvailableLanguages = OcrEngine.AvailableRecognizerLanguages.Select(x => x.LanguageTag).ToList();
            // Tags are filtered to those starting with "en", and en-GB is sorted first. The sort
            // is stable, so the rest keep the platform's order. From fr-FR, en-US, en-GB this
            // picks en-GB; from fr-FR, en-US it picks en-US.
            var english = AvailableLanguages.Where(x => x.StartsWith("en", StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.Equals("en-GB", StringComparison.OrdinalIgnoreCase) ? 0 : 1).FirstOrDefault();
            if (english is null) { Capability = ReceiptOcrCapability.NoEnglishRecognizer; return; }
            engine = OcrEngine.TryCreateFromLanguage(new Language(english));
            // SelectedLanguage is set only together with an engine. This is why RecognizeAsync can
            // use it unchecked once engine is not null.
            SelectedLanguage = engine is null ? null : english;
            Capability = engine is null ? ReceiptOcrCapability.InitializationFailed : ReceiptOcrCapability.Available;
        }
        catch (Exception) { Capability = ReceiptOcrCapability.PlatformUnsupported; }
    }

    public ReceiptOcrCapability Capability { get; }
    public IReadOnlyList<string> AvailableLanguages { get; } = [];
    public string? SelectedLanguage { get; }

    /// <summary>One line per recognised text line, positioned by the union of its words. Windows OCR reports no confidence.</summary>
    public async Task<ReceiptOcrResult> RecognizeAsync(Stream image, CancellationToken ct = default)
    {
        // Without an engine nothing is read from the stream. The result has no lines, an empty
        // language when none was chosen, and the capability name as its last value.
        if (engine is null) return new(Capability, SelectedLanguage ?? "", "Windows.Media.Ocr", Environment.OSVersion.Version.ToString(), [], Capability.ToString());
        using var buffer = new MemoryStream();
        await image.CopyToAsync(buffer, ct);
        // The image is copied to memory so the decoder gets a seekable random-access stream. The
        // buffer is rewound because the copy leaves its position at the end.
        buffer.Position = 0;
        var decoder = await BitmapDecoder.CreateAsync(buffer.AsRandomAccessStream()).AsTask(ct);
        using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied).AsTask(ct);
        var result = await engine.RecognizeAsync(bitmap).AsTask(ct);
        var lines = result.Lines.Select(line =>
        {
            // A line's box is the union of its word boxes. Words at X 10 with width 20 and at X 40
            // with width 15 give left 10, right 55 and width 45.
            var left = line.Words.Min(x => x.BoundingRect.X); var top = line.Words.Min(x => x.BoundingRect.Y);
            var right = line.Words.Max(x => x.BoundingRect.X + x.BoundingRect.Width); var bottom = line.Words.Max(x => x.BoundingRect.Y + x.BoundingRect.Height);
            return new ReceiptOcrLine(line.Text, null, left, top, right - left, bottom - top);
        }).ToList();
        return new(ReceiptOcrCapability.Available, SelectedLanguage!, "Windows.Media.Ocr", Environment.OSVersion.Version.ToString(), lines);
    }
}
