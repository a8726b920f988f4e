/*
 * Shelf batches and the code generator through the page's messages (AuroraWindow.HandleAsync): a
 * range batch queues and sends one job per shelf, its preview is a label of the paper size, a list
 * without numbers is refused, a QR label is previewed and printed to the PDF printer, requests that
 * break the generator's rules are refused, and the generator self-test of the built program passes.
 */
using System.Text;
using System.Text.Json;
using static PVZScanner.Bridge.Tests.HostTests;
using static PVZScanner.Bridge.Tests.PrintingJobsTests;
using static PVZScanner.Bridge.Tests.TestSupport;

namespace PVZScanner.Bridge.Tests;

public class LabelJobsTests
{
    private static readonly object Range = new { mode = "range", start = "121", end = "123", paper = "30x20", copies = 2 };

    private static Size PngSize(JsonElement reply)
    {
        var bytes = Convert.FromBase64String(reply.GetProperty("png").GetString()!);
        Assert.Equal("PNG", Encoding.ASCII.GetString(bytes, 1, 3));
        using var image = new Bitmap(new MemoryStream(bytes));
        return image.Size;
    }

    [Fact]
    public void ShelfBatchQueuesOneJobPerShelfAndSendsEach() => WithHost(async window =>
    {
        await SendAsync(window, new { type = "shelfBatch.print", request = Range });
        await Until(() => Jobs(window).Length == 3 && Jobs(window).All(Finished), 90);
        Assert.Equal(new[] { "121", "122", "123" }, Jobs(window).Select(Code).Reverse());
        Assert.All(Jobs(window), job => Assert.Equal(("Пакетная печать", "sent"), (Source(job), Status(job))));
    });

    [Fact]
    public void ShelfBatchPreviewIsALabelOfThePaperSize() => WithHost(async window =>
    {
        var reply = Read((await SendAsync(window, new { type = "shelfBatch.preview", request = Range }))!);
        Assert.Equal("shelfBatchPreview", reply.GetProperty("type").GetString());
        Assert.Equal(new Size(240, 160), PngSize(reply));
    });

    [Fact]
    public void ShelfBatchListWithoutNumbersIsRefused() => WithHost(async window =>
    {
        var request = new { mode = "list", list = " ,; ", paper = "30x20", copies = 1 };
        var error = await Assert.ThrowsAsync<ArgumentException>(() => SendAsync(window, new { type = "shelfBatch.print", request }));
        Assert.Equal("Добавьте номера полок в список.", error.Message);
        Assert.Empty(Jobs(window));
    });

    [Fact]
    public void GeneratorPreviewsAndPrintsAQrLabel() => WithHost(async window =>
    {
        var request = new { market = "universal", kind = "qr", format = "qr", text = "Код ПВЗ 107-1", paper = "40x40", caption = true, copies = 1 };
        var preview = Read((await SendAsync(window, new { type = "generator.preview", request }))!);
        Assert.Equal("generatorPreview", preview.GetProperty("type").GetString());
        Assert.Equal(new Size(320, 320), PngSize(preview));
        var printed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        var start = DateTime.UtcNow.AddSeconds(-1);
        var notice = Read((await SendAsync(window, new { type = "generator.print", request }))!);
        Assert.Equal("Этикетка передана на печать.", notice.GetProperty("message").GetString());
        // The CUPS-PDF printer writes the printed label to ~/PDF.
        await Until(() => Directory.Exists(printed) && Directory.GetFiles(printed, "*.pdf").Any(file => File.GetLastWriteTimeUtc(file) >= start), 60);
    });

    [Fact]
    public void GeneratorRefusesAWrongTemplateAndCyrillicCode128() => WithHost(async window =>
    {
        var box = new { market = "wb", kind = "box", format = "barcode", text = "WB-9421", paper = "58x40", caption = true, copies = 1 };
        var template = await Assert.ThrowsAsync<ArgumentException>(() => SendAsync(window, new { type = "generator.print", request = box }));
        Assert.Equal("Выбранный тип кода не соответствует шаблону. Для произвольного QR выберите «Свой код».", template.Message);

        var cyrillic = new { market = "universal", kind = "barcode", format = "barcode", text = "Полка 7", paper = "58x40", caption = true, copies = 1 };
        var code128 = await Assert.ThrowsAsync<ArgumentException>(() => SendAsync(window, new { type = "generator.print", request = cyrillic }));
        Assert.Equal("Code 128 принимает до 80 печатных ASCII-символов. Для кириллицы выберите QR.", code128.Message);
    });

    [Fact]
    public void GeneratorSelfTestPassesEverySample()
    {
        var report = Path.Combine(DataHome, "generator-self-test.json");
        Assert.Equal(0, RunProgram("--generator-self-test " + report));
        using var json = JsonDocument.Parse(File.ReadAllText(report));
        Assert.Equal(14, json.RootElement.GetProperty("passed").GetInt32());
    }
}
