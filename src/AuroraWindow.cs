/*
 * The application window and the host of the web interface Aurora/index.html. It creates the bridge
 * (MainWindow, never shown here, with its handle created so the queue and the listener work) and
 * the licence, update, statistics, preference, sound, journal and OCR objects, wires their events,
 * and serialises their Snapshot objects as one "state" message for the page after every change.
 * Messages from the page arrive through WebView2 and HandleAsync turns each into one call; a
 * failure goes back to the page as an "error" message. Preferences take effect here: tray, close
 * to tray, start with Windows, window placement, sounds and the marketplace chosen last.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using PVZScannerBridge.Marketplaces;

namespace PVZScannerBridge;

/// <summary>
/// Hosts the web page, routes its messages to the bridge and the other service objects, and pushes
/// a combined "state" message back after changes. All state changes are expected on the window's
/// thread: cross-thread bridge events go through RunOnWindow, and ScheduleState posts through
/// BeginInvoke.
/// </summary>
public sealed class AuroraWindow : Form
{
    /// <summary>
    /// Per-user autostart key; SavePreferences writes or deletes RunValueName under it to follow
    /// StartWithWindows.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "FendaNiaScanner";
    private readonly MainWindow bridge;
    private readonly LicenseClient license;
    private readonly UpdateClient updates;
    private readonly ScannerStatisticsClient stats;
    private readonly AppPreferencesStore preferencesStore;
    private readonly string ozonTaskPreferencesFile;
    private readonly string themeFile;
    private readonly AppFeedbackSounds sounds;
    private readonly DiagnosticJournal journal;
    private readonly WildberriesModule wildberries;
    private readonly WebView2 webView;
    private readonly NotifyIcon tray;
    private readonly System.Windows.Forms.Timer timer;
    private readonly bool connectChrome, chromeUiTest;
    private readonly string? initialSettingsPage;
    private AppPreferences preferences;
    private OzonTaskPreferences ozonTaskPreferences;
    private string theme;
    /// <summary>
    /// True until OnShown hides the window that starts in the tray.
    /// </summary>
    private bool startHidden;
    /// <summary>
    /// pageReady gates state posts until the page sends "ready"; stateScheduled coalesces posts;
    /// tickBusy stops overlapping ticks; exiting makes OnFormClosing really close instead of hiding
    /// to the tray; lastRunning is the monitoring flag last written to the journal.
    /// </summary>
    private bool pageReady, stateScheduled, webViewStarted, tickBusy, exiting, lastRunning;
    /// <summary>
    /// The last code handed to the bridge from region recognition, used to drop repeats, and the
    /// last recognition message shown on the page.
    /// </summary>
    private string wildberriesLastCode = "", wildberriesMessage = "";

    /// <summary>
    /// Set only when the page reports "chromeSetupReady" during a browser UI test; a timeout or a
    /// WebView start failure closes the window with it still false.
    /// </summary>
    internal bool ChromeUiTestPassed { get; private set; }
    internal MainWindow Bridge => bridge;

    /// <summary>
    /// Asks for a file in the given save or open dialog and disposes it; null when the user cancels.
    /// </summary>
    internal Func<FileDialog, string?> ChooseFile { get; set; }

    public AuroraWindow(bool connectChrome, bool chromeUiTest = false, string? initialSettingsPage = null, bool startHidden = false)
    {
        this.connectChrome = connectChrome;
        this.chromeUiTest = chromeUiTest;
        this.initialSettingsPage = initialSettingsPage;
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PVZScannerBridge");
        ozonTaskPreferencesFile = Path.Combine(folder, "ozon-task-preferences.json");
        themeFile = Path.Combine(folder, "theme.txt");
        // The default shows the dialog modally on this window and disposes it; a replacement must
        // dispose the dialog itself, because the export, import and history cases hand over a
        // fresh dialog each time.
        ChooseFile = dialog => { using (dialog) return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null; };
        Text = "FendaNia Scanner";
        ClientSize = new Size(1320, 820);
        MinimumSize = new Size(980, 640);
        StartPosition = FormStartPosition.CenterScreen;

        journal = new DiagnosticJournal();
        journal.Record("application", "started");
        preferencesStore = new AppPreferencesStore();
        preferences = preferencesStore.Load();
        // A missing or unreadable alert file falls back to defaults and a journal warning instead
        // of stopping startup.
        try { ozonTaskPreferences = OzonTaskPreferences.Load(ozonTaskPreferencesFile); }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            ozonTaskPreferences = new OzonTaskPreferences();
            journal.Record("settings", "warning", exception);
        }
        // Any content other than exactly "dark" (after trimming) means the light theme, including
        // when the file is absent.
        try { theme = File.Exists(themeFile) && File.ReadAllText(themeFile).Trim() == "dark" ? "dark" : "light"; }
        catch (IOException) { theme = "light"; }
        // Starting hidden needs both the caller's request and the StartInTray preference; the
        // window is then made transparent and kept off the taskbar until OnShown hides it.
        this.startHidden = startHidden && preferences.StartInTray;
        if (this.startHidden) { Opacity = 0; ShowInTaskbar = false; }

        var menu = new ContextMenuStrip();
        menu.Items.Add("Открыть", null, (_, _) => ShowApplicationWindow());
        // Setting exiting first makes OnFormClosing skip the close-to-tray path, so the tray Exit
        // item really ends the application.
        menu.Items.Add("Выход", null, (_, _) => { exiting = true; Close(); });
        tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "FendaNia Scanner", ContextMenuStrip = menu, Visible = true };
        tray.DoubleClick += (_, _) => ShowApplicationWindow();

        bridge = new MainWindow();
        // Reading Handle creates the bridge's window handle without showing the window.
        _ = bridge.Handle;
        license = new LicenseClient();
        updates = new UpdateClient();
        stats = new ScannerStatisticsClient();
        sounds = new AppFeedbackSounds();
        wildberries = new WildberriesModule();
        bridge.OzonTaskReadings = new OzonTaskCounts(Path.Combine(folder, "ozon-task-counts.json"));
        bridge.LicenseAllowed = () => license.IsLicensed;
        bridge.OzonTaskScope = () => license.OzonTaskLicenseId;
        // Alerts run only when the licence permits them and at least one of the sound or the
        // Windows notification is switched on.
        bridge.OzonTaskAlertsAllowed = () => license.CanAlertOzonTasks && (ozonTaskPreferences.Enabled || ozonTaskPreferences.WindowsNotification);
        // RunOnWindow moves the handler to the window's thread when the event fires elsewhere, and
        // drops it once the window is disposed or has no handle.
        bridge.OzonTaskCountIncreased += total => RunOnWindow(() =>
        {
            if (ozonTaskPreferences.Enabled) sounds.TryPlayOzon(ozonTaskPreferences, _ => { });
            if (ozonTaskPreferences.WindowsNotification) tray.ShowBalloonTip(8000, "Новые задания Ozon", "Заданий на сборку: " + total, ToolTipIcon.Info);
        });
        bridge.FreshCodeAccepted += id =>
        {
            if (preferences.SoundOnScan) sounds.TryPlay(false);
            // Statistics are recorded only when the licence supplies a statistics user id.
            if (license.StatsUserId is { } uid) stats.Record(uid, id);
        };
        bridge.OperationalError += (area, message) => RunOnWindow(() =>
        {
            journal.Record(area, "operation_failed");
            if (preferences.SoundOnError) sounds.TryPlay(true);
            if (preferences.NotifyErrors) tray.ShowBalloonTip(8000, "FendaNia Scanner", message, ToolTipIcon.Error);
        });
        // All three sources funnel into ScheduleState, so a burst of changes yields one state
        // message.
        bridge.BridgeChanged += ScheduleState;
        license.Changed += ScheduleState;
        updates.Changed += ScheduleState;

        webView = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(webView);

        if (preferences.RememberWindow && preferencesStore.LoadWindowPlacement() is { } placement)
        {
            StartPosition = FormStartPosition.Manual;
            // Every screen's working area, the primary one (or an empty rectangle when there is
            // none) and the minimum size are passed, so RestoreBounds can fit the saved rectangle
            // to the current monitors.
            Bounds = placement.RestoreBounds(Screen.AllScreens.Select(screen => screen.WorkingArea), Screen.PrimaryScreen?.WorkingArea ?? Rectangle.Empty, MinimumSize);
            // Maximizing after Bounds is set keeps the saved rectangle as the normal bounds the
            // window returns to.
            if (placement.Maximized) WindowState = FormWindowState.Maximized;
        }

        // The marketplace chosen at startup is enabled before any monitoring begins.
        bridge.SetMarketplaceEnabled(preferences.MarketplaceAtStartup, true);
        if (connectChrome || preferences.AutoStartScanner) bridge.EnsureMonitoringStarted();
        // Seeding lastRunning means ScheduleState writes a started or stopped journal entry only
        // on a real change, not for the state at launch.
        lastRunning = bridge.IsMonitoring;

        timer = new System.Windows.Forms.Timer { Interval = 2000 };
        // The timer does not wait for the async handler, so a slow tick can overlap the next one;
        // TickAsync guards this with tickBusy.
        timer.Tick += async (_, _) => await TickAsync();
        timer.Start();
        if (chromeUiTest)
        {
            // The browser wizard has this long to report a ready extension.
            var limit = new System.Windows.Forms.Timer { Interval = 90_000 };
            // The timer stops itself and closes the window with ChromeUiTestPassed still false,
            // which ends a test whose wizard never reported ready.
            limit.Tick += (_, _) => { limit.Stop(); exiting = true; Close(); };
            limit.Start();
        }
    }

    /// <summary>
    /// Shows the window from the tray or the taskbar and brings it to the front.
    /// </summary>
    internal void ShowApplicationWindow()
    {
        Show();
        // Restoring from minimized before BringToFront makes a minimized window actually come back
        // on screen.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        // Needed after a hidden start, which set ShowInTaskbar to false.
        ShowInTaskbar = true;
        BringToFront();
        Activate();
    }

    /// <summary>
    /// A window that starts in the tray is shown once, transparent and off the taskbar, so Shown
    /// still starts the single-instance activation, and is hidden at once.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (!startHidden) return;
        // Cleared at once so later Shown events leave the window visible.
        startHidden = false;
        Hide();
        // Opacity is restored after Hide so the next ShowApplicationWindow shows a visible window.
        Opacity = 1;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The handle can be created more than once; changing ShowInTaskbar in
        // ShowApplicationWindow recreates it, for example. The flag keeps WebView2 from being
        // initialised twice.
        if (!webViewStarted) { webViewStarted = true; StartWebView(); }
    }

    /// <summary>
    /// Declared async void and catches everything itself, because nothing awaits it; an unhandled
    /// exception here would be raised on the message loop.
    /// </summary>
    private async void StartWebView()
    {
        try
        {
            await webView.EnsureCoreWebView2Async();
            // The handler is attached before navigation, so the page's first "ready" message
            // cannot arrive unhandled.
            webView.CoreWebView2!.WebMessageReceived += OnWebMessage;
            using var stream = typeof(AuroraWindow).Assembly.GetManifestResourceStream("PVZScannerBridge.Aurora.index.html")
                ?? throw new InvalidDataException("Встроенный интерфейс не найден.");
            using var reader = new StreamReader(stream);
            // The placeholder is replaced before navigation, so the page shows Display as its
            // version.
            webView.CoreWebView2.NavigateToString(AppVersion.RenderHtml(reader.ReadToEnd()));
            journal.Record("webview", "ready");
        }
        catch (Exception exception)
        {
            journal.Record("webview", "startup_failed", exception);
            Program.WriteCrash(exception);
            // In a UI test, a failure closes the window instead of showing a modal notice that
            // would block the run.
            if (chromeUiTest) { exiting = true; Close(); }
            else AuroraNotice.Show(this, "Ошибка FendaNia Scanner", "Не удалось открыть интерфейс: " + exception.Message);
        }
    }

    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Declared outside the try so the catch can use whatever type was read before the failure;
        // if parsing fails it stays "" and the error is journalled under "application".
        var type = "";
        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            type = document.RootElement.GetProperty("type").GetString() ?? "";
            if (await HandleAsync(document.RootElement) is { } reply) Post(reply);
        }
        catch (Exception exception)
        {
            // The prefix before the first dot picks the journal area: "queue.retry" gives "queue"
            // and so "printing", while "history.clear" matches no arm and goes to "application".
            journal.Record(type.Split('.')[0] switch
            {
                "license" => "licensing", "updates" => "updates", "settings" or "preferences" or "theme" or "ozonTasks" => "settings",
                "chrome" or "connect" => "browser", "wildberries" or "marketplace" => "marketplace",
                "queue" or "testPrint" or "reprintShelf" or "shelfBatch" or "generator" => "printing", _ => "application"
            }, "operation_failed", exception);
            // The exception message goes back to the page; it is the only reply a failed message
            // gets.
            Post(new { type = "error", message = exception.Message });
        }
    }

    /// <summary>
    /// Carries out one message of the page and returns the reply to post, if the message has one.
    /// Every message ends in a fresh state for the page.
    /// </summary>
    internal async Task<object?> HandleAsync(JsonElement message)
    {
        // GetProperty throws when the field is missing, so a message without a required text field
        // fails into OnWebMessage's catch; a JSON null becomes "".
        string Text(string name) => message.GetProperty(name).GetString() ?? "";
        // A missing field or a non-number gives null; a number that is not an Int32 makes GetInt32
        // throw.
        int? Number(string name) => message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt32() : null;
        object? reply = null;
        switch (message.GetProperty("type").GetString())
        {
            case "ready":
                // A preferences file that could not be read is reported once, on the first page.
                if (!pageReady && preferencesStore.LastLoadError is { } loadError) reply = Notice(loadError);
                // From here on ScheduleState posts, and the ScheduleState call at the end of this
                // method sends the page its first state.
                pageReady = true;
                break;
            case "configure": bridge.Configure(Text("key"), message.GetProperty("value")); break;
            case "toggleMonitoring": bridge.ToggleMonitoring(); break;
            case "testPrint": bridge.TestPrint(); break;
            case "resetTypography": bridge.ResetTypography(); break;
            case "resetShift": bridge.ResetShiftMetrics(); break;
            case "shelfRange":
                // Tri-state: null when "enabled" is absent or not a boolean, so the bridge can
                // leave that part as it is; start and end follow the same rule through Number.
                bridge.ConfigureShelfRange(message.TryGetProperty("enabled", out var enabled) && enabled.ValueKind is JsonValueKind.True or JsonValueKind.False ? enabled.GetBoolean() : null,
                    Number("start"), Number("end"));
                break;
            case "ozonNamedShelves": bridge.ConfigureOzonNamedShelfPrinting(message.GetProperty("enabled").GetBoolean()); break;
            case "marketplace":
                var source = Text("source");
                var enable = message.GetProperty("enabled").GetBoolean();
                bridge.SetMarketplaceEnabled(source, enable);
                // Only enabling a marketplace that differs from the remembered one saves, so
                // repeated toggles of the same source write nothing.
                if (enable && preferences.RememberLastMarketplace && preferences.LastMarketplace != source)
                    SavePreferences(preferences with { LastMarketplace = source });
                break;
            case "queue.pause": bridge.SetPrintQueuePaused(message.GetProperty("paused").GetBoolean()); break;
            case "queue.clear": bridge.ClearPrintQueue(); break;
            case "queue.clearFinished": bridge.ClearFinishedPrints(); break;
            // A null id in the array is passed on as "".
            case "queue.remove": bridge.RemovePrintJobs(message.GetProperty("ids").EnumerateArray().Select(id => id.GetString() ?? "").ToArray()); break;
            case "queue.retry": bridge.RetryPrint(Text("id")); break;
            case "queue.send": bridge.SendQueuedJob(Text("id")); break;
            case "queue.preview": reply = new { type = "queuePreview", id = Text("id"), png = bridge.GetQueuePreview(Text("id")) }; break;
            // Does nothing until the bridge has sent at least one shelf.
            case "reprintShelf": if (bridge.LastSentShelf is { } shelf) bridge.ReprintShelf(shelf); break;
            case "shelfBatch.preview":
            case "shelfBatch.print":
                var batchRequest = ShelfBatchRequest.Read(message.GetProperty("request"));
                // Preview and print share the same fitted layout, so the preview matches what is
                // queued.
                var batch = ShelfBatchLabels.Fit(batchRequest, bridge.GeneratorPrintOffsetXmm);
                if (message.GetProperty("type").GetString() == "shelfBatch.print") bridge.EnqueueShelfBatch(batchRequest, batch);
                else reply = new { type = "shelfBatchPreview", png = ShelfBatchLabels.Preview(batchRequest.Numbers[0], batchRequest.Paper, batch) };
                break;
            case "generator.preview": reply = new { type = "generatorPreview", png = GeneratorLabelRenderer.PngBase64(GeneratorLabelRequest.Read(message.GetProperty("request"))) }; break;
            case "generator.print":
                GeneratorLabelRenderer.Print(GeneratorLabelRequest.Read(message.GetProperty("request")), bridge.SelectedGeneratorPrinter, bridge.GeneratorPrintOffsetXmm);
                reply = Notice("Этикетка передана на печать.");
                break;
            case "history.query": reply = HistoryReply(bridge.History.Query(HistoryFilter.Read(message.GetProperty("filter")))); break;
            case "history.export":
                var rows = bridge.History.Query(HistoryFilter.Read(message.GetProperty("filter"))).Rows;
                // The rows are queried before the dialog opens; cancelling leaves the case with no
                // reply, but the state is still scheduled.
                if (ChooseFile(new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "history-" + DateTime.Now.ToString("yyyy-MM-dd") + ".csv" }) is not { } csv) break;
                OperationHistory.WriteCsv(csv, rows);
                reply = Notice("История сохранена: " + rows.Count + " строк.");
                break;
            case "history.clear":
                // A partial clear becomes an error message through OnWebMessage rather than a
                // silent success.
                if (!bridge.ClearOperationHistory()) throw new IOException("Не удалось полностью очистить историю.");
                break;
            case "license.activate": await license.ActivateAsync(Text("key")); break;
            case "license.refresh": await license.RefreshAsync(true); break;
            case "license.reset": await license.ResetActivationAsync(); break;
            case "updates.check": await updates.CheckAsync(); break;
            case "updates.download": await updates.DownloadAsync(); break;
            case "updates.install":
                // Closing shuts the bridge down first (OnFormClosed).
                if (updates.InstallVerifiedUpdate()) { exiting = true; Close(); }
                break;
            // The current preferences go in as the base, so fields the page does not send keep
            // their values.
            case "preferences": SavePreferences(AppPreferences.ReadFromUi(message.GetProperty("preferences"), preferences)); break;
            case "ozonTasks":
                var alerts = ozonTaskPreferences.WithChange(Text("key"), message.GetProperty("value"));
                // The file is written before the field is replaced, so a failed save leaves the
                // alert settings in use unchanged.
                alerts.Save(ozonTaskPreferencesFile);
                ozonTaskPreferences = alerts;
                break;
            case "ozonTasks.test":
                // A false return means nothing was played, and the page gets a notice instead of
                // silence.
                if (!sounds.TryPlayOzon(ozonTaskPreferences, _ => { })) reply = Notice("Звук не воспроизведён: громкость 0 или звуковое устройство недоступно.");
                break;
            case "theme": SetTheme(Text("theme")); break;
            case "settings.export": reply = ExportSettings(); break;
            case "settings.import": reply = ImportSettings(); break;
            case "diagnostics.export": reply = ExportDiagnostics(); break;
            case "chrome.open": ChromeSetup.OpenExtensions(Text("browser")); break;
            case "chrome.copyPath": ChromeSetup.CopyPath(); reply = Notice("Путь к папке расширения скопирован."); break;
            case "chrome.showFolder": ChromeSetup.ShowFolder(); break;
            case "chromeSetupReady":
                // Outside a UI test this message changes nothing except the state refresh.
                if (chromeUiTest) { ChromeUiTestPassed = true; exiting = true; Close(); }
                break;
            case "connect.open": ConnectSupport.Open(this); break;
            case "wildberries.region":
                // Missing coordinates become 0; a region of zero size is passed on as given.
                wildberries.SetRegion(new Rectangle(Number("x") ?? 0, Number("y") ?? 0, Number("width") ?? 0, Number("height") ?? 0));
                wildberries.RefreshPreview();
                break;
            case "wildberries.preview": wildberries.RefreshPreview(); break;
            // Unknown types throw, so the page sees an error rather than a silent no-op.
            default: throw new InvalidOperationException("Неизвестная команда интерфейса.");
        }
        // Reached only when the case did not throw; a thrown exception skips it and goes to
        // OnWebMessage, which replies with an error message only.
        ScheduleState();
        return reply;
    }

    private static object Notice(string message) => new { type = "notice", message };

    /// <summary>
    /// Flattens each journal entry to the fields the page shows and passes metrics and flags on
    /// unchanged.
    /// </summary>
    private static object HistoryReply((List<JournalEntry> Rows, object Metrics, bool Malformed, bool HasData) result) => new
    {
        type = "history",
        rows = result.Rows.Select(entry => new
        {
            at = entry.At, code = entry.Code, source = entry.Source,
            marketplace = entry.Marketplace, result = entry.Result, resultLabel = entry.ResultLabel, message = entry.Message
        }).ToArray(),
        metrics = result.Metrics,
        malformed = result.Malformed,
        hasData = result.HasData
    };

    /// <summary>
    /// The state message the page renders; bridge is the bridge's snapshot with the two values it
    /// lacks for the page.
    /// </summary>
    internal object State()
    {
        // Serialising to a JsonObject lets two properties the snapshot lacks be added before the
        // page sees it.
        var bridgeState = JsonSerializer.SerializeToNode(bridge.Snapshot())!.AsObject();
        bridgeState["printOzonNamedShelves"] = bridge.PrintOzonNamedShelves;
        // LastSentShelf is serialised as JSON null before any shelf is sent.
        bridgeState["lastSentShelf"] = JsonSerializer.SerializeToNode(bridge.LastSentShelf);
        var region = wildberries.Region;
        return new
        {
            type = "state",
            bridge = bridgeState,
            license = license.Snapshot(),
            updates = updates.Snapshot(),
            chrome = ChromeSetup.Snapshot(connectChrome, initialSettingsPage),
            preferences = JsonSerializer.SerializeToNode(preferences, AppPreferencesStore.JsonOptions),
            ozonTasks = new
            {
                enabled = ozonTaskPreferences.Enabled, tone = ozonTaskPreferences.Tone, volume = ozonTaskPreferences.Volume,
                windowsNotification = ozonTaskPreferences.WindowsNotification, repeatCount = ozonTaskPreferences.RepeatCount,
                allowed = license.CanAlertOzonTasks
            },
            theme,
            wildberries = new
            {
                region = region is { } r ? new { x = r.X, y = r.Y, width = r.Width, height = r.Height } : null,
                previewDataUri = wildberries.PreviewDataUri, previewAt = wildberries.PreviewAt, previewRevision = wildberries.PreviewRevision,
                lastCode = wildberriesLastCode, message = wildberriesMessage
            },
            marketplace = bridge.Marketplaces.ActiveSource,
            version = AppVersion.Display
        };
    }

    /// <summary>
    /// Coalesces the many change events into one state message per message-loop turn.
    /// </summary>
    private void ScheduleState()
    {
        // Skipped until the page is ready, while a message is already queued, or when there is no
        // window to post to; a change before "ready" is still covered by the state the "ready"
        // message schedules.
        if (stateScheduled || !pageReady || IsDisposed || !IsHandleCreated) return;
        stateScheduled = true;
        // BeginInvoke defers the post to a later turn of the message loop: three events in one
        // handler produce one message, and the flag is cleared only when it runs.
        BeginInvoke(new Action(() =>
        {
            stateScheduled = false;
            // Monitoring start and stop are journalled here, on the next state post after the
            // change, not where the change happened.
            if (bridge.IsMonitoring != lastRunning)
            {
                lastRunning = bridge.IsMonitoring;
                journal.Record("scanner", lastRunning ? "started" : "stopped");
            }
            Post(State());
        }));
    }

    private void Post(object message)
    {
        // CoreWebView2 is null until initialisation finishes, so earlier posts are dropped.
        if (!IsDisposed) webView.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message));
    }

    private void RunOnWindow(Action action)
    {
        if (IsDisposed || !IsHandleCreated) return;
        // Runs the action at once on the window's thread; from any other thread it is queued.
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }

    /// <summary>
    /// Periodic work: the licence check and its enforcement, the statistics upload, and, while
    /// Wildberries is the active marketplace and monitoring runs, one recognition of its region.
    /// A new 1–4 digit code, not a repeat of the last one, goes to the bridge.
    /// </summary>
    private async Task TickAsync()
    {
        // A tick that arrives while the previous one is still awaiting returns at once.
        if (tickBusy) return;
        tickBusy = true;
        try
        {
            await license.PeriodicAsync();
            // Runs after each licence check, so a licence change reaches the bridge within one
            // interval.
            bridge.EnforceLicense();
            await stats.PeriodicAsync(license);
            // Recognition runs only while monitoring and with Wildberries active; a null result
            // changes nothing and posts no state.
            if (bridge.IsMonitoring && bridge.Marketplaces.ActiveSource == "wildberries" &&
                await wildberries.RecognizeRegionAsync(CancellationToken.None) is { } result)
            {
                wildberriesMessage = result.Message;
                // An empty code does not reset the last one: the codes "12", "", "12" send "12" to
                // the bridge once, while "12", "34" send both. Each sent code gets a fresh Guid as
                // its id.
                if (result.Code.Length > 0 && result.Code != wildberriesLastCode)
                {
                    wildberriesLastCode = result.Code;
                    bridge.ReceiveMarketplace("wildberries", result.Code, Guid.NewGuid().ToString("D"), bridge.Marketplaces.WildberriesSession);
                }
                ScheduleState();
            }
        }
        catch (Exception exception) { journal.Record("application", "error", exception); }
        finally { tickBusy = false; }
    }

    private void SavePreferences(AppPreferences next)
    {
        // If the store throws, the field and the registry stay untouched; the registry is written
        // after the field is replaced.
        preferencesStore.Save(next);
        preferences = next;
        using var run = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        // The executable path is quoted so paths with spaces work, and "--startup" marks a launch
        // by Windows.
        if (next.StartWithWindows) run.SetValue(RunValueName, "\"" + Application.ExecutablePath + "\" --startup");
        else run.DeleteValue(RunValueName, false);
        journal.Record("settings", "saved");
    }

    private void SetTheme(string value)
    {
        // Validated before writing, so the theme file only ever gets "light" or "dark".
        if (value is not ("light" or "dark")) throw new InvalidDataException("Некорректная тема оформления.");
        SettingsTransfer.WriteFileAtomically(themeFile, System.Text.Encoding.UTF8.GetBytes(value));
        theme = value;
    }

    private object? ExportSettings()
    {
        // The backup bytes are built before the dialog opens; cancelling returns no reply.
        var bytes = SettingsTransfer.Export(bridge.CaptureOperationalSettings(), preferences, theme);
        if (ChooseFile(new SaveFileDialog { Filter = "Настройки (*.json)|*.json", FileName = "fendania-scanner-settings.json" }) is not { } path) return null;
        SettingsTransfer.WriteFileAtomically(path, bytes);
        journal.Record("settings", "exported");
        return Notice("Настройки сохранены в файл.");
    }

    /// <summary>
    /// Reads the backup strictly, then applies operational settings, preferences and theme; when
    /// applying fails, the live settings and files captured before are put back.
    /// </summary>
    private object? ImportSettings()
    {
        if (ChooseFile(new OpenFileDialog { Filter = "Настройки (*.json)|*.json" }) is not { } path) return null;
        // The file is read and checked against the current preferences before anything is changed,
        // so a bad file fails with the live settings untouched.
        var draft = SettingsTransfer.ReadImportFile(path, preferences);
        var backup = bridge.CaptureSettingsBackup();
        var (previousPreferences, previousTheme) = (preferences, theme);
        bool unavailablePrinter;
        try
        {
            // Returns whether the printer named in the backup is missing on this computer, which
            // picks the final notice.
            unavailablePrinter = bridge.ApplyImportedOperationalSettings(draft.OperationalSettings);
            bridge.PersistOperationalSettingsChecked();
            SavePreferences(draft.Preferences);
            SetTheme(draft.Theme);
        }
        catch
        {
            // The bridge snapshot is always restored; preferences and theme are rewritten only if
            // they had changed. If SavePreferences failed in its store write, preferences still
            // equals the old value and nothing is saved again.
            bridge.RestoreSettingsBackup(backup);
            if (preferences != previousPreferences) SavePreferences(previousPreferences);
            if (theme != previousTheme) SetTheme(previousTheme);
            // Rethrown, so the page gets the error message through OnWebMessage.
            throw;
        }
        journal.Record("settings", "imported");
        return Notice(unavailablePrinter
            ? "Настройки загружены. Принтер из копии не установлен на этом компьютере — выберите принтер."
            : "Настройки загружены.");
    }

    private object? ExportDiagnostics()
    {
        string webViewVersion;
        try { webViewVersion = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (Exception) { webViewVersion = "unknown"; }
        // The report carries whether a printer is selected (a non-empty name), not the printer's
        // name.
        var bytes = SettingsTransfer.BuildDiagnostics(new DiagnosticSnapshot(AppVersion.Display, webViewVersion, bridge.IsMonitoring,
            bridge.SelectedGeneratorPrinter.Length > 0, bridge.BrowserConnected, bridge.Marketplaces.ActiveSource), journal.Snapshot());
        if (ChooseFile(new SaveFileDialog { Filter = "ZIP (*.zip)|*.zip", FileName = "fendania-scanner-diagnostics.zip" }) is not { } path) return null;
        File.WriteAllBytes(path, bytes);
        journal.Record("application", "report_created");
        return Notice("Диагностический отчёт сохранён.");
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A close by the user with close to tray set only hides the window; the tray Exit, an
        // update install, the test timeout and any UI test all close for real.
        if (!exiting && e.CloseReason == CloseReason.UserClosing && preferences.CloseToTray && !chromeUiTest)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        // Placement is not saved while minimized; a maximized window saves RestoreBounds, so its
        // normal size is kept along with the maximized flag.
        if (preferences.RememberWindow && WindowState != FormWindowState.Minimized)
        {
            var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            try { preferencesStore.Save(preferences, new WindowPlacement(bounds.Left, bounds.Top, bounds.Width, bounds.Height, WindowState == FormWindowState.Maximized)); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException) { journal.Record("settings", "error", exception); }
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        timer.Stop();
        // Hidden at once so the icon disappears with the window.
        tray.Visible = false;
        // The bridge is shut down once the window has really closed, after any close to tray was
        // ruled out.
        bridge.ShutdownBridge();
        journal.Record("application", "stopped");
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposes the objects this window created; webView is disposed by the base call as a
            // member of Controls.
            timer.Dispose();
            tray.Dispose();
            bridge.Dispose();
            license.Dispose();
            updates.Dispose();
            stats.Dispose();
            sounds.Dispose();
            wildberries.Dispose();
        }
        base.Dispose(disposing);
    }
}
