/*
 * The daily scanner and printing jobs through the page's messages (AuroraWindow.HandleAsync) and
 * the bridge the window creates, on the CUPS-PDF printer: a discrete setting is saved at once, a
 * job failed for want of a printer (a settings backup naming a printer this computer lacks) is
 * retried as a new attempt, switching the marketplace cancels the old source's
 * pending automatic job, the last shelf is reprinted, and without a licence monitoring stays off.
 * A queue file that cannot be read is moved aside, not overwritten by the next change.
 * The host helpers here are shared with LabelJobsTests and HistoryTests.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using PVZScannerBridge;
using static PVZScanner.Bridge.Tests.BridgeTests;
using static PVZScanner.Bridge.Tests.HostTests;
using static PVZScanner.Bridge.Tests.TestSupport;

namespace PVZScanner.Bridge.Tests;

public class PrintingJobsTests
{
    private static readonly string SettingsFile = Path.Combine(DataHome, "PVZScannerBridge", "settings.json");

    /// <summary>
    /// Runs the body with a host whose licence is allowed, printing to "PDF" with autoprint on,
    /// Ozon active and an empty queue; the listener is always released afterwards.
    /// </summary>
    internal static void WithHost(Func<AuroraWindow, Task> body) => OnWindowThread(async () =>
    {
        using var window = new AuroraWindow(connectChrome: false);
        window.Bridge.LicenseAllowed = () => true;
        try
        {
            await SendAsync(window, new { type = "configure", key = "printer", value = "PDF" });
            await SendAsync(window, new { type = "configure", key = "autoPrint", value = true });
            await SendAsync(window, new { type = "marketplace", source = "ozon", enabled = true });
            await SendAsync(window, new { type = "queue.clear" });
            await body(window);
        }
        finally { window.Bridge.ShutdownBridge(); }
    });

    internal static void StartMonitoring(AuroraWindow window) => Assert.True(window.Bridge.EnsureMonitoringStarted(), window.Bridge.MonitoringStatus);
    internal static JsonElement[] Jobs(AuroraWindow window) => Queue(window.Bridge);
    internal static string Status(JsonElement job) => job.GetProperty("status").GetString()!;
    internal static string Source(JsonElement job) => job.GetProperty("source").GetString()!;
    internal static string Code(JsonElement job) => job.GetProperty("code").GetString()!;
    internal static bool Finished(JsonElement job) => Status(job) is "sent" or "failed";
    internal static string UniqueShelf() => new Random().Next(100000, 999999) + "-3";

    [Fact]
    public void DiscreteSettingIsSavedAtOnce() => WithHost(async window =>
    {
        var before = Read(window.Bridge.Snapshot()).GetProperty("size").GetString();
        var size = before == "40x30" ? "30x20" : "40x30";
        try
        {
            await SendAsync(window, new { type = "configure", key = "size", value = size });
            using var saved = JsonDocument.Parse(File.ReadAllText(SettingsFile));
            Assert.Equal(size, saved.RootElement.GetProperty("Size").GetString());
        }
        finally { await SendAsync(window, new { type = "configure", key = "size", value = before }); }
    });

    [Fact]
    public void RetryOfAFailedJobIsSentWithItsAttemptsCarriedOver() => WithHost(async window =>
    {
        var backup = Path.Combine(DataHome, "settings-backup.json");
        window.ChooseFile = _ => backup;
        await SendAsync(window, new { type = "settings.export" });
        var settings = JsonNode.Parse(File.ReadAllText(backup))!;
        settings["operationalSettings"]!["printer"] = "NoSuchPrinter";
        File.WriteAllText(backup, settings.ToJsonString());
        await SendAsync(window, new { type = "settings.import" });
        await SendAsync(window, new { type = "testPrint" });
        await Until(() => Jobs(window).Any(Finished));
        var failed = Jobs(window).Single();
        Assert.Equal(("failed", "Выберите принтер"), (Status(failed), failed.GetProperty("details").GetString()));

        await SendAsync(window, new { type = "configure", key = "printer", value = "PDF" });
        await SendAsync(window, new { type = "queue.retry", id = failed.GetProperty("id").GetString() });
        await Until(() => Jobs(window).Length == 2 && Finished(Jobs(window)[0]));
        var retry = Jobs(window)[0];
        Assert.Equal(("Повтор", "sent"), (Source(retry), Status(retry)));
        Assert.True(retry.GetProperty("attempts").GetInt32() > failed.GetProperty("attempts").GetInt32());
    });

    [Fact]
    public void SwitchingToYandexCancelsThePendingOzonJob() => WithHost(async window =>
    {
        StartMonitoring(window);
        using var http = new HttpClient();
        try
        {
            await SendAsync(window, new { type = "queue.pause", paused = true });
            Assert.Equal(HttpStatusCode.OK, await PostShelfAsync(http, UniqueShelf()));
            await Until(() => Jobs(window).Any(job => Status(job) == "pending"));
            await SendAsync(window, new { type = "marketplace", source = "yandex", enabled = true });
            Assert.Equal("cancelled", Status(Jobs(window).Single()));
            using var status = JsonDocument.Parse(await http.GetStringAsync("http://127.0.0.1:18765/status"));
            var marketplaces = status.RootElement.GetProperty("marketplaces");
            Assert.True(marketplaces.GetProperty("yandex").GetBoolean());
            Assert.False(marketplaces.GetProperty("ozon").GetBoolean());
        }
        finally
        {
            await SendAsync(window, new { type = "marketplace", source = "ozon", enabled = true });
            await SendAsync(window, new { type = "queue.pause", paused = false });
        }
    });

    [Fact]
    public void ReprintShelfSendsTheLastShelfAgain() => WithHost(async window =>
    {
        StartMonitoring(window);
        using var http = new HttpClient();
        var code = UniqueShelf();
        Assert.Equal(HttpStatusCode.OK, await PostShelfAsync(http, code));
        await Until(() => Jobs(window).Any(Finished));
        Assert.Equal("sent", Status(Jobs(window).Single()));

        await SendAsync(window, new { type = "reprintShelf" });
        await Until(() => Jobs(window).Length == 2 && Finished(Jobs(window)[0]));
        var repeat = Jobs(window)[0];
        Assert.Equal((code, "Повтор", "sent"), (Code(repeat), Source(repeat), Status(repeat)));
    });

    [Fact]
    public void UnreadableQueueFileIsMovedAsideAndKept()
    {
        var folder = Path.Combine(DataHome, "queue-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "print_queue.json");
        const string stored = "[{\"Code\":\"555-1\",\"Status\":\"sent\",\"Attempts\":\"2\"}]";
        File.WriteAllText(path, stored);
        new PrintJobQueue(path).Add("556-1", "Вручную");
        Assert.Equal(stored, File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "*.unreadable"))));
    }

    [Fact]
    public void WithoutALicenceMonitoringStaysOff() => WithHost(async window =>
    {
        window.Bridge.LicenseAllowed = () => false;
        await SendAsync(window, new { type = "toggleMonitoring" });
        var bridge = Read(window.State()).GetProperty("bridge");
        Assert.False(bridge.GetProperty("running").GetBoolean());
        Assert.Contains("активируйте лицензию", bridge.GetProperty("status").GetString());
    });
}
