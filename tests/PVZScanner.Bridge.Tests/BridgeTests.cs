/*
 * The bridge (MainWindow) as the program joins it, behind the licence (allowed by the test): a
 * shelf number POSTed the way the browser extension sends it is printed on the CUPS-PDF printer,
 * the same number again within the cooldown is skipped, an empty number is refused, a number
 * outside an enabled shelf range is skipped, text settings are saved only after the delay, and an
 * older settings file keeps named-shelf printing on.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using PVZScannerBridge;
using static PVZScanner.Bridge.Tests.TestSupport;

namespace PVZScanner.Bridge.Tests;

public class BridgeTests
{
    private static readonly string Origin = "chrome-extension://" + new string('k', 32);
    /// <summary>
    /// The settings file that TextSettingIsSavedOnlyAfterTheDelay reads and
    /// OlderSettingsFileKeepsNamedShelfPrintingOn overwrites.
    /// </summary>
    private static readonly string SettingsFile = Path.Combine(DataHome, "PVZScannerBridge", "settings.json");

    internal static MainWindow StartBridge()
    {
        // A licence lambda that always allows lets monitoring start without a licence.
        var bridge = new MainWindow { LicenseAllowed = () => true };
        // Reading Handle creates the window handle before any setting is applied.
        _ = bridge.Handle;
        bridge.Configure("printer", Json("PDF"));
        bridge.Configure("autoPrint", Json(true));
        // Emptying the queue lets the tests count entries from zero, as the Length == 1 and Length
        // == 2 waits require.
        bridge.ClearPrintQueue();
        // MonitoringStatus becomes the failure message, so a bridge that cannot start reports why.
        Assert.True(bridge.EnsureMonitoringStarted(), bridge.MonitoringStatus);
        return bridge;
    }

    internal static async Task<HttpStatusCode> PostShelfAsync(HttpClient http, string code)
    {
        // The current session is read from /status on the fixed port 18765, because each event
        // body must carry it.
        using var status = JsonDocument.Parse(await http.GetStringAsync("http://127.0.0.1:18765/status"));
        // Each call gets a fresh id, so a repeated number differs from the first post only in id
        // and sentAt.
        var body = JsonSerializer.Serialize(new
        {
            session = status.RootElement.GetProperty("session").GetString(),
            sentAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            code,
            id = Guid.NewGuid().ToString("D")
        });
        using var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:18765/event") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        request.Headers.Add("Origin", Origin);
        using var response = await http.SendAsync(request);
        return response.StatusCode;
    }

    /// <summary>
    /// The tests read index 0 as the latest entry: after a second post, entry 0 is the skipped
    /// repeat.
    /// </summary>
    internal static JsonElement[] Queue(MainWindow bridge) => Read(bridge.Snapshot()).GetProperty("queueEntries").EnumerateArray().ToArray();

    [Fact]
    public void EventIsPrintedAndARepeatWithinTheCooldownIsSkipped() => OnWindowThread(async () =>
    {
        using var bridge = StartBridge();
        using var http = new HttpClient();
        Assert.Equal(HttpStatusCode.OK, await PostShelfAsync(http, "131-2"));
        // Waiting for either final status makes a failed print fail the assertion below rather
        // than time out.
        await Until(() => Queue(bridge).Any(job => job.GetProperty("status").GetString() is "sent" or "failed"));
        var sent = Queue(bridge).Single();
        Assert.Equal("sent", sent.GetProperty("status").GetString());
        Assert.Equal("PDF", sent.GetProperty("printer").GetString());

        Assert.Equal(HttpStatusCode.OK, await PostShelfAsync(http, "131-2"));
        await Until(() => Queue(bridge).Length == 2);
        Assert.Equal("skipped", Queue(bridge)[0].GetProperty("status").GetString());
        Assert.Contains("повтор номера", Queue(bridge)[0].GetProperty("details").GetString());
        // An empty number is refused outright with 400.
        Assert.Equal(HttpStatusCode.BadRequest, await PostShelfAsync(http, ""));
        bridge.ShutdownBridge();
    });

    [Fact]
    public void NumberOutsideAnEnabledShelfRangeIsSkipped() => OnWindowThread(async () =>
    {
        using var bridge = StartBridge();
        // The enabled range is 200 to 300, and shelf 150 of 150-1 lies below it, so the event is
        // queued as skipped.
        bridge.ConfigureShelfRange(true, 200, 300);
        try
        {
            using var http = new HttpClient();
            Assert.Equal(HttpStatusCode.OK, await PostShelfAsync(http, "150-1"));
            await Until(() => Queue(bridge).Length == 1);
            Assert.Equal("skipped", Queue(bridge)[0].GetProperty("status").GetString());
            Assert.Contains("вне диапазона", Queue(bridge)[0].GetProperty("details").GetString());
        }
        finally
        {
            // Runs even when an assertion fails, switching the range off before shutdown.
            bridge.ConfigureShelfRange(false, 121, 0);
            bridge.ShutdownBridge();
        }
    });

    [Fact]
    public void TextSettingIsSavedOnlyAfterTheDelay() => OnWindowThread(async () =>
    {
        using var bridge = new MainWindow();
        bridge.Configure("size", Json("40x30"));
        bridge.Configure("pvz", Json("PVZ Sadovaya 7"));
        // The value must not be in the file right after Configure; ReadAllText also needs the file
        // to exist already.
        Assert.DoesNotContain("PVZ Sadovaya 7", File.ReadAllText(SettingsFile));
        // Polls the file until the delayed save writes the value, up to the limit passed to Until.
        await Until(() => File.ReadAllText(SettingsFile).Contains("PVZ Sadovaya 7"), 5);
    });

    [Fact]
    public void OlderSettingsFileKeepsNamedShelfPrintingOn() => OnWindowThread(() =>
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        // An older file with capitalised names and no field for named shelves, which must then
        // default to on.
        File.WriteAllText(SettingsFile, "{\"Printer\":null,\"Size\":\"58x40\",\"Pvz\":\"old\",\"ShowPvz\":true,\"ShowDate\":true,\"Cooldown\":10}");
        using var bridge = new MainWindow();
        Assert.True(bridge.PrintOzonNamedShelves);
        // The old Pvz value must still be read and shown as pvz in the snapshot.
        Assert.Equal("old", Read(bridge.Snapshot()).GetProperty("pvz").GetString());
        return Task.CompletedTask;
    });
}
