/*
 * Builds one-page A4 receipts for sales and payments as PDFs with SkiaSharp, saves them to the
 * app's Receipts folder and passes them to the OS share sheet. Each Generate method loads the
 * fonts and header images first, then draws from the top down: a running y coordinate passes
 * through the Draw helpers, and each returns the y where the next block starts. Only the footer is
 * fixed to the bottom of the page. All text is shaped with HarfBuzz so Devanagari labels render
 * correctly, and widths are measured with the same shaper so alignment matches what is drawn.
 */
using VELVELIA.Mobile.Models;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace VELVELIA.Mobile.Services;

public static class PdfReceiptService
{
    /// <summary>
    /// 595 by 842 points is A4 at 72 points per inch, and every layout coordinate below is in these
    /// points.
    /// </summary>
    private const float PageW  = 595f;
    private const float PageH  = 842f;
    private const float Margin = 36f;
    /// <summary>
    /// 595 - 2 × 36 = 523. The items table's column widths add up to exactly this value.
    /// </summary>
    private const float ContentW = PageW - 2 * Margin;  // 523f

    // ── Devanagari font (loaded once) ─────────────────────────────────────────
    private static SKTypeface? _devanagariTypeface;
    /// <summary>
    /// Falls back to the regular face when the semi-bold file cannot be loaded.
    /// </summary>
    private static SKTypeface? _devanagariSemiBoldTypeface;
    /// <summary>
    /// Becomes true after the first attempt even if every load failed, so fonts are never reloaded
    /// and the properties below supply the fallbacks.
    /// </summary>
    private static bool _fontLoaded;

    /// <summary>
    /// Order matters: Rajdhani regular first, then Noto Sans Devanagari only if no regular face was
    /// produced, then semi-bold, whose failure path reuses whatever regular face resulted.
    /// </summary>
    private static async Task EnsureFontAsync()
    {
        if (_fontLoaded) return;

        // Rajdhani (custom app font – all UI labels + hindi words) → Regular for body
        try
        {
            // The package stream is copied into a MemoryStream so SKTypeface.FromStream gets a
            // seekable buffer.
            using var stream = await FileSystem.OpenAppPackageFileAsync("Rajdhani-Regular.ttf");
            using var ms     = new MemoryStream();
            await stream.CopyToAsync(ms);
            // CopyToAsync leaves the position at the end, so it must be rewound or the typeface
            // would read no data.
            ms.Position           = 0;
            _devanagariTypeface   = SKTypeface.FromStream(ms);
        }
        catch { /* fall through to Noto Sans Devanagari */ }

        // Noto Sans Devanagari fallback (if Rajdhani is absent)
        if (_devanagariTypeface == null)
        {
            try
            {
                using var stream = await FileSystem.OpenAppPackageFileAsync("NotoSansDevanagari.ttf");
                using var ms     = new MemoryStream();
                await stream.CopyToAsync(ms);
                ms.Position         = 0;
                _devanagariTypeface = SKTypeface.FromStream(ms);
            }
            catch { /* fall through to system default */ }
        }

        // Semi-bold variant — used for all bold text
        try
        {
            // A missing semi-bold file copies the regular face, which may itself be null, and
            // TypefaceSemiBold then falls back further.
            using var stream = await FileSystem.OpenAppPackageFileAsync("Rajdhani-SemiBold.ttf");
            using var ms     = new MemoryStream();
            await stream.CopyToAsync(ms);
            ms.Position              = 0;
            _devanagariSemiBoldTypeface = SKTypeface.FromStream(ms);
        }
        catch { _devanagariSemiBoldTypeface = _devanagariTypeface; }

        _fontLoaded = true;
    }

    /// <summary>
    /// Resolves to SKTypeface.Default when neither regular font loaded, so paints always get a
    /// non-null typeface.
    /// </summary>
    private static SKTypeface Typeface => _devanagariTypeface ?? SKTypeface.Default;
    /// <summary>
    /// Chain for bold text: semi-bold, then regular, then the system default.
    /// </summary>
    private static SKTypeface TypefaceSemiBold => _devanagariSemiBoldTypeface ?? Typeface;

    // ── Hindi labels (Noto Sans Devanagari) ──────────────────────────────────
    // Receipt title
    private const string LblSaleTitle       = "प्राप्ति रसीद";
    private const string LblPayTitle        = "रुपय प्राप्ति रसीद";

    // Info cells
    private const string LblFarmerName      = "मत्स्य पालक का नाम : ";
    private const string LblFarmerId        = "आईडी : ";
    private const string LblTotalDue        = "कुल देय";   // table TOTAL cell
    private const string LblBalance         = "शेष";       // total section
    private const string LblPrevDue         = "पिछला बकाया"; // payment receipt: previous outstanding

    // Footer note
    private const string LblFooterNote      = "मत्स्य पालकों  अपने लेनदेन की स्थिति तथा प्रदेश मे बीजो की जानकारी https://fisheries-portal.example/ मे जाकर प्राप्त कर सकते हैं";

    private const string DeptName           = "Regional Aquaculture Directorate";

    // ── public API ─────────────────────────────────────────────────────────────

    public static async Task<byte[]> GenerateSaleReceiptAsync(SaleReceiptDto receipt)
    {
        // Must run before any MakePaint call, because each paint captures the typeface when it is
        // created.
        await EnsureFontAsync();
        // Either image may be null; the header then leaves that logo slot empty and still draws
        // the text.
        var (logo, fish) = await LoadLogosAsync();

        using var ms = new MemoryStream();
        // The document lives in its own block so it is finished and disposed before ms.ToArray
        // reads the PDF bytes.
        using (var doc = SKDocument.CreatePdf(ms))
        {
            // Everything is drawn on this single page and no further pages are added, so a long
            // items list pushes content downward on the same page.
            using var canvas = doc.BeginPage(PageW, PageH);

            float y = Margin;
            y = DrawHeader(canvas, y, logo, fish, LblSaleTitle);
            y = DrawMetaRowSale(canvas, y, receipt.SaleDate, receipt.SaleOrderId);
            // 6pt gap below the divider before the farmer block.
            DrawHLine(canvas, y); y += 6;
            y = DrawFarmerInfo(canvas, y, receipt.FarmerName, receipt.FarmerCode);
            y = DrawItemsTable(canvas, y, receipt.Items);
            // The 0.## format drops trailing zeros, so 1250.50 shows as "Rs 1250.5" and 1200 as
            // "Rs 1200".
            y = DrawRightAlignedBoldLabel(canvas, y + 6, $"{LblTotalDue}   Rs {receipt.TotalAmount:0.##}", 14);
            y = DrawPaymentBox(canvas, y + 4,
                               receipt.PaymentMode, receipt.ReceivedAmount, receipt.ReferenceNumber);
            y = DrawRightAlignedBoldLabel(canvas, y + 4, $"{LblBalance}   Rs {receipt.Balance:0.##}", 14);
            // Ignores the running y, because the footer is placed relative to the page bottom.
            DrawFooter(canvas, receipt.HatcheryName, receipt.Block, receipt.District);

            doc.EndPage();
        }

        logo?.Dispose();
        fish?.Dispose();
        // Reads the bytes after the document block has closed; the MemoryStream stays usable until
        // the end of the method.
        return ms.ToArray();
    }

    public static async Task<byte[]> GeneratePaymentReceiptAsync(PaymentReceiptDto receipt)
    {
        await EnsureFontAsync();
        var (logo, fish) = await LoadLogosAsync();

        using var ms = new MemoryStream();
        using (var doc = SKDocument.CreatePdf(ms))
        {
            using var canvas = doc.BeginPage(PageW, PageH);

            float y = Margin;
            y = DrawHeader(canvas, y, logo, fish, LblPayTitle);
            y = DrawMetaRowPayment(canvas, y, receipt.PaymentDate);
            DrawHLine(canvas, y); y += 6;
            y = DrawFarmerInfo(canvas, y, receipt.FarmerName, receipt.FarmerCode);
            // Uses a 14pt gap here instead of the 6pt used in the sale layout, because this
            // receipt has no items table above the line.
            y = DrawRightAlignedBoldLabel(canvas, y + 14, $"{LblPrevDue}   Rs {receipt.PreviousOutstanding:0.##}", 14);
            y = DrawPaymentBox(canvas, y + 4,
                               receipt.PaymentMode, receipt.AmountPaid, receipt.ReferenceNumber);
            y = DrawRightAlignedBoldLabel(canvas, y + 4, $"{LblBalance}   Rs {receipt.NewBalance:0.##}", 14);
            DrawFooter(canvas, receipt.HatcheryName, receipt.Block, receipt.District);

            doc.EndPage();
        }

        logo?.Dispose();
        fish?.Dispose();
        return ms.ToArray();
    }

    /// <summary>
    /// Writes the permanent copy first, then shares a duplicate from the cache directory. A file
    /// with the same name is overwritten in both places.
    /// </summary>
    public static async Task<string> SharePdfAsync(string fileName, byte[] pdfBytes)
    {
        // Permanent save in the app's Receipts folder
        var folder       = Path.Combine(FileSystem.AppDataDirectory, "Receipts");
        Directory.CreateDirectory(folder);
        var permanentPath = Path.Combine(folder, fileName);
        // WriteAllBytesAsync replaces any earlier receipt that has the same fileName.
        await File.WriteAllBytesAsync(permanentPath, pdfBytes);

        // Temp copy for sharing
        var tempPath = Path.Combine(FileSystem.CacheDirectory, fileName);
        // Shares the cache copy rather than the permanent file under AppDataDirectory.
        File.Copy(permanentPath, tempPath, overwrite: true);

        await Share.Default.RequestAsync(new ShareFileRequest
        {
            Title = fileName,
            File  = new ShareFile(tempPath, "application/pdf")
        });

        // Returned once the share request completes.
        return permanentPath;   // caller displays the path
    }

    /// <summary>Returns all PDFs saved in the app's Receipts folder, newest first.</summary>
    public static IReadOnlyList<ReceiptFileInfo> GetSavedReceipts()
    {
        var folder = Path.Combine(FileSystem.AppDataDirectory, "Receipts");
        // The folder exists only after a first SharePdfAsync call, so with nothing saved yet this
        // returns an empty list.
        if (!Directory.Exists(folder)) return [];

        // The receipt type comes only from the file name prefix, so a sale PDF has to be saved
        // with a name that starts with "SaleReceipt" to get the sale label.
        return Directory.GetFiles(folder, "*.pdf")
            .Select(p => new ReceiptFileInfo
            {
                FileName  = Path.GetFileName(p),
                FullPath  = p,
                CreatedOn = File.GetCreationTime(p),
                IsSaleReceipt = Path.GetFileName(p).StartsWith("SaleReceipt",
                                   StringComparison.OrdinalIgnoreCase),
            })
            .OrderByDescending(f => f.CreatedOn)
            .ToList();
    }

    /// <summary>Opens an existing saved PDF via the OS share/preview sheet.</summary>
    public static async Task OpenSavedReceiptAsync(string fullPath)
    {
        // A missing file is ignored silently, with no share sheet and no error.
        if (!File.Exists(fullPath)) return;

        // Copy to cache for sharing (cache may have been cleaned)
        var tempPath = Path.Combine(FileSystem.CacheDirectory, Path.GetFileName(fullPath));
        // The share sheet is given a fresh cache copy, overwriting any older copy with the same
        // name.
        File.Copy(fullPath, tempPath, overwrite: true);

        await Share.Default.RequestAsync(new ShareFileRequest
        {
            Title = Path.GetFileName(fullPath),
            File  = new ShareFile(tempPath, "application/pdf")
        });
    }

    // ── drawing helpers ────────────────────────────────────────────────────────

    private static float DrawHeader(
        SKCanvas canvas, float y,
        SKImage? logo, SKImage? fish,
        string title)
    {
        // With a 36pt top margin the header returns 36 + 56 + 26 + 6 = 124, which is where the
        // meta row starts.
        const float logoSize = 50f;

        // left logo (state emblem)
        if (logo != null)
            canvas.DrawImage(logo, SKRect.Create(Margin, y, logoSize, logoSize));

        // right logo (fish) — flush with the right margin
        if (fish != null)
            canvas.DrawImage(fish, SKRect.Create(PageW - Margin - logoSize, y, logoSize, logoSize));

        // dept name — centred in the gap between the two logos
        using (var paint = MakePaint(13, bold: true))
        {
            // available gap: Margin+logoSize+4=90 to 595-Margin-logoSize-4=505
            var textRect = new SKRect(Margin + logoSize + 4, y,
                                      PageW - Margin - logoSize - 4, y + logoSize);
            // Centred both ways within the 50pt band that spans the logos' height.
            DrawCentredText(canvas, DeptName, textRect, paint);
        }
        // Moves below the logos with a 6pt gap.
        y += logoSize + 6;

        // receipt title
        using (var paint = MakePaint(15, bold: true))
        {
            var textRect = new SKRect(Margin, y, PageW - Margin, y + 22);
            DrawCentredText(canvas, title, textRect, paint);
        }
        // Moves past the 22pt title band plus 4pt, then draws the divider and leaves 6pt beneath
        // it.
        y += 26;

        DrawHLine(canvas, y);
        return y + 6;
    }

    /// <summary>
    /// Date on the left, order id flush with the right margin. Both baselines sit at y + 12 and the
    /// row takes 18pt.
    /// </summary>
    private static float DrawMetaRowSale(SKCanvas canvas, float y, DateTime date, int orderId)
    {
        using var paint = MakePaint(10, bold: true);
        // The MMM month abbreviation comes from the current culture.
        DrawShapedText(canvas, $"Date : {date:dd-MMM-yyyy}", Margin, y + 12, paint);

        var rightText = $"Sale Order Id : {orderId}";
        float rightWidth = MeasureShapedText(rightText, paint);
        // Right-aligned by subtracting the shaped width from the right margin, so the text ends
        // exactly at x = 559.
        DrawShapedText(canvas, rightText, PageW - Margin - rightWidth, y + 12, paint);
        return y + 18;
    }

    /// <summary>
    /// Same row as the sale version, without the right-hand order id.
    /// </summary>
    private static float DrawMetaRowPayment(SKCanvas canvas, float y, DateTime date)
    {
        using var paint = MakePaint(10, bold: true);
        DrawShapedText(canvas, $"Date : {date:dd-MMM-yyyy}", Margin, y + 12, paint);
        return y + 18;
    }

    /// <summary>
    /// Two label-value rows of 16pt after a 6pt gap, so it returns y + 38. Each value starts where
    /// the shaped width of its bold label ends.
    /// </summary>
    private static float DrawFarmerInfo(
        SKCanvas canvas, float y,
        string farmerName, string? farmerCode)
    {
        y += 6;

        using var boldPaint   = MakePaint(10, bold: true);
        using var regularPaint = MakePaint(10);
        {
            float x = Margin;

            // mixed paint: Hindi label (Devanagari-capable) + English value
            DrawShapedText(canvas, LblFarmerName, x, y + 12, boldPaint);
            x += MeasureShapedText(LblFarmerName, boldPaint);
            DrawShapedText(canvas, farmerName, x, y + 12, regularPaint);
            y += 16;

            x = Margin;
            DrawShapedText(canvas, LblFarmerId, x, y + 12, boldPaint);
            x += MeasureShapedText(LblFarmerId, boldPaint);
            // A null code is printed as "-".
            DrawShapedText(canvas, farmerCode ?? "-", x, y + 12, regularPaint);
            y += 16;
        }

        return y;
    }

    /// <summary>
    /// Draws the header row, one 18pt row per item and an outer border, then returns the y below
    /// the last row. An empty list produces a header-only box 18pt tall.
    /// </summary>
    private static float DrawItemsTable(SKCanvas canvas, float y,
        List<SaleReceiptItemDto> items)
    {
        y += 6;

        // Column widths across the 523pt content area
        float[] colW = [135.98f, 135.98f, 67.99f, 94.14f, 88.91f];
        string[] headers = ["Species", "Stage", "Qty", "Rate", "Amount"];
        // Qty, Rate and Amount are right-aligned so their digits line up.
        bool[] rightAlign = [false, false, true, true, true];

        float tableTop = y;
        float rowH = 18;

        // header background
        using (var bg = new SKPaint { Color = new SKColor(0xC8, 0xE6, 0xC8), Style = SKPaintStyle.Fill })
        {
            // The fill is painted before the header text so the text stays on top.
            canvas.DrawRect(Margin, y, ContentW, rowH, bg);

            using (var hdr = MakePaint(9, bold: true))
            {
                float x = Margin;
                for (int i = 0; i < headers.Length; i++)
                {
                    DrawCellText(canvas, headers[i], x, y, colW[i], rowH, hdr, rightAlign[i]);
                    x += colW[i];
                }
                y += rowH;

                // data rows
                using var cell = MakePaint(9);
                using var rowLine = new SKPaint
                {
                    Color = new SKColor(0xBD, 0xBD, 0xBD), StrokeWidth = 0.4f, Style = SKPaintStyle.Stroke
                };
                foreach (var item in items)
                {
                    x = Margin;
                    DrawCellText(canvas, item.SpeciesName, x, y, colW[0], rowH, cell, false);
                    x += colW[0];
                    DrawCellText(canvas, item.StageName, x, y, colW[1], rowH, cell, false);
                    x += colW[1];
                    // N0 adds group separators and no decimals, so 12000 shows as "12,000" in
                    // cultures that use a comma.
                    DrawCellText(canvas, $"{item.Quantity:N0}", x, y, colW[2], rowH, cell, true);
                    x += colW[2];
                    // The rate is shown per UnitCount; a rate of 250 with UnitCount 1000 shows as
                    // "Rs 250/1000".
                    DrawCellText(canvas, $"Rs {item.RatePerUnitCount:0.##}/{item.UnitCount}", x, y, colW[3], rowH, cell, true);
                    x += colW[3];
                    DrawCellText(canvas, $"Rs {item.Amount:0.##}", x, y, colW[4], rowH, cell, true);
                    // Thin grey separator under each data row.
                    canvas.DrawLine(Margin, y + rowH, PageW - Margin, y + rowH, rowLine);
                    y += rowH;
                }

                // table border
                using var border = new SKPaint
                {
                    Color = SKColors.Black, StrokeWidth = 0.6f, Style = SKPaintStyle.Stroke
                };
                // Drawn last over the full height from tableTop, so for n items the box is 18 × (n
                // + 1) points tall and its border sits on top of the header fill.
                canvas.DrawRect(Margin, tableTop, ContentW, y - tableTop, border);

                return y;
            }
        }
    }

    /// <summary>
    /// A fixed box 32pt tall with one line of text at baseline y + 12. Long details are not wrapped
    /// and may run past the box.
    /// </summary>
    private static float DrawPaymentBox(
        SKCanvas canvas, float y,
        string mode, decimal amount, string? reference)
    {
        using (var boxPaint = new SKPaint { Color = SKColors.DarkGray, StrokeWidth = 0.6f, Style = SKPaintStyle.Stroke })
            canvas.DrawRect(Margin, y, ContentW, 32, boxPaint);

        using var boldPaint    = MakePaint(10, bold: true);
        using var regularPaint = MakePaint(10);
        {
            float x = Margin + 6;
            float textY = y + 12;

            DrawShapedText(canvas, "Payment Details : ", x, textY, boldPaint);
            x += MeasureShapedText("Payment Details : ", boldPaint);

            // For example "Rs 500   |   Cash", with "   |   Ref: …" added only when the reference
            // has non-whitespace content.
            var details = $"Rs {amount:0.##}   |   {mode}";
            if (!string.IsNullOrWhiteSpace(reference))
                details += $"   |   Ref: {reference}";

            DrawShapedText(canvas, details, x, textY, regularPaint);
        }

        return y + 32;
    }

    /// <summary>
    /// For 14pt text the baseline sits at y + 16 and the method returns y + 22.
    /// </summary>
    private static float DrawRightAlignedBoldLabel(SKCanvas canvas, float y,
        string text, float fontSize)
    {
        using var paint = MakePaint(fontSize, bold: true);
        float textW = MeasureShapedText(text, paint);
        DrawShapedText(canvas, text, PageW - Margin - textW, y + fontSize + 2, paint);
        return y + fontSize + 8;
    }

    private static void DrawFooter(
        SKCanvas canvas,
        string hatcheryName, string? block, string? district)
    {
        // The footer starts 98pt above the page bottom, at y = 744, wherever the content above it
        // ended.
        float y = PageH - 98;

        // divider
        DrawHLine(canvas, y);
        // Each label row advances by 14pt. Block and District rows are skipped when blank, and the
        // rows below them move up.
        y += 8;

        // Bold label + regular value inline, then the wrapped footer note
        using (var boldPaint    = MakePaint(9, bold: true))
        using (var regularPaint = MakePaint(9))
        using (var wrapPaint    = MakePaint(8, italic: true))
        {
            // Row 1: Hatchery/Farm Name
            float x = Margin;
            DrawShapedText(canvas, "Hatchery/Farm Name: ", x, y + 10, boldPaint);
            x += MeasureShapedText("Hatchery/Farm Name: ", boldPaint);
            DrawShapedText(canvas, hatcheryName, x, y + 10, regularPaint);
            y += 14;

            // Row 2: Block
            if (!string.IsNullOrWhiteSpace(block))
            {
                x = Margin;
                DrawShapedText(canvas, "Block : ", x, y + 10, boldPaint);
                x += MeasureShapedText("Block : ", boldPaint);
                DrawShapedText(canvas, block, x, y + 10, regularPaint);
                y += 14;
            }

            // Row 3: District
            if (!string.IsNullOrWhiteSpace(district))
            {
                x = Margin;
                DrawShapedText(canvas, "District : ", x, y + 10, boldPaint);
                x += MeasureShapedText("District : ", boldPaint);
                DrawShapedText(canvas, district, x, y + 10, regularPaint);
                y += 14;
            }

            // Row 4: Note — word-wrapped to the content width
            DrawWrappedText(canvas, LblFooterNote, Margin, y + 10, ContentW, wrapPaint);
        }

    }

    // ── paint & text helpers ───────────────────────────────────────────────────

    // Regular typeface for normal text, semi-bold for bold text
    private static SKPaint MakePaint(float size, bool bold = false, bool italic = false)
    {
        // bold selects the semi-bold face; no heavier weight is used anywhere.
        var face = bold ? TypefaceSemiBold : Typeface;
        
        return new SKPaint
        {
            Typeface   = face,
            TextSize   = size,
            // The fonts have no italic face, so italic text is slanted.
            TextSkewX  = italic ? -0.25f : 0f,
            Color      = SKColors.Black,
            IsAntialias = true,
        };
    }

    private static void DrawShapedText(SKCanvas canvas, string text,
        float x, float y, SKPaint paint)
    {
        // A new shaper is created and disposed on every call. y is the text baseline, not its top.
        using var shaper = new SkiaSharp.HarfBuzz.SKShaper(paint.Typeface);
        canvas.DrawShapedText(shaper, text, x, y, paint);
    }

    private static float MeasureShapedText(string text, SKPaint paint)
    {
        using var shaper = new SkiaSharp.HarfBuzz.SKShaper(paint.Typeface);
        // The shaped width is what every alignment and label-value offset in this class relies on.
        return shaper.Shape(text, paint).Width;
    }

    private static void DrawCentredText(SKCanvas canvas, string text,
        SKRect rect, SKPaint paint)
    {
        float w = MeasureShapedText(text, paint);
        // Horizontal centring: (rect width − text width) / 2 is added to the left edge.
        float x = rect.Left + (rect.Width - w) / 2;
        // Approximates vertical centring by taking TextSize as the text height. For a 50pt rect
        // and 13pt text the baseline lands 31.5pt below the top.
        float y = rect.Top + (rect.Height + paint.TextSize) / 2;
        DrawShapedText(canvas, text, x, y, paint);
    }

    private static void DrawCellText(SKCanvas canvas, string text,
        float x, float y, float w, float h, SKPaint paint, bool rightAlign)
    {
        float textW = MeasureShapedText(text, paint);
        // Keeps 3pt of padding from the cell's left or right edge.
        float tx = rightAlign ? x + w - textW - 3 : x + 3;
        DrawShapedText(canvas, text, tx, y + (h + paint.TextSize) / 2, paint);
    }

    private static void DrawHLine(SKCanvas canvas, float y)
    {
        using var paint = new SKPaint
        {
            Color = SKColors.Black, StrokeWidth = 0.8f, Style = SKPaintStyle.Stroke
        };
        canvas.DrawLine(Margin, y, PageW - Margin, y, paint);
    }

    /// <summary>
    /// Greedy wrap that puts words on a line until the shaped width would exceed maxW, then starts
    /// a new line lineH lower. A single word wider than maxW still gets a line of its own.
    /// </summary>
    private static void DrawWrappedText(SKCanvas canvas, string text, float x, float y,
        float maxW, SKPaint paint)
    {
        // Splitting on single spaces turns consecutive spaces into empty words, and each empty
        // word adds just one space.
        var words = text.Split(' ');
        var sb    = new System.Text.StringBuilder();
        float lineH = paint.TextSize + 4;

        foreach (var word in words)
        {
            var candidate = sb.Length > 0 ? sb + " " + word : word;
            // The sb.Length check stops the first word of a line from triggering a flush of an
            // empty line.
            if (MeasureShapedText(candidate, paint) > maxW && sb.Length > 0)
            {
                DrawShapedText(canvas, sb.ToString(), x, y, paint);
                y        += lineH;
                sb.Clear();
            }
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(word);
        }
        // Draws the remaining partial line; a line is only drawn during the loop when the next
        // word would overflow.
        if (sb.Length > 0)
            DrawShapedText(canvas, sb.ToString(), x, y, paint);
    }

    /// <summary>
    /// Each image is loaded on its own, so a missing or undecodable file leaves only that slot
    /// null.
    /// </summary>
    private static async Task<(SKImage? logo, SKImage? fish)> LoadLogosAsync()
    {
        SKImage? logo = null, fish = null;
        try
        {
            using var s = await FileSystem.OpenAppPackageFileAsync("uklogo.png");
            using var ms = new MemoryStream(); await s.CopyToAsync(ms);
            // FromEncodedData gets the whole buffered file; it returns null when the bytes do not
            // decode as an image.
            logo = SKImage.FromEncodedData(ms.ToArray());
        }
        catch { }
        try
        {
            using var s = await FileSystem.OpenAppPackageFileAsync("ihmslogo.png");
            using var ms = new MemoryStream(); await s.CopyToAsync(ms);
            fish = SKImage.FromEncodedData(ms.ToArray());
        }
        catch { }
        return (logo, fish);
    }
}

// ── Simple display record ──────────────────────────────────────────────────
public sealed class ReceiptFileInfo
{
    public string   FileName      { get; init; } = string.Empty;
    public string   FullPath      { get; init; } = string.Empty;
    public DateTime CreatedOn     { get; init; }
    public bool     IsSaleReceipt { get; init; }

    /// <summary>
    /// The label follows IsSaleReceipt, which depends only on the file name prefix.
    /// </summary>
    public string TypeLabel   => IsSaleReceipt ? "Sale Receipt" : "Payment Receipt";
    /// <summary>
    /// Shows the file's creation time with 24-hour HH, separated from the date by two spaces.
    /// </summary>
    public string DateDisplay => CreatedOn.ToString("dd-MMM-yyyy  HH:mm");
}
