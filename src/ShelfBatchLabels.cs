/*
 * Draws a shelf number as a filled vector outline of Arial glyphs on a white bitmap. The bitmap is
 * 8 pixels per paper unit on each side. Fit measures every number in the batch at a fixed
 * reference size and stores the largest ink box in ShelfBatchPrint. Render then scales each number
 * by that shared box, so all labels in a batch get the same digit size. Fit must therefore run
 * before Render, Preview or Print.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;

namespace PVZScannerBridge;

internal static class ShelfBatchLabels
{
    private const float ReferenceSize = 100f, MarginRatio = 0.045f;
    /// <summary>
    /// Builds the outline at ReferenceSize from the origin, so the bounds from Fit and from Render
    /// are in the same units.
    /// </summary>
    private static GraphicsPath DigitPath(string number, FontFamily font, StringFormat format)
    { var path = new GraphicsPath(); path.AddString(number, font, 1, ReferenceSize, PointF.Empty, format); return path; }
    internal static ShelfBatchPrint Fit(ShelfBatchRequest request, decimal offsetXmm)
    {
        float width = 0, height = 0;
        using var font = new FontFamily("Arial");
        using var format = StringFormat.GenericTypographic;
        foreach (var number in request.Numbers)
        { using var path = DigitPath(number, font, format); var bounds = path.GetBounds(); width = Math.Max(width, bounds.Width); height = Math.Max(height, bounds.Height); }
        return new ShelfBatchPrint(request.Copies, width, height, offsetXmm);
    }
    internal static Bitmap Render(string number, string paper, ShelfBatchPrint batch)
    {
        // An empty batch leaves the ink size at 0 from Fit, and this check rejects it. That keeps
        // the scale below finite.
        if (number.Length is < 1 or > 6 || number.Any(static c => !char.IsAsciiDigit(c)) ||
            batch.Copies is < 1 or > 20 || !float.IsFinite(batch.InkWidth) || !float.IsFinite(batch.InkHeight) ||
            batch.InkWidth <= 0 || batch.InkHeight <= 0)
            throw new ArgumentException("Задание пакетной печати содержит неверные параметры.");
        var (width, height) = GeneratorLabelRequest.PaperDimensions(paper);
        // For example, 58 by 40 paper gives a 464 by 320 pixel bitmap.
        int pixelWidth = width * GeneratorLabelRenderer.DotsPerMm, pixelHeight = height * GeneratorLabelRenderer.DotsPerMm;
        using var font = new FontFamily("Arial");
        using var format = StringFormat.GenericTypographic;
        using var path = DigitPath(number, font, format);
        var bounds = path.GetBounds();
        // The margin is 4.5% of the shorter side: 320 * 0.045 = 14.4 pixels.
        var margin = Math.Min(pixelWidth, pixelHeight) * MarginRatio;
        // With 464x320 pixels and a 200x72 ink box: (464-28.8)/200 = 2.176 and (320-28.8)/72 ≈
        // 4.04, so the scale is 2.176.
        var scale = Math.Min((pixelWidth - 2 * margin) / batch.InkWidth, (pixelHeight - 2 * margin) / batch.InkHeight);
        // The translation puts the centre of this number's own bounds at the centre of the bitmap.
        using var matrix = new Matrix(scale, 0, 0, scale,
            pixelWidth / 2f - (bounds.Left + bounds.Width / 2f) * scale,
            pixelHeight / 2f - (bounds.Top + bounds.Height / 2f) * scale);
        path.Transform(matrix);
        var bitmap = new Bitmap(pixelWidth, pixelHeight, PixelFormat.Format24bppRgb);
        // The caller owns the bitmap on success; it is disposed here only if drawing throws.
        try
        {
            using var graphics = Graphics.FromImage(bitmap);
            graphics.Clear(Color.White);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.FillPath(Brushes.Black, path);
            return bitmap;
        }
        catch { bitmap.Dispose(); throw; }
    }
    /// <summary>
    /// Returns the label as PNG bytes encoded in Base64.
    /// </summary>
    internal static string Preview(string number, string paper, ShelfBatchPrint batch)
    { using var bitmap = Render(number, paper, batch); using var stream = new MemoryStream(); bitmap.Save(stream, ImageFormat.Png); return Convert.ToBase64String(stream.ToArray()); }
    /// <summary>
    /// The print job name is "PVZye Полка " followed by the number.
    /// </summary>
    internal static void Print(string number, string paper, ShelfBatchPrint batch, string printer)
    { using var bitmap = Render(number, paper, batch); GeneratorLabelRenderer.PrintLabel(bitmap, paper, batch.Copies, printer, batch.OffsetXmm, "PVZye Полка " + number); }
}
