/*
 * Draws a shelf label as three horizontal bands inside the printable area: an optional name row at
 * the top, the cell number filling the middle, and an optional date/time row at the bottom. Each
 * string is drawn as a glyph outline that may be squeezed horizontally to fit. Render makes a 300
 * dpi bitmap and calls Draw with 3 units per hundredth of an inch. Print callers pass their own
 * Graphics and bounds instead, and GetPrintPageBounds can shift those bounds first. DrawGlyphText
 * positions each band through a temporary transform and then restores the Graphics state, so one
 * band's transform never reaches the next.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PVZScannerBridge;

internal static class ShelfLabelRenderer
{
    /// <summary>
    /// DrawGlyphText trims Align and compares it case-insensitively: "left" and "right" are
    /// honoured, and any other value centres the text.
    /// </summary>
    internal sealed record TextStyleSpec(
        string Align = "center",
        bool Bold = false,
        bool Italic = false,
        bool Underline = false
    )
    {
        /// <summary>
        /// Only Bold and Italic reach the outline path, because DrawGlyphText masks the style.
        /// Underline is read from the record and drawn there as a separate line.
        /// </summary>
        internal FontStyle ToDrawingStyle() =>
            (Bold ? FontStyle.Bold : FontStyle.Regular)
            | (Italic ? FontStyle.Italic : FontStyle.Regular)
            | (Underline ? FontStyle.Underline : FontStyle.Regular);
    }

    /// <summary>
    /// Result owns the bitmap, and disposing the Result disposes the bitmap. TitleLines and
    /// FontReduced are fixed values.
    /// </summary>
    internal sealed class Result : IDisposable
    {
        internal Bitmap Image { get; }

        /// <summary>
        /// ActualTitlePt uses the same size formula as the title font in Draw. For example, a
        /// non-A4 label at 150% gives 8 × 150 / 100 = 12 pt.
        /// </summary>
        internal float ActualTitlePt { get; }
        internal int TitleLines => 1;
        internal bool FontReduced => false;
        internal Result(Bitmap image, float titlePt)
        {
            Image = image;
            ActualTitlePt = titlePt;
        }
        public void Dispose() => Image.Dispose();
    }
    /// <summary>
    /// The pixel size is millimetres × 300 / 25.4, rounded. A 58 mm width gives 685.04, so 685 px.
    /// A floor of 1 px keeps the Bitmap valid for zero or negative sizes.
    /// </summary>
    internal static Result Render(
        int widthMm,
        int heightMm,
        bool isA4,
        string title,
        string cell,
        bool showTitle,
        bool showDate,
        bool showTime,
        DateTime printedAt,
        TextStyleSpec? titleStyle = null,
        TextStyleSpec? numberStyle = null,
        TextStyleSpec? footerStyle = null,
        int titleScalePercent = 100,
        int numberScalePercent = 100,
        int footerScalePercent = 100
    )
    {
        var bitmap = new Bitmap(
            Math.Max(1, (int)Math.Round(widthMm * 300d / 25.4d)),
            Math.Max(1, (int)Math.Round(heightMm * 300d / 25.4d)),
            System.Drawing.Imaging.PixelFormat.Format24bppRgb
        );
        bitmap.SetResolution(300f, 300f);
        try
        {
            using Graphics g = Graphics.FromImage(bitmap);
            // Pixel units at 300 dpi give 3 px per hundredth of an inch. That matches the
            // unitsPerHundredthInch value passed below.
            g.PageUnit = GraphicsUnit.Pixel;
            Draw(
                g,
                new RectangleF(0, 0, bitmap.Width, bitmap.Height),
                cell,
                widthMm,
                isA4,
                title,
                showTitle,
                showDate,
                showTime,
                printedAt,
                unitsPerHundredthInch: 3f,
                titleStyle: titleStyle,
                numberStyle: numberStyle,
                footerStyle: footerStyle,
                titleScalePercent: titleScalePercent,
                numberScalePercent: numberScalePercent,
                footerScalePercent: footerScalePercent
            );
            return new Result(bitmap, (isA4 ? 18f : 8f) * titleScalePercent / 100f);
        }
        catch
        {
            // On success the bitmap passes to Result. Only a failed draw disposes it here.
            bitmap.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Only X changes. For non-A4 labels, when the printer's printable area and the local clip
    /// agree in width to within one unit, X shifts by the gap between their left edges. The user
    /// offset in millimetres is then added. For example, 2 mm adds about 7.87 units.
    /// </summary>
    internal static RectangleF GetPrintPageBounds(
        Rectangle pageBounds,
        RectangleF printerPrintableArea,
        RectangleF localPrintClip,
        bool isA4,
        float offsetMm
    )
    {
        RectangleF bounds = pageBounds;
        if (
            !isA4
            && printerPrintableArea.Width > 0f
            && localPrintClip.Width > 0f
            && printerPrintableArea.Left >= bounds.Left
            && printerPrintableArea.Left < bounds.Right
            && float.IsFinite(localPrintClip.Left)
            && Math.Abs(printerPrintableArea.Width - localPrintClip.Width) <= 1f
        )
            bounds.X += localPrintClip.Left - printerPrintableArea.Left;
        // 1 мм ≈ 3,937 сотых дюйма.
        bounds.X += offsetMm * 3.937008f;
        return bounds;
    }

    /// <summary>
    /// Coordinates can be in any unit, and unitsPerHundredthInch converts the layout constants. Use
    /// 1 for a print page measured in hundredths of an inch, and 3 for the 300 dpi bitmap.
    /// </summary>
    internal static void Draw(
        Graphics g,
        RectangleF bounds,
        string code,
        int widthMm,
        bool isA4,
        string pvzName,
        bool printPvz,
        bool printDate,
        bool printTime,
        DateTime printedAt,
        float unitsPerHundredthInch = 1f,
        RectangleF? printerPrintableArea = null,
        TextStyleSpec? titleStyle = null,
        TextStyleSpec? numberStyle = null,
        TextStyleSpec? footerStyle = null,
        int titleScalePercent = 100,
        int numberScalePercent = 100,
        int footerScalePercent = 100
    )
    {
        g.Clear(Color.White);
        g.SmoothingMode = SmoothingMode.HighQuality;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // By default all three lines are centred, and only the number is bold.
        titleStyle ??= new("center");
        numberStyle ??= new("center", true);
        footerStyle ??= new("center");
        // 1.968504 hundredths of an inch is 0.5 mm. For non-A4 labels this margin is cut from
        // every side, about 5.9 px on the bitmap.
        float marginUnits = 1.968504f * unitsPerHundredthInch;
        RectangleF paper = bounds;
        // On A4 the label uses a block inset 12% from the left and top, 76% of the page width and
        // 55% of its height. For a 210 mm width that block is 159.6 mm wide.
        RectangleF printableArea = isA4
            ? new(
                paper.Left + paper.Width * 0.12f,
                paper.Top + paper.Height * 0.12f,
                paper.Width * 0.76f,
                paper.Height * 0.55f
            )
            : RectangleF.FromLTRB(
                paper.Left + marginUnits,
                paper.Top + marginUnits,
                paper.Right - marginUnits,
                paper.Bottom - marginUnits
            );
        RectangleF textClip = printableArea;
        // The text clip narrows to the printer's printable area only when the overlap is at least
        // 1 unit in each direction. Otherwise the whole label area is kept.
        if (printerPrintableArea is RectangleF pp)
        {
            RectangleF safeInsidePrinter = RectangleF.Intersect(printableArea, pp);
            if (safeInsidePrinter.Width >= 1f && safeInsidePrinter.Height >= 1f)
                textClip = safeInsidePrinter;
        }
        // Row heights are given in hundredths of an inch. The title row is reserved whenever
        // printPvz is set, even if the name is blank and nothing is drawn in it.
        float titleRowH = (isA4 ? 70f : 18f) * unitsPerHundredthInch;
        float footerRowH = (isA4 ? 65f : 18f) * unitsPerHundredthInch;
        float footerReserve = printDate || printTime ? footerRowH : 0f;
        float titleOffset = printPvz ? titleRowH : 0f;
        using SolidBrush black = new(Color.Black);
        using Font titleFont = new(
            "Arial",
            (isA4 ? 18f : 8f) * titleScalePercent / 100f,
            titleStyle.ToDrawingStyle()
        );
        using Font numberFont = new(
            "Arial",
            (isA4
                ? Math.Clamp(280f / Math.Max(code.Length, 3), 34f, 90f)
                : Math.Clamp(widthMm / (float)Math.Max(code.Length, 3) * 3f, 14f, 38f))
            * numberScalePercent
            / 100f,
            numberStyle.ToDrawingStyle()
        );
        using Font footerFont = new(
            "Arial",
            (isA4 ? 18f : 8f) * footerScalePercent / 100f,
            footerStyle.ToDrawingStyle()
        );
        // Whitespace-only names and codes are skipped, but their space in the layout stays
        // reserved.
        if (printPvz && !string.IsNullOrWhiteSpace(pvzName))
            DrawGlyphText(
                g,
                pvzName,
                titleFont,
                black,
                new RectangleF(printableArea.Left, printableArea.Top, printableArea.Width, titleRowH),
                textClip,
                titleStyle,
                unitsPerHundredthInch
            );
        float contentTop = printableArea.Top + titleOffset;
        // The number takes whatever height is left between the title and footer reserves, with a
        // minimum of 1 unit. The number font size first divides by at least 3 characters and is
        // clamped, and only then is the percentage applied. For example, 58 mm with code "12345"
        // gives 58 / 5 × 3 = 34.8 pt. On A4, code "123" gives 93.3, clamped to 90.
        float contentHeight = Math.Max(1f, printableArea.Bottom - contentTop - footerReserve);
        if (!string.IsNullOrWhiteSpace(code))
            DrawGlyphText(
                g,
                code,
                numberFont,
                black,
                new RectangleF(printableArea.Left, contentTop, printableArea.Width, contentHeight),
                textClip,
                numberStyle,
                unitsPerHundredthInch
            );
        if (footerReserve > 0)
        {
            // The date and time are joined by a space only when both are printed.
            string footer =
                (printDate ? printedAt.ToString("dd.MM.yyyy") : "")
                + (printDate && printTime ? " " : "")
                + (printTime ? printedAt.ToString("HH:mm") : "");
            DrawGlyphText(
                g,
                footer,
                footerFont,
                black,
                new RectangleF(
                    printableArea.Left,
                    printableArea.Bottom - footerRowH,
                    printableArea.Width,
                    footerRowH
                ),
                textClip,
                footerStyle,
                unitsPerHundredthInch
            );
        }
    }

    /// <summary>
    /// Text is drawn as a filled outline sized in world units, not through the font's device size.
    /// So the same layout holds on the bitmap and on a print page.
    /// </summary>
    private static void DrawGlyphText(
        Graphics g,
        string value,
        Font font,
        Brush brush,
        RectangleF row,
        RectangleF printableArea,
        TextStyleSpec style,
        float unitsPerHundredthInch
    )
    {
        if (string.IsNullOrEmpty(value) || row.Width <= 0f || row.Height <= 0f)
            return;

        // Points × 100 / 72 gives hundredths of an inch. For example, 8 pt at 3 units per
        // hundredth is about 33.3 units per em.
        float emUnits = font.SizeInPoints * 1.3888888f * unitsPerHundredthInch;
        using StringFormat typographic = new(StringFormat.GenericTypographic)
        {
            FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip,
            Trimming = StringTrimming.None,
        };
        using GraphicsPath path = new();
        FontStyle pathStyle = font.Style & (FontStyle.Bold | FontStyle.Italic);
        path.AddString(value, font.FontFamily, (int)pathStyle, emUnits, PointF.Empty, typographic);
        // The ink bounds of the actual glyphs are used for positioning, not line metrics. Leading
        // and side bearings therefore do not shift the text.
        RectangleF outline = path.GetBounds();
        if (outline.Width <= 0f || outline.Height <= 0f)
            return;

        // The horizontal limits are the row clipped to the printable area. If the two do not
        // overlap, the full row is used instead.
        float rowLeft = Math.Max(row.Left, printableArea.Left);
        float rowRight = Math.Min(row.Right, printableArea.Right);
        if (rowRight <= rowLeft)
        {
            rowLeft = row.Left;
            rowRight = row.Right;
        }
        // Padding is 0.2% of the row width on each side, for example 1.2 units on a 600-unit row.
        // It is dropped if the row is too narrow for it.
        float glyphPadding = row.Width * 0.002f;
        float segmentLeft = rowLeft + glyphPadding;
        float segmentRight = rowRight - glyphPadding;
        if (segmentRight <= segmentLeft)
        {
            segmentLeft = rowLeft;
            segmentRight = rowRight;
        }
        string align = style.Align?.Trim().ToLowerInvariant() ?? "center";
        float centerX = row.Left + row.Width / 2f;
        float visibleOuter;
        float anchorX;
        switch (align)
        {
            case "left":
                visibleOuter = segmentRight - segmentLeft;
                anchorX = segmentLeft;
                break;
            case "right":
                visibleOuter = segmentRight - segmentLeft;
                anchorX = segmentRight;
                break;
            default:
                // Centred text stays centred on the row's middle, clamped into the visible
                // segment. Its width is limited to twice the distance to the nearer edge. For
                // example, a segment of 10–500 with centre 300 allows 400 units. If the centre
                // sits within 1 unit of an edge, the text is recentred on the segment instead.
                float visibleCenter = Math.Clamp(centerX, segmentLeft, segmentRight);
                float sideLimit = Math.Min(
                    visibleCenter - segmentLeft,
                    segmentRight - visibleCenter
                );
                if (sideLimit < 1f)
                {
                    visibleCenter = (segmentLeft + segmentRight) / 2f;
                    sideLimit = (segmentRight - segmentLeft) / 2f;
                }
                visibleOuter = Math.Max(1f, sideLimit * 2f);
                anchorX = visibleCenter;
                break;
        }
        visibleOuter = Math.Max(1f, visibleOuter);
        // Строка, которая не помещается, сжимается только по горизонтали.
        float scaleX = Math.Min(1f, visibleOuter / outline.Width);
        float drawnWidth = outline.Width * scaleX;
        float drawLeft = align switch
        {
            "left" => anchorX,
            "right" => anchorX - drawnWidth,
            _ => anchorX - drawnWidth / 2f,
        };
        // The ink box is centred vertically in the row. Text taller than the row overflows above
        // and below equally.
        float drawTop = row.Top + (row.Height - outline.Height) / 2f;
        GraphicsState state = g.Save();
        try
        {
            using Matrix transform = new(
                scaleX,
                0f,
                0f,
                1f,
                drawLeft - outline.Left * scaleX,
                drawTop - outline.Top
            );
            g.MultiplyTransform(transform, MatrixOrder.Prepend);
            g.FillPath(brush, path);
            if (style.Underline)
            {
                // The underline is drawn in path coordinates, so it shrinks with scaleX like the
                // glyphs. It sits 4% of an em below the ink, at least 0.2 units, and is 5.5% of an
                // em thick, at least 0.3 units.
                float underlineY = outline.Bottom + Math.Max(emUnits * 0.04f, 0.2f);
                using Pen pen = new(brush, Math.Max(emUnits * 0.055f, 0.3f));
                g.DrawLine(pen, outline.Left, underlineY, outline.Right, underlineY);
            }
        }
        finally
        {
            g.Restore(state);
        }
    }
}
