/*
 * The page's messages through AuroraWindow's own dispatch (HandleAsync) to the parts the window
 * creates, as the program joins them, and the Wildberries recognition its timer runs: a number
 * shown in the chosen screen region is read by the OCR stand-in and queued.
 */
using System.Text.Json;
using PVZScannerBridge;
using static PVZScanner.Bridge.Tests.TestSupport;

namespace PVZScanner.Bridge.Tests;

public class HostTests
{
    internal static Task<object?> SendAsync(AuroraWindow window, object message) => window.HandleAsync(Json(message));

    [Fact]
    public void ConfigureMessageReachesTheBridge() => OnWindowThread(async () =>
    {
        using var window = new AuroraWindow(connectChrome: false);
        await SendAsync(window, new { type = "configure", key = "pvz", value = "ПВЗ Лесная 5" });
        Assert.Equal("ПВЗ Лесная 5", Read(window.Bridge.Snapshot()).GetProperty("pvz").GetString());
        var state = Read(window.State());
        Assert.Equal("ПВЗ Лесная 5", state.GetProperty("bridge").GetProperty("pvz").GetString());
        Assert.Equal("ozon", state.GetProperty("marketplace").GetString());
    });

    [Fact]
    public void WildberriesNumberShownInTheRegionIsQueued() => PrintingJobsTests.WithHost(async window =>
    {
        using var screen = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(40, 40, 360, 160), BackColor = Color.White };
        screen.Controls.Add(new Label { Text = "4071", Dock = DockStyle.Fill, ForeColor = Color.Black, Font = new Font(FontFamily.GenericSansSerif, 72, FontStyle.Bold, GraphicsUnit.Pixel) });
        try
        {
            screen.Show();
            await SendAsync(window, new { type = "marketplace", source = "wildberries", enabled = true });
            PrintingJobsTests.StartMonitoring(window);
            await SendAsync(window, new { type = "wildberries.region", x = 40, y = 40, width = 360, height = 160 });
            await Until(() => PrintingJobsTests.Jobs(window).Any(job => PrintingJobsTests.Code(job) == "4071"), 60);
            Assert.Equal("wildberries", PrintingJobsTests.Jobs(window).First(job => PrintingJobsTests.Code(job) == "4071").GetProperty("marketplace").GetString());
        }
        finally { await SendAsync(window, new { type = "marketplace", source = "ozon", enabled = true }); }
    });
}
