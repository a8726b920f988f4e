/*
 * Tests of WildberriesModule: the region preview rules (nothing read without a region, only the
 * region read, a failed read clears the preview and advances the revision) and recognition of a
 * drawn number through the OCR stand-in stubs/bin/powershell.exe (tesseract).
 */
using PVZScannerBridge.Marketplaces;

namespace PVZScanner.Bridge.Tests;

public class WildberriesModuleTests
{
    [Fact]
    public void PreviewReadsOnlyTheClippedRegionAndClearsOnFailure()
    {
        var requested = new List<Rectangle>();
        var fail = false;
        using var module = new WildberriesModule(() => new Rectangle(0, 0, 1000, 500), rect =>
        {
            requested.Add(rect);
            if (fail) throw new InvalidOperationException("read failed");
            return new Bitmap(rect.Width, rect.Height);
        });
        Assert.False(module.RefreshPreview());
        Assert.Empty(requested);
        Assert.Equal(0, module.PreviewRevision);

        // The part outside the screen is cut off, and only that rectangle is read.
        module.SetRegion(new Rectangle(900, 400, 300, 200));
        Assert.Equal(new Rectangle(900, 400, 100, 100), module.Region);
        Assert.True(module.RefreshPreview());
        Assert.Equal([new Rectangle(900, 400, 100, 100)], requested);
        Assert.StartsWith("data:image/png;base64,", module.PreviewDataUri);
        Assert.Matches(@"^\d\d:\d\d:\d\d$", module.PreviewAt);
        Assert.Equal(1, module.PreviewRevision);

        fail = true;
        Assert.False(module.RefreshPreview());
        Assert.Equal("", module.PreviewDataUri);
        Assert.Equal("", module.PreviewAt);
        Assert.Equal(2, module.PreviewRevision);

        module.SetRegion(new Rectangle(2000, 2000, 10, 10));
        Assert.Null(module.Region);
    }

    [Fact]
    public async Task RecognizesADrawnNumberThroughTheStandIn()
    {
        using var module = new WildberriesModule(() => new Rectangle(0, 0, 800, 400), rect =>
        {
            var bitmap = new Bitmap(rect.Width, rect.Height);
            using var graphics = Graphics.FromImage(bitmap);
            graphics.Clear(Color.White);
            using var font = new Font(FontFamily.GenericSansSerif, 48, FontStyle.Bold, GraphicsUnit.Pixel);
            graphics.DrawString("4071", font, Brushes.Black, 20, 15);
            return bitmap;
        });
        Assert.Null(await module.RecognizeRegionAsync(default));
        module.SetRegion(new Rectangle(100, 100, 260, 90));
        var result = await module.RecognizeRegionAsync(default);
        Assert.Equal("4071", result?.Code);
        Assert.Equal("Распознан номер 4071", result?.Message);
    }
}
