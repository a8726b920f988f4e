/*
 * The Wildberries recognition that AuroraWindow's timer runs, reached through the page's messages
 * (HandleAsync): a number shown in the chosen screen region is read by the OCR stand-in and queued.
 * SendAsync is shared with the other host tests.
 */
using System.Text.Json;
using PVZScannerBridge;
using static PVZScanner.Bridge.Tests.TestSupport;

namespace PVZScanner.Bridge.Tests;

public class HostTests
{
    internal static Task<object?> SendAsync(AuroraWindow window, object message) => window.HandleAsync(Json(message));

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
