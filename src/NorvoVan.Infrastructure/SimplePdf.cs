/*
 * Builds a small PDF 1.4 file by hand from a JSON snapshot. Layout turns known snapshot properties
 * into a flat sequence of text lines, and Render splits them into pages of 45. Render then writes
 * the catalog, the page tree, an optional JPEG logo and one page object plus one content stream
 * per page, and ends with a cross-reference table of byte offsets. RenderPlain packs a title and
 * free lines into a snapshot so they go through the same path. Object numbers are fixed: 1 is the
 * catalog, 2 the page tree and 3 the logo when one is given.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using NorvoVan.Core;

namespace NorvoVan.Infrastructure;

internal static class SimplePdf
{
    public static byte[] RenderPlain(string title, IEnumerable<string> lines)
    {
        // The title becomes Kind, which prints as the bold first line. The lines are joined into
        // one Footer string, which Layout splits on newlines and wraps again.
        var snapshot = JsonSerializer.Serialize(new
        {
            Kind = title,
            Footer = string.Join("\n", lines)
        });
        return Render(snapshot);
    }

    public static byte[] Render(string snapshot, byte[]? logoJpeg = null)
    {
        // Latin-1 maps each character it covers to exactly one byte, so the stream lengths below
        // match the bytes written.
        static byte[] PdfBytes(string value) => Encoding.Latin1.GetBytes(value);
        using var document = JsonDocument.Parse(snapshot);
        // Each page holds 45 laid-out lines.
        var pages = Layout(document.RootElement).ToList().Chunk(45).ToList();
        // Slot 1 is a placeholder for object 2, the page tree. It is filled once all page ids are
        // known, because the catalog must already point at "2 0 R".
        var objects = new List<byte[]> { PdfBytes("<< /Type /Catalog /Pages 2 0 R >>"), Array.Empty<byte>() };
        double logoWidth = 0, logoHeight = 0;
        if (logoJpeg is not null)
        {
            var size = JpegSize(logoJpeg);
            // Fits the logo into a 190 by 70 box and keeps its aspect ratio. For a 400x200 image,
            // height becomes 70, width min(190, 140) = 140, and height is recomputed as 70. For
            // 1000x100, height 70 gives width min(190, 700) = 190, then height becomes 19.
            logoHeight = Math.Min(70.0, size.Height);
            logoWidth = Math.Min(190.0, size.Width * (logoHeight / size.Height));
            logoHeight = size.Height * (logoWidth / size.Width);
            using var image = new MemoryStream();
            // DCTDecode lets the JPEG bytes be embedded unchanged, with Width and Height read from
            // the image header.
            image.Write(PdfBytes($"<< /Type /XObject /Subtype /Image /Width {size.Width} /Height {size.Height} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {logoJpeg.Length} >>\nstream\n"));
            image.Write(logoJpeg);
            image.Write(PdfBytes("\nendstream"));
            objects.Add(image.ToArray());
        }
        var pageIds = new List<int>();
        foreach (var page in pages)
        {
            // PDF object numbers are 1-based. With a logo, the first page is object 4 and its
            // content stream is object 5; each later page takes the next two numbers.
            var pageId = objects.Count + 1;
            var contentId = pageId + 1;
            pageIds.Add(pageId);
            var resources = logoJpeg is null ? "" : " /XObject << /Logo 3 0 R >>";
            objects.Add(PdfBytes($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >> /F2 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >> >>{resources} >> /Contents {contentId} 0 R >>"));
            // The cm matrix scales the unit image square to the logo size and places its
            // bottom-left corner at x=48, so its top edge sits at y=785.
            var logo = logoJpeg is null ? "" : string.Create(CultureInfo.InvariantCulture, $"q {logoWidth:0.##} 0 0 {logoHeight:0.##} 48 {785 - logoHeight:0.##} cm /Logo Do Q ");
            // Text starts at y=795 on the 595x842 page, or at 695 below the logo. TL 15 makes each
            // T* move down 15 points, so 45 lines take 675 points.
            var text = new StringBuilder(logo + $"BT 48 {(logoJpeg is null ? 795 : 695)} Td 15 TL ");
            foreach (var line in page)
            {
                text.Append(line.Bold ? "/F2 11 Tf " : "/F1 10 Tf ");
                // Escaping keeps backslashes and parentheses in the text from ending or altering
                // the PDF literal string.
                text.Append('(').Append(Escape(line.Text)).Append(") Tj T* ");
            }
            text.Append("ET");
            var contentText = text.ToString();
            // Length must be the byte count of the data between "stream\n" and "\nendstream".
            objects.Add(PdfBytes($"<< /Length {Encoding.Latin1.GetByteCount(contentText)} >>\nstream\n{contentText}\nendstream"));
        }
        objects[1] = PdfBytes($"<< /Type /Pages /Count {pageIds.Count} /Kids [{string.Join(' ', pageIds.Select(x => $"{x} 0 R"))}] >>");
        using var output = new MemoryStream();
        void Write(string value)
        {
            var bytes = Encoding.Latin1.GetBytes(value);
            output.Write(bytes);
        }
        Write("%PDF-1.4\n");
        // Index 0 stands for the free object 0, so offsets[i] is the byte position of object i.
        var offsets = new List<long> { 0 };
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(output.Position);
            Write($"{i + 1} 0 obj\n"); output.Write(objects[i]); Write("\nendobj\n");
        }
        var xrefStart = output.Position;
        // Each xref entry is 20 bytes: a ten-digit offset, a generation number, a flag and a
        // two-character line end.
        Write($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        for (var i = 1; i < offsets.Count; i++) Write($"{offsets[i]:D10} 00000 n \n");
        Write($"trailer << /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xrefStart}\n%%EOF");
        return output.ToArray();
    }

    /// <summary>
    /// Reads the JPEG start-of-image marker, then walks the segments. Each segment is 0xFF, a
    /// marker byte and a big-endian length that counts its own two bytes, so adding the length
    /// skips the segment. SOF0 to SOF3 frames hold a precision byte followed by height and then
    /// width.
    /// </summary>
    private static (int Width, int Height) JpegSize(byte[] data)
    {
        if (data.Length < 4 || data[0] != 0xff || data[1] != 0xd8)
        {
            throw new InvalidDataException("The stored business logo needs converting to JPEG before PDF rendering.");
        }
        var offset = 2;
        // The offset + 9 bound keeps the header reads at offset + 6 (after two increments) inside
        // the array.
        while (offset + 9 < data.Length)
        {
            // Bytes other than 0xFF are skipped one at a time until a marker is found.
            if (data[offset++] != 0xff) continue;
            var marker = data[offset++];
            var length = (data[offset] << 8) + data[offset + 1];
            if (marker is >= 0xc0 and <= 0xc3)
            {
                var height = (data[offset + 3] << 8) + data[offset + 4];
                return ((data[offset + 5] << 8) + data[offset + 6], height);
            }
            offset += length;
        }
        throw new InvalidDataException("The stored logo is not a supported JPEG image.");
    }

    /// <summary>
    /// One output row. Bold selects Helvetica-Bold at 11 points; otherwise Helvetica at 10 points
    /// is used.
    /// </summary>
    private readonly record struct PdfLine(string Text, bool Bold = false);

    private static IEnumerable<PdfLine> Layout(JsonElement root)
    {
        // Absent properties read as "". Non-string JSON values give their raw JSON text.
        string Get(string name) => root.TryGetProperty(name, out var value) ? value.ToString() : string.Empty;

        static IEnumerable<PdfLine> Block(string value, bool bold = false)
        {
            // Literal backslash-n sequences are treated the same as real newlines.
            foreach (var paragraph in value.Replace("\\n", "\n").Split('\n'))
            {
                foreach (var line in Wrap(paragraph, 82)) yield return new PdfLine(line, bold);
            }
        }

        yield return new PdfLine(Get("Kind").Replace('_', ' '), Bold: true);
        // The number line appears whenever the property exists, even if its value is empty.
        if (root.TryGetProperty("Number", out _)) yield return new PdfLine("Credit / document number: " + Get("Number"), Bold: true);
        // A parseable Issued timestamp is formatted as day, month name and year in the current
        // culture. Otherwise IssueDate is used as written.
        var issued = DateTimeOffset.TryParse(Get("Issued"), out var issuedAt) ? issuedAt.ToString("dd MMMM yyyy") : Get("IssueDate");
        if (!string.IsNullOrWhiteSpace(issued)) yield return new PdfLine("Issue date: " + issued);
        if (!string.IsNullOrWhiteSpace(Get("OriginalInvoiceNumber"))) yield return new PdfLine("Original invoice number: " + Get("OriginalInvoiceNumber"), Bold: true);
        if (!string.IsNullOrWhiteSpace(Get("OrderReference"))) yield return new PdfLine("Customer order / reference: " + Get("OrderReference"));
        yield return new PdfLine("");

        if (root.TryGetProperty("Supplier", out _))
        {
            yield return new PdfLine("FROM", Bold: true);
            foreach (var line in Block(Get("Supplier"), true)) yield return line;
            foreach (var line in Block(Get("SupplierAddress"))) yield return line;
            if (!string.IsNullOrWhiteSpace(Get("CompanyNumber"))) yield return new PdfLine("Company number: " + Get("CompanyNumber"));
            if (!string.IsNullOrWhiteSpace(Get("VatNumber"))) yield return new PdfLine("VAT registration: " + Get("VatNumber"));
            yield return new PdfLine("");
            yield return new PdfLine("BILL TO", Bold: true);
            foreach (var line in Block(Get("Customer"), true)) yield return line;
            foreach (var line in Block(Get("CustomerAddress"))) yield return line;
            yield return new PdfLine("");
        }
        if (root.TryGetProperty("Lines", out var lines))
        {
            yield return new PdfLine("ITEMS / SERVICES", Bold: true);
            yield return new PdfLine("Description                                      Qty       Unit price       VAT       Total", Bold: true);
            yield return new PdfLine(new string('-', 82));
            // Lines must be a JSON array. Each item needs Description, Quantity, Unit, UnitPrice,
            // Vat and Gross, or GetProperty throws.
            foreach (var line in lines.EnumerateArray())
            {
                foreach (var description in Block(line.GetProperty("Description").GetString() ?? string.Empty)) yield return description;
                yield return new PdfLine($"  {line.GetProperty("Quantity")} {line.GetProperty("Unit")}        {Money(line, "UnitPrice")}        {Money(line, "Vat")}        {Money(line, "Gross")}");
            }
            yield return new PdfLine(new string('-', 82));
        }
        if (root.TryGetProperty("Totals", out var totals))
        {
            yield return new PdfLine("Net total:                                                " + Money(totals, "Net"));
            yield return new PdfLine("VAT total:                                                " + Money(totals, "Vat"));
            yield return new PdfLine("TOTAL:                                                    " + Money(totals, "Gross"), Bold: true);
        }
        else if (!string.IsNullOrWhiteSpace(Get("Amount")))
        {
            // This credit path runs only when Totals is absent. Values are parsed with the
            // invariant culture, so "12.50" works, while non-numeric text throws FormatException.
            if (!string.IsNullOrWhiteSpace(Get("OriginalInvoiceTotal")))
                yield return new PdfLine("Original invoice total: " + CurrencyFormatting.Format(decimal.Parse(Get("OriginalInvoiceTotal"), CultureInfo.InvariantCulture)));
            yield return new PdfLine("CREDIT ISSUED: " + CurrencyFormatting.Format(decimal.Parse(Get("Amount"), CultureInfo.InvariantCulture)), Bold: true);
        }
        if (!string.IsNullOrWhiteSpace(Get("PaymentInstructions"))) { yield return new PdfLine(""); yield return new PdfLine("PAYMENT DETAILS", Bold: true); foreach (var line in Block(Get("PaymentInstructions"))) yield return line; }
        if (!string.IsNullOrWhiteSpace(Get("Reason"))) { yield return new PdfLine(""); yield return new PdfLine("Reason: " + Get("Reason")); }
        if (!string.IsNullOrWhiteSpace(Get("Footer"))) { yield return new PdfLine(""); foreach (var line in Block(Get("Footer"))) yield return line; }
    }

    /// <summary>
    /// GetDecimal throws if the property is not a JSON number.
    /// </summary>
    private static string Money(JsonElement element, string property) => CurrencyFormatting.Format(element.GetProperty(property).GetDecimal());
    /// <summary>
    /// Breaks each line at the last space within the first width characters, if that space lies
    /// past index 15; otherwise it cuts hard at width. A 100-character text with its last early
    /// space at 78 yields 78 characters, then the trimmed rest. Empty or blank text yields no
    /// lines, so blank paragraphs disappear.
    /// </summary>
    private static IEnumerable<string> Wrap(string value, int width)
    {
        var remaining = value.Trim();
        while (remaining.Length > 0)
        {
            var take = Math.Min(width, remaining.Length);
            if (take < remaining.Length) { var space = remaining.LastIndexOf(' ', take - 1, take); if (space > 15) take = space; }
            yield return remaining[..take].Trim();
            remaining = remaining[take..].TrimStart();
        }
    }
    /// <summary>
    /// The backslash is replaced first, so the backslashes added for parentheses are not doubled
    /// again.
    /// </summary>
    private static string Escape(string value) => value.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
}
