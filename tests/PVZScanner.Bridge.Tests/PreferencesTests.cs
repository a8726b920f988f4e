/*
 * App preferences through the host: a preferences message is stored and read back strictly, and a
 * malformed one is refused without touching the stored file; a damaged file is reported to the
 * page once; a window started in the tray is shown by a second launch; a stored window placement is
 * brought back onto a screen. Ozon new-task alerts through the bridge's listener: a rise of a tab's
 * task count raises the alert while alerts are allowed, and nothing passes once they are not.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using PVZScannerBridge;
using static PVZScanner.Bridge.Tests.TestSupport;

namespace PVZScanner.Bridge.Tests;

public class PreferencesTests
{
    private static readonly string PreferencesFile = Path.Combine(DataHome, "PVZScannerBridge", "app-preferences.json");

    private static object Chosen(object? notifyErrors) => new
    {
        autoStartScanner = false, startWithWindows = false, startInTray = true, closeToTray = true, notifyErrors,
        rememberWindow = false, soundOnScan = false, soundOnError = true, rememberLastMarketplace = false, lastMarketplace = "yandex"
    };

    /// <summary>
    /// Runs the body with a window, started from the given preferences file when one is given (as
    /// a --startup launch), and puts the stored preferences file back afterwards.
    /// </summary>
    private static void WithWindow(Func<AuroraWindow, Task> body, string? stored = null) => OnWindowThread(async () =>
    {
        var original = File.Exists(PreferencesFile) ? File.ReadAllBytes(PreferencesFile) : null;
        try
        {
            if (stored is not null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PreferencesFile)!);
                File.WriteAllText(PreferencesFile, stored);
            }
            using var window = new AuroraWindow(connectChrome: false, startHidden: stored is not null);
            await body(window);
        }
        finally
        {
            if (original is null) File.Delete(PreferencesFile);
            else File.WriteAllBytes(PreferencesFile, original);
        }
    });

    [Fact]
    public void PreferencesMessageIsStoredAndReadBackStrictly() => WithWindow(async window =>
    {
        await HostTests.SendAsync(window, new { type = "preferences", preferences = Chosen(false) });
        var store = new AppPreferencesStore(PreferencesFile);
        Assert.Equal(new AppPreferences
        {
            StartInTray = true, CloseToTray = true, NotifyErrors = false, RememberWindow = false, SoundOnScan = false,
            RememberLastMarketplace = false, LastMarketplace = "yandex"
        }, store.Load());
        Assert.Null(store.LastLoadError);
    });

    [Fact]
    public void MalformedPreferencesMessageLeavesTheStoredFile() => WithWindow(async window =>
    {
        await HostTests.SendAsync(window, new { type = "preferences", preferences = Chosen(false) });
        var stored = File.ReadAllBytes(PreferencesFile);
        var missing = JsonSerializer.SerializeToNode(Chosen(true))!.AsObject();
        missing.Remove("soundOnError");
        await Assert.ThrowsAsync<InvalidDataException>(() => HostTests.SendAsync(window, new { type = "preferences", preferences = missing }));
        await Assert.ThrowsAsync<InvalidDataException>(() => HostTests.SendAsync(window, new { type = "preferences", preferences = Chosen("true") }));
        Assert.Equal(stored, File.ReadAllBytes(PreferencesFile));
    });

    [Fact]
    public void DamagedPreferencesFileIsReportedOnceToThePage() => WithWindow(async window =>
    {
        var notice = Read((await HostTests.SendAsync(window, new { type = "ready" }))!);
        Assert.Equal("Не удалось прочитать настройки приложения. Используются безопасные значения по умолчанию.", notice.GetProperty("message").GetString());
        Assert.Null(await HostTests.SendAsync(window, new { type = "ready" }));
    }, "{ damaged");

    [Fact]
    public void SecondLaunchShowsTheWindowStartedInTheTray()
    {
        var stored = JsonSerializer.Serialize(new { schemaVersion = 1, preferences = new AppPreferences { StartInTray = true } }, AppPreferencesStore.JsonOptions);
        WithWindow(async window =>
        {
            using var primary = SingleInstanceCoordinator.TryAcquire()!;
            primary.Attach(window);
            window.Show();
            await Task.Delay(1000);
            Assert.False(window.Visible);
            Assert.Null(SingleInstanceCoordinator.TryAcquire());
            await Until(() => window.Visible, 10);
            window.Hide();
        }, stored);
    }

    [Fact]
    public void StoredPlacementIsBroughtOntoAScreen()
    {
        var primary = new Rectangle(0, 0, 1920, 1040);
        var right = new Rectangle(1920, 0, 1280, 1000);
        var screens = new[] { primary, right };
        Assert.Equal(new Rectangle(460, 170, 1000, 700), new WindowPlacement(5000, 5000, 1000, 700).RestoreBounds(screens, primary));
        Assert.Equal(new Rectangle(920, 0, 1000, 600), new WindowPlacement(1500, -50, 1000, 600).RestoreBounds([primary], primary));
        Assert.Equal(new Rectangle(1920, 100, 1000, 700), new WindowPlacement(1800, 100, 1000, 700).RestoreBounds(screens, primary));
    }

    private static async Task<HttpStatusCode> PostCountAsync(HttpClient http, string session, long sentAt, int count, bool baseline, Guid document)
    {
        var body = JsonSerializer.Serialize(new
        {
            session, sentAt, count, point = new string('a', 64), documentId = document.ToString("D"), baseline, focused = true, visible = true
        });
        using var response = await http.PostAsync("http://127.0.0.1:18765/ozon-task-count?tab=1", new StringContent(body, Encoding.UTF8, "application/json"));
        return response.StatusCode;
    }

    private static async Task<JsonElement> TaskStatusAsync(HttpClient http) =>
        JsonDocument.Parse(await http.GetStringAsync("http://127.0.0.1:18765/ozon-task-status?tab=1")).RootElement;

    [Fact]
    public void OzonTaskRiseAlertsOnlyWhileAlertsAreAllowed() => OnWindowThread(async () =>
    {
        using var bridge = BridgeTests.StartBridge();
        try
        {
            var allowed = true;
            bridge.OzonTaskReadings = new OzonTaskCounts();
            bridge.OzonTaskScope = () => "42";
            bridge.OzonTaskAlertsAllowed = () => allowed;
            var raised = new ConcurrentQueue<int>();
            bridge.OzonTaskCountIncreased += raised.Enqueue;
            using var http = new HttpClient();
            var status = await TaskStatusAsync(http);
            Assert.True(status.GetProperty("enabled").GetBoolean());
            var session = status.GetProperty("session").GetString()!;
            var document = Guid.NewGuid();
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            Assert.Equal(HttpStatusCode.OK, await PostCountAsync(http, session, now, 2, true, document));
            Assert.Empty(raised);
            Assert.Equal(HttpStatusCode.OK, await PostCountAsync(http, session, now + 1, 3, false, document));
            Assert.Equal(new[] { 3 }, raised);

            allowed = false;
            Assert.False((await TaskStatusAsync(http)).GetProperty("enabled").GetBoolean());
            Assert.NotEqual(HttpStatusCode.OK, await PostCountAsync(http, session, now + 2, 4, false, document));
            Assert.Equal(new[] { 3 }, raised);
        }
        finally { bridge.ShutdownBridge(); }
    });
}
