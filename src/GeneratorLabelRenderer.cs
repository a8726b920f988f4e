/*
 * Renders a label request into a bitmap sized at eight dots per millimetre, with an optional
 * header band, the Code 128 or QR symbol, an optional text caption and an optional demo line
 * stacked top to bottom. PngBase64 and Print both call Render, so a bitmap is produced only after
 * the size and density checks pass. PrintLabel prints the bitmap once per copy at the paper's
 * physical size. SelfTest renders a set of sample requests, checks their size and that they hold
 * both black and white pixels, then runs the shelf batch checks and writes a JSON report.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Text.Json;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;

namespace PVZScannerBridge;

static class GeneratorLabelRenderer
{
    /// <summary>
    /// Pixel density for every bitmap here, so a millimetre size times this gives dots, for example
    /// 30 mm becomes 240.
    /// </summary>
    internal const int DotsPerMm = 8;

    /// <summary>
    /// The caller owns and must dispose the returned bitmap. Any failure disposes it and rethrows,
    /// so an exception never leaks a bitmap.
    /// </summary>
    internal static Bitmap Render(GeneratorLabelRequest request)
    {
        var (widthMm, heightMm) = request.Dimensions;
        int widthDots = widthMm * DotsPerMm;
        int heightDots = heightMm * DotsPerMm;
        var bitmap = new Bitmap(widthDots, heightDots, PixelFormat.Format24bppRgb);
        try
        {
            using var graphics = Graphics.FromImage(bitmap);
            graphics.Clear(Color.White);
            graphics.SmoothingMode = SmoothingMode.None;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
            // The side padding is about 3.8% of the width with a floor of 8 dots. A 30x20 label
            // gives 240 by 160 dots and round(9.12) = 9.
            int padding = Math.Max(8, (int)Math.Round(widthDots * 0.038));
            // The flag is true when Market is anything other than the string universal, and only
            // then is the header band reserved and drawn.
            bool hasHeader = request.Market != "universal";
            // Band heights have three tiers: labels up to 20 mm tall, labels at least 120 mm tall,
            // and everything in between.
            int headerHeight = hasHeader ? (heightMm <= 20 ? 15 : heightMm >= 120 ? 52 : 26) : 0;
            int captionHeight = request.Caption ? (heightMm <= 20 ? 19 : heightMm >= 120 ? 44 : 25) : 0;
            int demoHeight = request.IsDemo ? (heightMm <= 20 ? 13 : heightMm >= 120 ? 32 : 18) : 0;
            // Content is what remains once the padding and all enabled bands are removed. For
            // 30x20 with every band on, the width is 240-18 = 222 and the height is
            // 160-18-15-19-13 = 95.
            var content = new Rectangle(padding, padding + headerHeight, widthDots - padding * 2, heightDots - padding * 2 - headerHeight - captionHeight - demoHeight);
            // This rejects layouts that leave too little room for any symbol before any encoding
            // is attempted.
            if (content.Width < 30 || content.Height < 28)
                throw new ArgumentException("Для этого оформления выберите этикетку большего размера.");

            if (hasHeader)
            {
                using var primaryFont = new Font("Arial", heightMm <= 20 ? 6.1f : heightMm >= 120 ? 23 : 9, FontStyle.Bold, GraphicsUnit.Pixel);
                using var secondaryFont = new Font("Arial", heightMm <= 20 ? 5.0f : heightMm >= 120 ? 17 : 7.4f, FontStyle.Regular, GraphicsUnit.Pixel);
                using var leftFormat = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
                using var rightFormat = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
                // The market title takes the left 53% and the kind title the right part after 54%.
                // Both are ellipsis-trimmed, so long titles never spill into each other.
                graphics.DrawString(request.MarketTitle, primaryFont, Brushes.Black, new RectangleF(padding, padding, widthDots * 0.53f, headerHeight), leftFormat);
                graphics.DrawString(request.KindTitle, secondaryFont, Brushes.Black, new RectangleF(widthDots * 0.54f, padding, widthDots * 0.44f - padding, headerHeight), rightFormat);
            }

            var writer = new MultiFormatWriter();
            // QR gets a 4-module quiet zone and Code 128 gets 10. Both are encoded as UTF-8, so
            // non-ASCII text such as Cyrillic can be encoded.
            var hints = new System.Collections.Generic.Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = request.Format == "qr" ? 4 : 10, [EncodeHintType.CHARACTER_SET] = "UTF-8" };
            if (request.Format == "qr") hints[EncodeHintType.ERROR_CORRECTION] = ErrorCorrectionLevel.M;
            var barcodeFormat = request.Format == "qr" ? BarcodeFormat.QR_CODE : BarcodeFormat.CODE_128;
            // Encoding at size 0 by 0 returns the symbol's minimum size in modules, quiet zone
            // included, which the density checks below compare against.
            var measured = writer.encode(request.Text, barcodeFormat, 0, 0, hints);
            // Code 128 needs at least 1.35 dots per module across the content width. For example,
            // a 222-dot width allows a symbol of at most 164 modules.
            if (request.Format == "barcode" && content.Width / (double)measured.Width < 1.35)
                throw new ArgumentException("Штрихкод слишком длинный для этой ширины. Выберите более крупную этикетку или QR.");
            // QR needs at least 2 dots per module on the shorter content side, because the symbol
            // is drawn square.
            if (request.Format == "qr" && Math.Min(content.Width, content.Height) / (double)measured.Width < 2)
                throw new ArgumentException("QR-код слишком плотный для этого размера. Выберите этикетку больше.");
            // A QR symbol is drawn as the largest square centred in the content area. A barcode
            // fills the whole content rectangle.
            var codeRect = request.Format == "qr"
                ? new Rectangle(content.Left + (content.Width - Math.Min(content.Width, content.Height)) / 2, content.Top + (content.Height - Math.Min(content.Width, content.Height)) / 2, Math.Min(content.Width, content.Height), Math.Min(content.Width, content.Height))
                : content;
            // The second encode scales the symbol to the target rectangle in dots, so the matrix
            // coordinates map one to one onto bitmap pixels from codeRect's corner.
            var matrix = writer.encode(request.Text, barcodeFormat, codeRect.Width, codeRect.Height, hints);

            for (int y = 0; y < matrix.Height; y++)
            {
                int runStart = -1;
                // The loop runs one step past the last column, where black is forced false, so a
                // run that touches the right edge is still flushed. Each horizontal run of black
                // is filled as one rectangle rather than pixel by pixel.
                for (int x = 0; x <= matrix.Width; x++)
                {
                    bool black = x < matrix.Width && matrix[x, y];
                    if (black && runStart < 0) runStart = x;
                    if (!black && runStart >= 0)
                    {
                        graphics.FillRectangle(Brushes.Black, codeRect.Left + runStart, codeRect.Top + y, x - runStart, 1);
                        runStart = -1;
                    }
                }
            }

            if (request.Caption)
            {
                // Mid-size labels scale the caption to the width and text length and clamp the
                // result to 9 to 16 px. For 58x40 with 14 characters: 464 / max(12, 11.2) ≈ 38.7,
                // which is clamped to 16.
                int fontSize = heightMm >= 120 ? 22 : heightMm <= 20 ? 11 : Math.Clamp((int)Math.Round(widthDots / Math.Max(12d, request.Text.Length * 0.8)), 9, 16);
                using var captionFont = new Font("Arial", fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
                using var captionFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
                // Line breaks become spaces, and NoWrap with ellipsis keeps the caption on the
                // single line just below the symbol.
                graphics.DrawString(request.Text.Replace("\r", " ").Replace("\n", " "), captionFont, Brushes.Black, new RectangleF(padding, codeRect.Bottom + 1, widthDots - padding * 2, captionHeight - 2), captionFormat);
            }
            if (request.IsDemo)
            {
                using var demoFont = new Font("Arial", heightMm <= 20 ? 6 : heightMm >= 120 ? 17 : 8, FontStyle.Bold, GraphicsUnit.Pixel);
                using var demoFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                // The demo line sits in the bottom band, inside the padding.
                graphics.DrawString("ДЕМО - НЕ ЯРЛЫК ЗАКАЗА", demoFont, Brushes.Black, new RectangleF(padding, heightDots - padding - demoHeight, widthDots - padding * 2, demoHeight), demoFormat);
            }
            return bitmap;
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns the rendered label as Base64 PNG text. The bitmap and stream are disposed before
    /// returning.
    /// </summary>
    internal static string PngBase64(GeneratorLabelRequest request)
    {
        using var bitmap = Render(request);
        using var memory = new MemoryStream();
        bitmap.Save(memory, ImageFormat.Png);
        return Convert.ToBase64String(memory.ToArray());
    }

    internal static void Print(GeneratorLabelRequest request, string printerName, decimal printOffsetXmm)
    {
        using var bitmap = Render(request);
        PrintLabel(bitmap, request.Paper, request.Copies, printerName, printOffsetXmm, "FendaNia " + (request.Format == "qr" ? "QR" : "Code 128"));
    }

    /// <summary>
    /// The paper name is resolved to millimetres on its own, so the page size follows the paper
    /// string and not the bitmap's pixel size.
    /// </summary>
    internal static void PrintLabel(Bitmap label, string paper, int copies, string printerName, decimal printOffsetXmm, string documentName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            throw new InvalidOperationException("Сначала выберите принтер в разделе «Принтер».");
        // The printer is checked here, before anything else, so a missing selection fails without
        // building a print document.
        var (widthMm, heightMm) = GeneratorLabelRequest.PaperDimensions(paper);
        using var document = new PrintDocument();
        document.DocumentName = documentName;
        document.PrinterSettings.PrinterName = printerName;
        if (!document.PrinterSettings.IsValid)
            throw new InvalidOperationException("Выбранный принтер недоступен.");
        // PaperSize takes hundredths of an inch, so 58 mm becomes round(228.3) = 228.
        document.DefaultPageSettings.PaperSize = new PaperSize("FendaNia Generator " + paper, (int)Math.Round(widthMm * 100d / 25.4), (int)Math.Round(heightMm * 100d / 25.4));
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        // StandardPrintController prints without the status dialog that Windows Forms would
        // otherwise show.
        document.PrintController = new StandardPrintController();
        // The handler captures this page counter, so the print loop continues until it reaches the
        // copies value. The first page is always printed, so a copies value of 0 or less still
        // gives one page.
        int printed = 0;
        document.PrintPage += (_, e) =>
        {
            // Without a Graphics object the job stops at once and the page is not counted.
            if (e.Graphics is null) { e.HasMorePages = false; return; }
            RectangleF printable;
            // Reading the printable area can throw for a bad printer or driver. An empty rectangle
            // is then passed on instead.
            try { printable = e.PageSettings.PrintableArea; }
            catch (Exception ex) when (ex is InvalidPrinterException or Win32Exception) { printable = RectangleF.Empty; }
            // The graphics state is saved and restored in finally, so the unit and drawing modes
            // set here do not carry over to other pages.
            var state = e.Graphics.Save();
            RectangleF destination;
            try
            {
                e.Graphics.PageUnit = GraphicsUnit.Display;
                // The true flag is passed only for an exact 210 by 297 paper. The image is drawn
                // into whatever rectangle this call returns.
                destination = ShelfLabelRenderer.GetPrintPageBounds(e.PageBounds, printable, e.Graphics.VisibleClipBounds, widthMm == 210 && heightMm == 297, (float)printOffsetXmm);
                e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                // Nearest-neighbour sampling with half-pixel offset keeps the bar edges hard when
                // the bitmap is scaled to the page.
                e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
                e.Graphics.DrawImage(label, destination);
            }
            finally { e.Graphics.Restore(state); }
            printed++;
            e.HasMorePages = printed < copies;
        };
        document.Print();
    }

    /// <summary>
    /// Returns 0 on success and 1 on any failure, with the error written to standard error, so it
    /// can serve as a process exit code.
    /// </summary>
    internal static int SelfTest(string reportPath)
    {
        int rendered = 0;
        try
        {
            // The samples cover all three size tiers, every header market, both formats, a case
            // without caption and a multi-copy request.
            var samples = new[]
            {
                new GeneratorLabelRequest("universal", "barcode", "barcode", "107-1", "30x20", true, 1),
                new GeneratorLabelRequest("universal", "qr", "qr", "https://labels.example", "30x20", true, 1),
                new GeneratorLabelRequest("ozon", "product", "barcode", "OZN-DEMO-107-1", "58x40", true, 1),
                new GeneratorLabelRequest("wb", "box", "qr", "WB-DEMO-BOX-9421", "58x40", true, 1),
                new GeneratorLabelRequest("yandex", "order", "barcode", "YM-DEMO-9421", "100x50", false, 2),
                new GeneratorLabelRequest("universal", "qr", "qr", "Код ПВЗ 107-1", "40x30", true, 1),
                new GeneratorLabelRequest("universal", "qr", "qr", "Код ПВЗ 107-1", "40x40", true, 1),
                new GeneratorLabelRequest("universal", "barcode", "barcode", "107-1", "43x25", true, 1),
                new GeneratorLabelRequest("universal", "barcode", "barcode", "12345", "50x30", true, 1),
                new GeneratorLabelRequest("universal", "barcode", "barcode", "12345", "58x30", true, 1),
                new GeneratorLabelRequest("universal", "qr", "qr", "https://labels.example", "60x40", true, 1),
                new GeneratorLabelRequest("universal", "barcode", "barcode", "12345", "75x50", true, 1),
                new GeneratorLabelRequest("universal", "qr", "qr", "https://labels.example", "75x120", true, 1),
                new GeneratorLabelRequest("universal", "qr", "qr", "Код ПВЗ 107-1", "A4 (210x297)", true, 1)
            };
            foreach (var request in samples)
            {
                using var bitmap = Render(request);
                var (widthMm, heightMm) = request.Dimensions;
                if (bitmap.Width != widthMm * DotsPerMm || bitmap.Height != heightMm * DotsPerMm)
                    throw new Exception("Unexpected generator dimensions.");
                bool hasBlack = false;
                bool hasWhite = false;
                // Only every third pixel in each direction is sampled. A red channel below 30
                // counts as black and one above 220 counts as white.
                for (int y = 0; y < bitmap.Height; y += 3)
                    for (int x = 0; x < bitmap.Width; x += 3)
                    {
                        var color = bitmap.GetPixel(x, y);
                        hasBlack |= color.R < 30;
                        hasWhite |= color.R > 220;
                    }
                if (!hasBlack || !hasWhite) throw new Exception("Barcode image is blank.");
                rendered++;
            }
            int shelfRendered = ShelfBatchSelfTest();
            var report = JsonSerializer.Serialize(new { passed = rendered, shelfBatchPassed = shelfRendered, generator = "Code128 / QR", realPrinterTested = false });
            // The report folder is created first, so a path into a missing directory still works.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath))!);
            File.WriteAllText(reportPath, report);
            Console.WriteLine(report);
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("Generator self-test: " + error);
            return 1;
        }
    }

    /// <summary>
    /// Returns 2 for the two parsing checks plus one for each paper size whose renders pass.
    /// </summary>
    private static int ShelfBatchSelfTest()
    {
        // Returns the bounding box of pixels with red below 128. With no ink, right stays at -1,
        // so the width comes out non-positive and the check below fails.
        static Rectangle InkBounds(Bitmap bitmap)
        {
            int left = bitmap.Width, top = bitmap.Height, right = -1, bottom = -1;
            for (int y = 0; y < bitmap.Height; y++)
            for (int x = 0; x < bitmap.Width; x++)
                if (bitmap.GetPixel(x, y).R < 128)
                {
                    left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                }
            return Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        }
        using var document = JsonDocument.Parse("{\"mode\":\"list\",\"list\":\"100, 1\\n100; 999999\",\"paper\":\"30x20\",\"copies\":2}");
        var request = ShelfBatchRequest.Read(document.RootElement);
        // This checks that commas, semicolons and newlines all split the list, that the repeated
        // 100 is dropped while first-seen order is kept, and that copies is read.
        if (!request.Numbers.SequenceEqual(new[] { "100", "1", "999999" }) || request.Copies != 2)
            throw new Exception("Shelf batch list order, duplicate removal or copies are incorrect.");
        using var rangeDocument = JsonDocument.Parse("{\"mode\":\"range\",\"start\":\"121\",\"end\":\"150\",\"paper\":\"30x20\",\"copies\":1}");
        var rangeNumbers = ShelfBatchRequest.Read(rangeDocument.RootElement).Numbers;
        // 121 to 150 must produce 30 numbers, so both ends are included.
        if (rangeNumbers.Length != 30 || rangeNumbers[0] != "121" || rangeNumbers[^1] != "150")
            throw new Exception("Shelf batch range must include both ends.");
        int rendered = 2;
        foreach (var paper in new[] { "30x20", "40x30", "58x40" })
        {
            var paperRequest = request with { Paper = paper };
            // One fit is computed per paper and shared by every number, which is what lets the
            // later check require equal glyph heights.
            var fit = ShelfBatchLabels.Fit(paperRequest, 0);
            var glyphHeights = new System.Collections.Generic.List<int>();
            foreach (var number in paperRequest.Numbers)
            {
                using var bitmap = ShelfBatchLabels.Render(number, paper, fit);
                var bounds = InkBounds(bitmap);
                // Centring allows up to 3 pixels of difference between the left and right margins,
                // and between the top and bottom margins. Ink must also stay at least one pixel
                // from the top and left edges.
                if (bounds.Width <= 0 || bounds.Height <= 0 || bounds.Left < 1 || bounds.Top < 1 || Math.Abs(bounds.Left + bounds.Right - bitmap.Width) > 3 || Math.Abs(bounds.Top + bounds.Bottom - bitmap.Height) > 3)
                    throw new Exception($"Shelf batch glyphs are off-center or clipped ({paper}, {number}).");
                glyphHeights.Add(bounds.Height);
            }
            // Glyph heights may differ by at most 2 pixels or 5% of the tallest, whichever is
            // larger.
            if (glyphHeights.Max() - glyphHeights.Min() > Math.Max(2, glyphHeights.Max() * 0.05d))
                throw new Exception("Shelf batch digits use different sizes (" + paper + ").");
            rendered++;
        }
        return rendered;
    }
}
