/*
 * Runs the bridge's main window, which holds the settings controls and a loopback HTTP listener
 * that receives shelf numbers and task-count readings from browser extensions. Accepted numbers go
 * through Receive's checks into a print queue, and jobs leave that queue one at a time on the UI
 * message loop through ScheduleNextPrint, DispatchPending and SubmitQueuedJob. The live controls
 * plus a few fields form the only copy of the settings: CaptureConfiguration reads them into a
 * Config, Save writes that Config to disk, and LoadConfig or ApplyConfiguration put one back.
 * StartMonitoring must run before any request is served; it creates the listener, the monitoring
 * session and the Serve loop, and StopMonitoring tears all three down. Every visible change raises
 * BridgeChanged so the host can pull a fresh Snapshot.
 */
using System.Diagnostics;
using System.Drawing.Printing;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using ZXing;
using ZXing.Common;

namespace PVZScannerBridge;

/// <summary>
/// Settings that have a control (printer, size, name, checkboxes, numeric fields) live only on that
/// control, and the rest live in the plain fields below, so every reader goes through
/// CaptureConfiguration instead of a cached copy.
/// </summary>
public sealed class MainWindow : Form
{
    readonly ComboBox printers;
    readonly ComboBox sizes;
    /// <summary>
    /// LoadConfig uses this name when the stored name is null, and in place of one older default
    /// name whose file lacks PvzNameDefaultUpdated.
    /// </summary>
    const string DefaultPvzName = "ЛУЧШИЙ ПВЗ_1";
    readonly TextBox pvz;
    readonly TextBox cell;
    /// <summary>
    /// The three text styles and the three scale percents below are fields rather than controls.
    /// Configure and LoadConfig clamp the percents to 60–150, and ApplyConfiguration takes them as
    /// given.
    /// </summary>
    ShelfLabelRenderer.TextStyleSpec titleTextStyle;
    ShelfLabelRenderer.TextStyleSpec numberTextStyle;
    ShelfLabelRenderer.TextStyleSpec footerTextStyle;
    int titleScalePercent, numberScalePercent, footerScalePercent;
    readonly CheckBox showPvz, showDate, showTime, wrapPvz, showSuffix;
    readonly NumericUpDown fontPvzPt, safeTextWidth;
    readonly CheckBox auto;
    readonly Label status;
    readonly Button monitoringButton;
    readonly TextBox log;
    readonly NumericUpDown cooldown;
    /// <summary>
    /// When on, Receive skips a repeat of the last automatic code that arrives within the cooldown
    /// seconds.
    /// </summary>
    bool duplicateProtectionEnabled;
    /// <summary>
    /// When off, automatic jobs that ShelfCodePolicy.IsOzonPackingShelf recognises are recorded as
    /// skipped, both at receipt and again at dispatch.
    /// </summary>
    bool printOzonNamedShelves;
    bool shelfRangeEnabled;
    /// <summary>
    /// An end of 0 always passes ConfigureShelfRange's start/end ordering check. The meaning of the
    /// pair belongs to ShelfCodePolicy.RangeRejection.
    /// </summary>
    int shelfRangeStart, shelfRangeEnd;
    readonly NumericUpDown printOffsetX;
    readonly NumericUpDown textScale;
    readonly Panel previewCanvas;
    /// <summary>
    /// Serve keeps looping only while this field still references the listener it was started with,
    /// so swapping or clearing the field ends that loop.
    /// </summary>
    HttpListener? listener;
    bool running;
    /// <summary>
    /// Scan ids already queued for automatic printing. StartMonitoring clears the set, and Receive
    /// clears it once it grows past 3000 entries.
    /// </summary>
    readonly HashSet<string> seen = [];
    /// <summary>
    /// A fresh GUID on every start and empty while stopped. Automatic jobs carry it or a
    /// marketplace ticket, and SubmitQueuedJob cancels jobs whose tag is no longer current.
    /// </summary>
    string monitoringSession = "";
    readonly PrintJobQueue printQueue;
    /// <summary>
    /// UI-thread flags: at most one ProcessNextPrint is posted at a time, and at most one job is
    /// inside SubmitQueuedJob.
    /// </summary>
    bool queueDispatchScheduled, printDispatchBusy;
    /// <summary>
    /// Works with lastCode for the duplicate cooldown. A failed automatic print resets it to
    /// MinValue so the same code can print again at once.
    /// </summary>
    DateTime lastJobAt = DateTime.MinValue;
    /// <summary>
    /// Written by the listener on each /status poll through Interlocked and read by the UI side the
    /// same way. A value of 0 means no poll since the last start or stop.
    /// </summary>
    long lastBrowserPollUtcTicks;
    readonly BrowserSignals browserSignals = new();
    readonly string shiftMetricsFile;
    /// <summary>
    /// Stands in for configFile while Program.IsUiSmokeTest is set, so the fixture never touches
    /// the real settings file.
    /// </summary>
    string operationalTestFile = "";
    DateTime shiftStartedAt = DateTime.Now;
    int sentJobsThisShift;
    string lastPrintedCode = "";
    string lastPrintedAt = "";
    string lastCode = "";
    /// <summary>
    /// Guards taskSession, taskScope and OzonTaskReadings, which the task endpoints and
    /// ResetOzonTaskAlerts reach from different call paths.
    /// </summary>
    readonly object taskGate = new();
    string taskSession = "";
    string? taskScope;
    readonly string configFile;
    readonly Dictionary<string, FlowLayoutPanel> pages = new();
    readonly Dictionary<string, Button> navigation = new();
    readonly List<Panel> cards = new();
    readonly Panel topBar;
    readonly Label headerSubtitle, connectionBadge;
    readonly SurfacePanel previewCard;
    readonly Label pageTitle, previewTitle;
    readonly Panel navigationPanel, workspace, previewContainer;
    readonly Button themeButton;
    readonly Label themeCaption;
    readonly string themeFile;
    bool darkTheme;
    string selectedPage = "home";
    readonly Button testButton, saveButton;
    /// <summary>
    /// One of "sample", "scan" or "editor". It tells whether the preview shows the placeholder, the
    /// last scanned number or operator input.
    /// </summary>
    string previewOrigin = "sample";
    string lastScannedCell = "", lastScannedAt = "";
    /// <summary>
    /// Incremented on every scan and on every clear of the last scan, so the host can tell a repeat
    /// scan of the same code from no change.
    /// </summary>
    long scanRevision;
    /// <summary>
    /// Normalised GUID strings of scans already counted for statistics and browser evidence.
    /// Receive clears the set once it reaches 12000.
    /// </summary>
    readonly HashSet<string> statisticsSeenIds = [];
    /// <summary>
    /// Cache for PreviewPng. The key string captures every input of the render. The title metrics
    /// stored next to it come from the same render and feed Snapshot.
    /// </summary>
    string? cachedPreviewKey, cachedPreviewPng;
    float cachedActualTitlePt;
    int cachedTitleLines;
    bool cachedTitleReduced;
    /// <summary>
    /// Each queue holds at most four entries because Remember drops the oldest one.
    /// </summary>
    readonly Queue<JournalEntry> recentEvents = new(), recentActivity = new();
    internal event Action<string, string>? OperationalError;
    /// <summary>
    /// Used both when Receive records a skip and when SubmitQueuedJob checks an automatic job again
    /// before sending it.
    /// </summary>
    const string OzonNamedShelfPrintingDisabledReason = "печать полок Ozon выключена";
    /// <summary>
    /// Drives the delayed save for text and scale edits. Configure restarts it on every such edit,
    /// so only the final value of a burst of keystrokes reaches the file.
    /// </summary>
    readonly System.Windows.Forms.Timer operationalSaveDelay;
    /// <summary>
    /// Empty after a successful write. While it is non-empty, Configure saves again on the next
    /// non-cell key even if nothing changed, which is how a failed write recovers.
    /// </summary>
    string operationalSaveError = "";
    /// <summary>
    /// Builds the native settings window and the bridge state behind it: a navigation column with
    /// the five pages, the cards of each page, the inline preview with its buttons, and the files in
    /// %LOCALAPPDATA%\PVZScannerBridge. Edits in the native controls are saved the way Configure
    /// saves the same keys: discrete values at once, the name and the offset after the delay.
    /// Ends with the loads the class already has.
    /// </summary>
    public MainWindow()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PVZScannerBridge");
        configFile = Path.Combine(folder, "settings.json");
        shiftMetricsFile = Path.Combine(folder, "shift_metrics.json");
        themeFile = Path.Combine(folder, "theme.txt");
        printQueue = new PrintJobQueue(Path.Combine(folder, "print_queue.json"));
        History = new OperationHistory(Path.Combine(folder, "history"));
        History.ImportQueue(printQueue.Latest(int.MaxValue).Reverse());
        Marketplaces = new MarketplaceIngress();
        try { darkTheme = File.Exists(themeFile) && File.ReadAllText(themeFile).Trim() == "dark"; } catch (IOException) { }

        titleTextStyle = new("center", false, false, false);
        numberTextStyle = new("center", true, false, false);
        footerTextStyle = new("center", false, false, false);
        titleScalePercent = numberScalePercent = footerScalePercent = 100;
        duplicateProtectionEnabled = true;
        printOzonNamedShelves = true;
        shelfRangeStart = 121;

        Text = "FendaNia Scanner — печать этикеток";
        Font = new("Segoe UI", 9);
        ClientSize = new Size(1180, 720);
        MinimumSize = new Size(980, 600);
        StartPosition = FormStartPosition.CenterScreen;

        printers = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (string name in PrinterSettings.InstalledPrinters) printers.Items.Add(name);
        sizes = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        sizes.Items.AddRange(["30x20", "40x30", "40x40", "50x30", "58x30", "58x40", "60x40", "75x50", "100x50", "A4 (210x297)"]);
        sizes.SelectedItem = "58x40";
        pvz = new TextBox { Text = DefaultPvzName };
        cell = new TextBox { Text = "777-33" };
        showPvz = new CheckBox { Text = "Название ПВЗ", Checked = true, AutoSize = true };
        showDate = new CheckBox { Text = "Дата", Checked = true, AutoSize = true };
        showTime = new CheckBox { Text = "Время", Checked = true, AutoSize = true };
        wrapPvz = new CheckBox { Text = "Перенос названия", AutoSize = true };
        showSuffix = new CheckBox { Text = "Суффикс номера (-1)", Checked = true, AutoSize = true };
        fontPvzPt = new NumericUpDown { Minimum = 6, Maximum = 36, Value = 12 };
        safeTextWidth = new NumericUpDown { Minimum = 50, Maximum = 100, Value = 90 };
        textScale = new NumericUpDown { Minimum = 50, Maximum = 200, Value = 125 };
        auto = new CheckBox { Text = "Печатать принятые номера автоматически", AutoSize = true };
        cooldown = new NumericUpDown { Minimum = 1, Maximum = 60, Value = 10 };
        printOffsetX = new NumericUpDown { Minimum = -6, Maximum = 6, DecimalPlaces = 1, Increment = 0.5m };
        status = new Label { Text = "Сканер остановлен", AutoEllipsis = true, Height = 36 };
        monitoringButton = new Button { FlatStyle = FlatStyle.Flat, Height = 38, Font = new("Segoe UI Semibold", 10, FontStyle.Bold) };
        log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Height = 420, Margin = new Padding(0, 8, 0, 8) };
        operationalSaveDelay = new System.Windows.Forms.Timer { Interval = 700 };
        operationalSaveDelay.Tick += (_, _) => Save();

        navigationPanel = new Panel { Dock = DockStyle.Left, Width = 235, Padding = new Padding(16, 18, 16, 18) };
        var navigationList = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        themeCaption = new Label { Text = "Оформление", Dock = DockStyle.Bottom, Height = 24 };
        themeButton = new Button { Dock = DockStyle.Bottom, Height = 40, FlatStyle = FlatStyle.Flat };
        navigationPanel.Controls.Add(navigationList);
        navigationPanel.Controls.Add(themeCaption);
        navigationPanel.Controls.Add(themeButton);

        workspace = new Panel { Dock = DockStyle.Fill };
        topBar = new Panel { Dock = DockStyle.Top, Height = 78, Padding = new Padding(18, 12, 18, 6) };
        pageTitle = new Label { Dock = DockStyle.Top, Height = 34, Font = new("Segoe UI Semibold", 16, FontStyle.Bold) };
        headerSubtitle = new Label { Dock = DockStyle.Top, Height = 24, Text = "Приём номеров полок из браузера и печать этикеток" };
        connectionBadge = new Label { Dock = DockStyle.Right, Width = 190, TextAlign = ContentAlignment.MiddleCenter };
        topBar.Controls.Add(headerSubtitle);
        topBar.Controls.Add(pageTitle);
        topBar.Controls.Add(connectionBadge);

        previewContainer = new Panel { Dock = DockStyle.Right, Width = 380, Padding = new Padding(8, 18, 18, 18) };
        previewCard = new SurfacePanel { Dock = DockStyle.Fill, Padding = new Padding(16) };
        previewTitle = new Label { Text = "Предпросмотр этикетки", Dock = DockStyle.Top, Height = 30, Font = new("Segoe UI Semibold", 12, FontStyle.Bold) };
        previewCanvas = new Panel { Dock = DockStyle.Fill };
        previewCanvas.Paint += (_, e) => PaintInlinePreview(e.Graphics, previewCanvas.ClientRectangle);
        testButton = new Button { Text = "Тестовая печать", Dock = DockStyle.Bottom, Height = 40, FlatStyle = FlatStyle.Flat };
        saveButton = new Button { Text = "Сохранить настройки", Dock = DockStyle.Bottom, Height = 40, FlatStyle = FlatStyle.Flat };
        previewCard.Controls.Add(previewCanvas);
        previewCard.Controls.Add(previewTitle);
        previewCard.Controls.Add(testButton);
        previewCard.Controls.Add(saveButton);
        previewContainer.Controls.Add(previewCard);

        foreach (var (key, caption) in new[] { ("home", "Главная"), ("editor", "Редактор этикетки"), ("printer", "Принтер"), ("queue", "Очередь печати"), ("history", "История") })
        {
            pages[key] = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8, 0, 0, 18), Visible = false };
            workspace.Controls.Add(pages[key]);
            Nav(navigationList, key, caption);
        }
        workspace.Controls.Add(topBar);
        Controls.Add(workspace);
        Controls.Add(previewContainer);
        Controls.Add(navigationPanel);

        Section("home", "Сканер", "Номера полок приходят из расширения браузера на 127.0.0.1:18765.");
        Field("home", "Состояние", status);
        Field("home", "Приём номеров", monitoringButton);
        Field("home", "Автопечать", auto);
        Section("editor", "Этикетка", "Текст и поля, которые печатаются на этикетке.");
        Field("editor", "Название ПВЗ", pvz);
        Field("editor", "Номер для предпросмотра", cell);
        foreach (var box in new[] { showPvz, showDate, showTime, showSuffix }) Field("editor", "Показывать", box);
        Section("printer", "Принтер", "Принтер, размер этикетки и защита от повторной печати.");
        Field("printer", "Принтер", printers);
        Field("printer", "Размер этикетки, мм", sizes);
        Field("printer", "Пауза для повторного номера, сек", cooldown);
        Field("printer", "Смещение по горизонтали, мм", printOffsetX);
        Section("queue", "Очередь печати", "Задания печатаются по одному; очередь видна в главном окне программы.");
        Section("history", "Журнал", "События текущего запуска.");
        pages["history"].Controls.Add(log);

        // The same saves Configure makes: discrete values at once, text and offset after the delay.
        void Edited(bool delayed)
        {
            if (delayed) { operationalSaveDelay.Stop(); operationalSaveDelay.Start(); }
            else Save();
            BridgeChanged?.Invoke();
        }
        pvz.TextChanged += (_, _) => { if (pvz.Focused) Edited(true); };
        printOffsetX.ValueChanged += (_, _) => { if (printOffsetX.ContainsFocus) Edited(true); };
        cooldown.ValueChanged += (_, _) => { if (cooldown.ContainsFocus) Edited(false); };
        cell.TextChanged += (_, _) => { if (cell.Focused) { SetPreviewCell(cell.Text, "editor"); BridgeChanged?.Invoke(); } };
        printers.SelectionChangeCommitted += (_, _) => Edited(false);
        sizes.SelectionChangeCommitted += (_, _) => Edited(false);
        foreach (var box in new[] { showPvz, showDate, showTime, showSuffix, auto }) box.Click += (_, _) => Edited(false);
        BridgeChanged += previewCanvas.Invalidate;
        monitoringButton.Click += (_, _) => ToggleMonitoring();
        testButton.Click += (_, _) => TestPrint();
        saveButton.Click += (_, _) => Save();
        themeButton.Click += (_, _) =>
        {
            darkTheme = !darkTheme;
            try { SettingsTransfer.WriteFileAtomically(themeFile, Encoding.UTF8.GetBytes(darkTheme ? "dark" : "light")); } catch (IOException) { }
            ApplyTheme();
        };
        workspace.Resize += (_, _) => { foreach (var page in pages.Values) ResizeCards(page); };

        LoadConfig();
        LoadShiftMetrics();
        RestoreRecentJournal();
        UpdateMonitoringButton();
        ApplyTheme();
        ShowPage("home");
    }
    internal string MonitoringStatus => status.Text;
    internal bool AutoPrintEnabled => auto.Checked;
    internal bool PrintOzonNamedShelves => printOzonNamedShelves;
    /// <summary>
    /// True only while running and the last /status poll is under five seconds old. Example: a poll
    /// at T counts at T+4.9 s and no longer at T+5 s. It is always false before the first poll,
    /// when the ticks are 0.
    /// </summary>
    internal bool BrowserConnected => running && Interlocked.Read(ref lastBrowserPollUtcTicks) > 0 && DateTime.UtcNow.Ticks - Interlocked.Read(ref lastBrowserPollUtcTicks) < TimeSpan.FromSeconds(5).Ticks;
    /// <summary>
    /// StartMonitoring can refuse, for example without a license or when the port cannot be bound,
    /// so the return value reports the real state and not the request.
    /// </summary>
    internal bool EnsureMonitoringStarted() { if (!running) StartMonitoring(); return running; }
    /// <summary>
    /// Export shape for operational settings. Its key names are exactly the ones
    /// ApplyImportedOperationalSettings reads back, so both must change together. The size falls
    /// back to "58x40" when nothing is selected.
    /// </summary>
    internal JsonElement CaptureOperationalSettings()
        => JsonSerializer.SerializeToElement(new
        {
            printer = printers.SelectedItem?.ToString() ?? "",
            size = sizes.SelectedItem?.ToString() ?? "58x40",
            pvz = pvz.Text,
            showPvz = showPvz.Checked,
            showDate = showDate.Checked,
            showTime = showTime.Checked,
            showSuffix = showSuffix.Checked,
            cooldown = (int)cooldown.Value,
            printOffsetX = printOffsetX.Value,
            duplicateProtectionEnabled,
            shelfRangeStart,
            shelfRangeEnd,
            shelfRangeEnabled,
            titleScalePercent,
            numberScalePercent,
            footerScalePercent,
            titleStyle = titleTextStyle,
            numberStyle = numberTextStyle,
            footerStyle = footerTextStyle,
            autoPrint = auto.Checked,
            printOzonNamedShelves
        });
    /// <summary>
    /// Builds the full persisted Config from live state. PvzFontOnly is always true, and
    /// PvzNameDefaultUpdated is always set so LoadConfig's name migration never runs on a file
    /// written from here. Config is a record, so Configure can spot a real change by value equality
    /// of two captures.
    /// </summary>
    Config CaptureConfiguration() => new(
        printers.SelectedItem?.ToString(),
        sizes.SelectedItem?.ToString(),
        pvz.Text,
        showPvz.Checked,
        showDate.Checked,
        (int)cooldown.Value,
        showSuffix.Checked,
        (int)fontPvzPt.Value,
        true,
        (int)safeTextWidth.Value,
        showTime.Checked,
        wrapPvz.Checked,
        printOffsetX.Value,
        (int)textScale.Value,
        titleTextStyle,
        numberTextStyle,
        footerTextStyle,
        titleScalePercent,
        numberScalePercent,
        footerScalePercent,
        shelfRangeEnabled,
        shelfRangeStart,
        shelfRangeEnd,
        duplicateProtectionEnabled)
    { PvzNameDefaultUpdated = true, AutoPrintEnabled = auto.Checked, PrintOzonNamedShelves = printOzonNamedShelves };
    /// <summary>
    /// When the smoke-test path is null, PersistOperationalSettingsChecked writes nothing.
    /// </summary>
    string? OperationalSettingsPath => Program.IsUiSmokeTest ? operationalTestFile : configFile;
    /// <summary>
    /// Pairs the live Config bytes with the raw bytes of the settings file, read with a bound of
    /// 262144 bytes. The second part is null in the smoke test or when no file exists, and
    /// RestoreSettingsBackup then deletes the file.
    /// </summary>
    internal OperationalSettingsBackup CaptureSettingsBackup()
        => new(JsonSerializer.SerializeToUtf8Bytes(CaptureConfiguration()),
               !Program.IsUiSmokeTest && File.Exists(configFile) ? StrictSettingsJson.ReadBoundedFile(configFile, 262144) : null);

    internal void RestoreSettingsBackup(OperationalSettingsBackup backup)
    {
        // The live settings are restored first. If ApplyConfiguration throws, for example on an
        // unknown size, the file on disk is left as it is.
        Config restored = JsonSerializer.Deserialize<Config>(backup.RuntimeConfiguration)
            ?? throw new InvalidDataException("Не удалось восстановить настройки печати.");
        ApplyConfiguration(restored);
        if (!Program.IsUiSmokeTest)
        {
            // Puts back the exact earlier bytes, or removes the file when none existed at capture
            // time.
            if (backup.StoredConfiguration is { } stored) SettingsTransfer.WriteFileAtomically(configFile, stored);
            else if (File.Exists(configFile)) File.Delete(configFile);
        }
        BridgeChanged?.Invoke();
    }

    /// <summary>
    /// Overlays imported values on the current Config, so fields outside the export (font size,
    /// safe width, wrap, text scale) keep their values. A missing required key throws
    /// KeyNotFoundException and a value of the wrong JSON kind throws InvalidOperationException,
    /// both before anything changes. Only printOzonNamedShelves is optional. Nothing here writes
    /// the settings file. The result is true when the named printer is not installed.
    /// </summary>
    internal bool ApplyImportedOperationalSettings(IReadOnlyDictionary<string, JsonElement> values)
    {
        // Every style object needs all four properties: align, bold, italic and underline.
        static ShelfLabelRenderer.TextStyleSpec Style(JsonElement value) => new(
            value.GetProperty("align").GetString()!,
            value.GetProperty("bold").GetBoolean(),
            value.GetProperty("italic").GetBoolean(),
            value.GetProperty("underline").GetBoolean());
        var current = CaptureConfiguration();
        Config imported = current with
        {
            Printer = values["printer"].GetString(),
            Size = values["size"].GetString(),
            Pvz = values["pvz"].GetString(),
            ShowPvz = values["showPvz"].GetBoolean(),
            ShowDate = values["showDate"].GetBoolean(),
            ShowTime = values["showTime"].GetBoolean(),
            ShowSuffix = values["showSuffix"].GetBoolean(),
            Cooldown = values["cooldown"].GetInt32(),
            PrintOffsetXmm = values["printOffsetX"].GetDecimal(),
            DuplicateProtectionEnabled = values["duplicateProtectionEnabled"].GetBoolean(),
            ShelfRangeStart = values["shelfRangeStart"].GetInt32(),
            ShelfRangeEnd = values["shelfRangeEnd"].GetInt32(),
            ShelfRangeEnabled = values["shelfRangeEnabled"].GetBoolean(),
            TitleScalePercent = values["titleScalePercent"].GetInt32(),
            NumberScalePercent = values["numberScalePercent"].GetInt32(),
            FooterScalePercent = values["footerScalePercent"].GetInt32(),
            TitleStyle = Style(values["titleStyle"]),
            NumberStyle = Style(values["numberStyle"]),
            FooterStyle = Style(values["footerStyle"]),
            AutoPrintEnabled = values["autoPrint"].GetBoolean(),
            PvzNameDefaultUpdated = true,
            PrintOzonNamedShelves = values.TryGetValue("printOzonNamedShelves", out var preference)
                ? preference.GetBoolean() : current.PrintOzonNamedShelves
        };
        // Computed before ApplyConfiguration because that method quietly clears the selection for
        // a printer it cannot find.
        var unavailablePrinter = !string.IsNullOrEmpty(imported.Printer) && !printers.Items.Contains(imported.Printer);
        ApplyConfiguration(imported);
        return unavailablePrinter;
    }

    void ApplyConfiguration(Config config)
    {
        // An unknown printer leaves nothing selected (index -1), and Print then throws until the
        // operator picks a printer.
        printers.SelectedIndex = config.Printer is not null && printers.Items.Contains(config.Printer)
            ? printers.Items.IndexOf(config.Printer) : -1;
        // Unlike the printer, an unknown size is refused. No fallback paper exists whose
        // dimensions CurrentPaper could parse.
        if (config.Size is null || !sizes.Items.Contains(config.Size))
            throw new InvalidDataException("Размер этикетки недоступен в этой версии программы.");
        sizes.SelectedItem = config.Size;
        pvz.Text = config.Pvz ?? "";
        showPvz.Checked = config.ShowPvz;
        showDate.Checked = config.ShowDate;
        // Nulls from older files fall back to the defaults LoadConfig uses: time and suffix shown,
        // duplicate protection on, range 121..0 disabled, scales at 100, and only the number text
        // bold.
        showTime.Checked = config.ShowTime ?? true;
        showSuffix.Checked = config.ShowSuffix ?? true;
        cooldown.Value = config.Cooldown;
        printOffsetX.Value = config.PrintOffsetXmm ?? 0m;
        duplicateProtectionEnabled = config.DuplicateProtectionEnabled ?? true;
        shelfRangeStart = config.ShelfRangeStart ?? 121;
        shelfRangeEnd = config.ShelfRangeEnd ?? 0;
        shelfRangeEnabled = config.ShelfRangeEnabled ?? false;
        titleScalePercent = config.TitleScalePercent ?? 100;
        numberScalePercent = config.NumberScalePercent ?? 100;
        footerScalePercent = config.FooterScalePercent ?? 100;
        titleTextStyle = config.TitleStyle ?? new("center", false, false, false);
        numberTextStyle = config.NumberStyle ?? new("center", true, false, false);
        footerTextStyle = config.FooterStyle ?? new("center", false, false, false);
        auto.Checked = config.AutoPrintEnabled;
        printOzonNamedShelves = config.PrintOzonNamedShelves;
        // Clearing the key forces the next PreviewPng call to render again instead of returning a
        // stale image.
        cachedPreviewKey = null;
        previewCanvas.Invalidate();
    }

    /// <summary>
    /// Self-check for persistence, allowed only in the UI smoke test. Using a temporary file, it
    /// checks reading a legacy file, saving named-shelf preferences atomically, saving discrete
    /// settings at once, rejecting bad ranges, saving debounced text only at the end, keeping
    /// preview text out of the file, and recovering after a failed write. The finally block puts
    /// all live state back.
    /// </summary>
    internal async Task TestOperationalAutosaveAsync()
    {
        if (!Program.IsUiSmokeTest) throw new InvalidOperationException("An isolated settings fixture is required.");
        var original = CaptureConfiguration();
        var originalCell = cell.Text;
        var originalOrigin = previewOrigin;
        var originalError = operationalSaveError;
        // The fixture redirects OperationalSettingsPath to a file in its own temporary directory,
        // which is deleted at the end.
        var dir = Directory.CreateTempSubdirectory("PVZye-operational-settings-").FullName;
        var file = Path.Combine(dir, "settings.json");
        Config StoredConfiguration() => JsonSerializer.Deserialize<Config>(File.ReadAllText(file))!;
        void Set(string key, object? value) => Configure(key, JsonSerializer.SerializeToElement(value));
        static void Fail(bool condition, string error)
        {
            if (!condition) throw new InvalidOperationException("Autosave fixture: " + error);
        }
        try
        {
            operationalSaveDelay.Stop();
            operationalTestFile = file;
            // Seeds a file that has none of the newer fields. Config's initialiser then leaves
            // PrintOzonNamedShelves true, which the next check expects.
            File.WriteAllText(file, "{\"Printer\":null,\"Size\":\"58x40\",\"Pvz\":\"legacy\",\"ShowPvz\":true,\"ShowDate\":true,\"Cooldown\":10}");

            LoadConfig();
            Fail(PrintOzonNamedShelves, "An older local configuration must keep named shelf printing on.");
            ConfigureOzonNamedShelfPrinting(false);
            Fail(!PrintOzonNamedShelves && !StoredConfiguration().PrintOzonNamedShelves, "Named shelf preference was not saved.");
            LoadConfig();
            Fail(!PrintOzonNamedShelves, "Named shelf preference did not survive reloading.");
            // Uses a path below an existing file as if that file were a directory. The write
            // cannot succeed and throws an IOException, which lets the fixture exercise failure
            // paths.
            operationalTestFile = Path.Combine(file, "unwritable.json");
            Exception? failure = null;
            try { ConfigureOzonNamedShelfPrinting(true); } catch (IOException exception) { failure = exception; }
            // ConfigureOzonNamedShelfPrinting writes before it assigns the field, so a failed
            // write has to leave the live preference unchanged.
            Fail(failure is not null && !PrintOzonNamedShelves, "A failed named shelf write changed the live setting.");
            operationalTestFile = file;

            // Size, styles, cooldown and range are not debounced, so the file has to change before
            // the next line reads it.
            Set("size", "30x20");
            Fail(StoredConfiguration().Size == "30x20" && StoredConfiguration().Pvz == "legacy", "Paper selection was not saved immediately.");
            Set("titleStyle.bold", true);
            Fail(StoredConfiguration().TitleStyle?.Bold == true, "Typography selection was not saved immediately.");
            ResetTypography();
            Fail(StoredConfiguration().TitleStyle?.Bold == false, "Typography reset was not saved.");

            Set("cooldown", 31);
            ConfigureShelfRange(true, 240, 320);
            Fail(StoredConfiguration() is { Cooldown: 31, ShelfRangeStart: 240, ShelfRangeEnd: 320, ShelfRangeEnabled: true },
                 "Printer settings were not saved together.");
            var rejectedPair = false;
            // End 160 below start 800 breaks ConfigureShelfRange's ordering rule, and the stored
            // end must stay 320.
            try { ConfigureShelfRange(null, 800, 160); } catch (InvalidOperationException) { rejectedPair = true; }
            Fail(rejectedPair && StoredConfiguration().ShelfRangeEnd == 320, "Invalid shelf pair changed stored settings.");

            // "pvz" and the scale keys only restart the delay timer, so right after these calls
            // the file still holds "legacy".
            Set("pvz", "draft");
            Set("pvz", "completed");
            Set("numberScalePercent", 115);
            Fail(StoredConfiguration().Pvz == "legacy", "Text was saved on an intermediate keystroke.");
            // Polls every 60 ms for up to four seconds until the delayed save lands.
            var watch = Stopwatch.StartNew();
            while (StoredConfiguration().Pvz != "completed" && watch.ElapsedMilliseconds < 4000) await Task.Delay(60);
            Fail(StoredConfiguration().Pvz == "completed" && StoredConfiguration().NumberScalePercent == 115, "Debounced final edit was lost.");
            Config persisted = StoredConfiguration();
            // The preview cell is not part of Config, so changing it must leave the file
            // identical.
            Set("cell", "sample-only");
            Fail(StoredConfiguration() == persisted && !File.ReadAllText(file).Contains("sample-only"), "Preview sample leaked into settings.");

            operationalTestFile = Path.Combine(file, "unwritable.json");
            // With the path unwritable, the save fails and records operationalSaveError, while the
            // file keeps ShowDate true.
            Set("showDate", false);
            Fail(operationalSaveError.Length > 0 && StoredConfiguration().ShowDate, "A failed write was reported as saved.");
            operationalTestFile = file;
            // The value is unchanged now, so only the pending save error makes Configure save
            // again. A successful write clears that error.
            Set("showDate", false);
            Fail(operationalSaveError.Length == 0 && !StoredConfiguration().ShowDate, "Failed write did not recover.");

            // Applying the original settings and then reloading them has to round-trip to an equal
            // Config.
            ApplyConfiguration(original);
            LoadConfig();
            Fail(CaptureConfiguration() == StoredConfiguration(), "Persisted configuration did not survive reloading.");
        }
        finally
        {
            operationalSaveDelay.Stop();
            // Setting the path to null makes any late delayed save a no-op instead of a write to
            // the deleted file.
            operationalTestFile = null;
            operationalSaveError = originalError;
            ApplyConfiguration(original);
            SetPreviewCell(originalCell, originalOrigin);
            BridgeChanged?.Invoke();
            File.Delete(file);
            Directory.Delete(dir);
        }
    }
    /// <summary>
    /// Supplied by the host. The defaults keep task alerts off until it installs real answers.
    /// </summary>
    internal Func<bool> OzonTaskAlertsAllowed { get; set; } = () => false;
    internal Func<string?> OzonTaskScope { get; set; } = () => null;
    internal event Action<int>? OzonTaskCountIncreased;

    /// <summary>
    /// Holds task readings per scope. All access goes through taskGate.
    /// </summary>
    internal OzonTaskCounts OzonTaskReadings { get; set; } = new();

    /// <summary>
    /// Clears the session, so extensions posting with the old session receive 409 until they fetch
    /// /ozon-task-status again. forgetCounts also discards the stored counts through Forget.
    /// </summary>
    internal void ResetOzonTaskAlerts(bool forgetCounts = false)
    {
        lock (taskGate)
        {
            taskSession = "";
            taskScope = null;
            OzonTaskReadings.Reset();
            if (forgetCounts) OzonTaskReadings.Forget();
        }
    }

    /// <summary>
    /// Body of a task-count or badge post. The fields are nullable so that missing values can be
    /// told apart from zero during validation.
    /// </summary>
    sealed record TaskReading(string Session, long SentAt, int? Count, string Point, string DocumentId, bool? Baseline, bool? Focused, bool? Visible, int? Select, int? Transfer);

    /// <summary>
    /// Web defaults give camelCase, case-insensitive names. Strict number handling rejects numbers
    /// sent as strings, and those fail as JsonException, which is answered with 400.
    /// </summary>
    static readonly JsonSerializerOptions TaskJson = new(JsonSerializerDefaults.Web) { NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict };

    /// <summary>
    /// Serves the three task endpoints with their own CORS headers. Every path reads a "tab" query
    /// value. GET returns the current session. POST bodies are checked for size, content type,
    /// send-time window, point format and value ranges before they are recorded under taskGate. The
    /// finally block always closes the response.
    /// </summary>
    async Task HandleOzonTaskRequest(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        try
        {
            // A request without an Origin header passes. One with an Origin must come from a
            // browser extension, and that origin is echoed back for CORS.
            if (req.Headers["Origin"] is { } origin)
            {
                if (!BrowserSupport.IsExtensionOrigin(origin)) { res.StatusCode = 403; return; }
                res.Headers["Access-Control-Allow-Origin"] = origin;
                res.Headers["Access-Control-Allow-Headers"] = "Content-Type";
                res.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
            }
            if (req.HttpMethod == "OPTIONS") { res.StatusCode = 204; return; }
            // Even the status GET needs a tab id that BrowserSupport.ParseTabId accepts.
            var tab = BrowserSupport.ParseTabId(req.QueryString["tab"]);
            if (tab is null) { res.StatusCode = 400; return; }

            if (req.Url!.AbsolutePath == "/ozon-task-status" && req.HttpMethod == "GET")
            {
                bool accepted; string session;
                // Refreshing may start a new session or drop the old one. The extension is told
                // whether alerts are on and which session token to echo in its posts.
                lock (taskGate) { accepted = RefreshOzonTaskSession(); session = taskSession; }
                res.Headers["Cache-Control"] = "no-store";
                byte[] raw = JsonSerializer.SerializeToUtf8Bytes(new { enabled = accepted, session, badges = true });
                res.ContentType = "application/json; charset=utf-8"; res.ContentLength64 = raw.Length;
                await res.OutputStream.WriteAsync(raw);
                return;
            }
            bool fromBadges;
            // fromBadges is set inside the condition. /ozon-task-badges and /ozon-task-count
            // accept only POST, and anything else reaching this point gets 405.
            if (!((fromBadges = req.Url!.AbsolutePath == "/ozon-task-badges") || req.Url!.AbsolutePath == "/ozon-task-count") || req.HttpMethod != "POST") { res.StatusCode = 405; return; }
            var length = req.ContentLength64;
            // A length of zero, or -1 for an unknown length, is refused along with bodies over
            // 2048 bytes.
            if (length <= 0 || length > 2048) { res.StatusCode = 413; return; }
            // Parameters such as "; charset=utf-8" are cut off before the media type is compared.
            if (req.ContentType?.Split(';')[0].Trim() != "application/json") { res.StatusCode = 415; return; }
            var body = await JsonSerializer.DeserializeAsync<TaskReading>(req.InputStream, TaskJson);
            var received = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // SentAt may lag up to 15 s or lead up to 3 s. Example: received at 1,000,000 ms,
            // values from 985,000 to 1,003,000 are accepted.
            if (body is null || body.SentAt < received - 15000 || body.SentAt > received + 3000) { res.StatusCode = 409; return; }
            // Point must be exactly 64 lowercase hexadecimal characters.
            if (body.Point?.Length != 64 || !body.Point.All(char.IsAsciiHexDigitLower)) { res.StatusCode = 400; return; }
            // Badge posts need select and transfer each in 0–100. Count posts need a count in
            // 0–99999, a document id in GUID "D" format and all three flags.
            var valid = fromBadges
                ? body.Select is >= 0 and <= 100 && body.Transfer is >= 0 and <= 100
                : body.Count is >= 0 and <= 99999 && Guid.TryParseExact(body.DocumentId, "D", out _) && body.Baseline.HasValue && body.Focused.HasValue && body.Visible.HasValue;
            if (!valid) { res.StatusCode = 400; return; }
            // The total for the event handler is computed up front. Example: select 3 and transfer
            // 2 give 5.
            int total = fromBadges ? body.Select!.Value + body.Transfer!.Value : body.Count!.Value;
            bool observed;
            lock (taskGate)
            {
                // The session is refreshed again under the lock, because alerts may have been
                // switched off or moved to another scope since the status call.
                if (!RefreshOzonTaskSession()) { res.StatusCode = 403; return; }
                if (body.Session != taskSession) { res.StatusCode = 409; return; }
                // Counts only when the page is both focused and visible. Environment.TickCount64
                // gives OzonTaskReadings a monotonic clock that clock changes cannot move.
                if (fromBadges) observed = OzonTaskReadings.ObserveBadges(body.Point, body.SentAt, body.Select!.Value, body.Transfer!.Value, Environment.TickCount64);
                else observed = OzonTaskReadings.Observe(body.Point, tab.Value, Guid.ParseExact(body.DocumentId!, "D"), body.SentAt, body.Count!.Value, body.Baseline!.Value, body.Focused!.Value && body.Visible!.Value, Environment.TickCount64);
            }
            // The event is raised after leaving taskGate, so handlers never run while the lock is
            // held.
            if (observed) OzonTaskCountIncreased?.Invoke(total);
            res.StatusCode = 200;
        }
        catch (JsonException) { res.StatusCode = 400; }
        finally { res.Close(); }
    }

    /// <summary>
    /// Callers must hold taskGate. Alerts are active only while running, licensed and allowed by
    /// the host, with a non-null scope. A change of scope resets the readings before rebinding
    /// them. A session token (32 hex digits) is created lazily on first use.
    /// </summary>
    bool RefreshOzonTaskSession()
    {
        var activeScope = running && LicenseAllowed() && OzonTaskAlertsAllowed() ? OzonTaskScope() : null;
        if (activeScope is null)
        {
            if (taskSession.Length > 0) ResetOzonTaskAlerts();
            return false;
        }
        if (taskScope != activeScope) { ResetOzonTaskAlerts(); OzonTaskReadings.UseScope(activeScope); taskScope = activeScope; }
        if (taskSession.Length == 0) taskSession = Guid.NewGuid().ToString("N");
        return true;
    }
    internal string SelectedGeneratorPrinter => printers.SelectedItem?.ToString() ?? "";
    internal decimal GeneratorPrintOffsetXmm => printOffsetX.Value;
    public Func<bool> LicenseAllowed { get; set; } = () => false;
    internal MarketplaceIngress Marketplaces { get; }
    internal bool IsMonitoring => running;

    /// <summary>
    /// Every value that Enable returns is passed to CancelAutomaticPending, so automatic jobs
    /// waiting under it are dropped. Browser detection resets only when the active source actually
    /// changed.
    /// </summary>
    internal void SetMarketplaceEnabled(string source, bool enabled)
    {
        var active = Marketplaces.ActiveSource;
        foreach (var activeSource in Marketplaces.Enable(source, enabled))
            printQueue.CancelAutomaticPending(activeSource);
        if (Marketplaces.ActiveSource != active) browserSignals.ResetActive();
        BridgeChanged?.Invoke();
    }
    /// <summary>
    /// Accepts a marketplace number only while running and licensed, when the marketplace ticket
    /// matches, and, for outbound numbers, when the code really is one. Browser evidence is
    /// recorded only for events whose id parses as a GUID not yet counted, and the accepted-event
    /// timestamp only when it is not in the future. Returning false makes Handle answer 409 or 403.
    /// </summary>
    internal bool ReceiveMarketplace(string source, string code, string id, string ticket, string? browserUserAgent = null,
        long? browserEventUtcTicks = null, int? browserTabId = null, bool isOzonOutboundNumber = false)
    {
        if (!running || !LicenseAllowed() || !Marketplaces.Accepts(source, ticket, code)
            || (isOzonOutboundNumber && !ShelfCodePolicy.IsOutboundNumber(source, code))) return false;
        if (browserEventUtcTicks is { } eventTicks && Guid.TryParse(id, out var scanId) && !statisticsSeenIds.Contains(scanId.ToString("D")))
        {
            var browserTicks = DateTime.UtcNow.Ticks;
            browserSignals.Observe(browserUserAgent, browserTicks);
            if (eventTicks <= browserTicks) browserSignals.ObserveAcceptedEvent(browserUserAgent, source, eventTicks, browserTabId);
        }
        // monitoringSession is passed as the event session, so Receive's session check passes
        // here. The marketplace ticket becomes the job's print session.
        Receive(code, id, monitoringSession, ticket, source, isOzonOutboundNumber);
        return true;
    }
    public void EnforceLicense()
    {
        if (!LicenseAllowed() && running) StopMonitoring(true);
    }
    /// <summary>
    /// Renders a small PNG of the label with the current settings. The longer paper side maps to
    /// 320 px at no more than 4 px per mm. Example: 58x40 gives 320/58 ≈ 5.5, capped to 4, so
    /// 232×160. A4 gives 320/297 ≈ 1.08, so about 226×320. Any rendering failure returns an empty
    /// string.
    /// </summary>
    string? QueueThumbnail(string displayCode)
    {
        try
        {
            var (widthMm, heightMm, isA4) = CurrentPaper();
            var scale = Math.Min(4f, 320f / Math.Max(widthMm, heightMm));
            using var preview = new Bitmap(Math.Max(1, (int)Math.Round(widthMm * scale)), Math.Max(1, (int)Math.Round(heightMm * scale)));
            using (var g = Graphics.FromImage(preview))
            {
                g.PageUnit = GraphicsUnit.Pixel;
                // scale * 25.4 / 100 turns pixels per millimetre into pixels per hundredth of an
                // inch: 4 px/mm becomes 1.016.
                ShelfLabelRenderer.Draw(g, new(0, 0, preview.Width, preview.Height), displayCode, widthMm, isA4,
                    pvz.Text, showPvz.Checked, showDate.Checked, showTime.Checked, DateTime.Now, scale * 25.4f / 100f,
                    null, titleTextStyle, numberTextStyle, footerTextStyle, titleScalePercent, numberScalePercent, footerScalePercent);
            }
            using var stream = new MemoryStream();
            preview.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            return Convert.ToBase64String(stream.ToArray());
        }
        catch (Exception)
        {
            return "";
        }
    }
    /// <summary>
    /// Single-label jobs return the thumbnail stored on them. Shelf batches render their preview on
    /// demand. An unknown id or a rendering failure gives an empty string.
    /// </summary>
    public string GetQueuePreview(string id)
    {
        var job = printQueue.Find(id);
        if (job?.ShelfBatch is null) return job?.PreviewPng ?? "";
        try
        {
            return ShelfBatchLabels.Preview(job.Code, job.Paper, job.ShelfBatch);
        }
        catch (Exception)
        {
            return "";
        }
    }
    /// <summary>
    /// Refuses with a message for the UI when there is no license, no selected printer, or a
    /// printer Windows does not report as valid. The batch records the printer at this moment and
    /// keeps it until it is sent.
    /// </summary>
    internal void EnqueueShelfBatch(ShelfBatchRequest request, ShelfBatchPrint batch)
    {
        if (!LicenseAllowed()) throw new InvalidOperationException("Для печати нужна действующая лицензия.");
        var batchPrinter = SelectedGeneratorPrinter;
        if (string.IsNullOrWhiteSpace(batchPrinter)) throw new InvalidOperationException("Сначала выберите принтер в разделе «Принтер».");
        if (!new PrinterSettings { PrinterName = batchPrinter }.IsValid) throw new InvalidOperationException("Выбранный принтер недоступен.");
        printQueue.AddShelfBatch(request.Numbers, request.Paper, batchPrinter, batch, "Пакетная печать", 0);
        PrintEnqueued();
    }
    /// <summary>
    /// Does nothing without a license. The repeat uses the paper size selected now, not the one of
    /// the original print.
    /// </summary>
    internal void ReprintShelf(SentShelfLabel label)
    {
        if (!LicenseAllowed()) return;
        printQueue.AddShelfRepeat(label, sizes.Text, QueueThumbnail(label.DisplayCode));
        PrintEnqueued();
    }
    /// <summary>
    /// The display code is the reprint text when one is given, otherwise the code formatted with
    /// the current suffix setting. SubmitQueuedJob computes it again at send time, so later setting
    /// changes still apply.
    /// </summary>
    void EnqueuePrint(string code, string source, string session = "", string marketplace = "", int? previousAttempts = 0, bool? isShelfRepeat = null, string? reprintDisplayCode = null, bool isOzonOutboundNumber = false)
    {
        var displayCode = reprintDisplayCode ?? FormatCellCode(code, showSuffix.Checked);
        printQueue.Add(
            code, source, session, "pending", "", marketplace, sizes.Text, displayCode, previousAttempts,
            QueueThumbnail(displayCode), reprintDisplayCode, isShelfRepeat, isOzonOutboundNumber);
        PrintEnqueued();
    }
    /// <summary>
    /// Scheduling comes before the change event, so the host already sees the job's first state.
    /// </summary>
    void PrintEnqueued()
    {
        ScheduleNextPrint();
        BridgeChanged?.Invoke();
    }
    /// <summary>
    /// Adds a "skipped" queue entry and a log line. The operator can see the skip, and RetryPrint
    /// turns it into a manual print.
    /// </summary>
    void RecordPrintSkip(string code, string reason, string marketplace, bool isOzonOutboundNumber = false)
    {
        var displayCode = FormatCellCode(code, showSuffix.Checked);
        printQueue.Add(
            code, "Автоматически", "", "skipped", reason, marketplace, sizes.Text,
            displayCode, 0, QueueThumbnail(displayCode), isOzonOutboundNumber: isOzonOutboundNumber);
        AddLog($"Без печати: {code} ({reason})", "skipped", code, marketplace);
    }
    /// <summary>
    /// Posts at most one ProcessNextPrint through BeginInvoke, so the dispatch runs on the UI
    /// thread after the current handler returns. Nothing is posted while a job is being sent, when
    /// nothing is pending, or when the window has no live handle.
    /// </summary>
    void ScheduleNextPrint()
    {
        if (printDispatchBusy || queueDispatchScheduled || printQueue.NextPending() is null ||
            IsDisposed || !IsHandleCreated)
            return;
        queueDispatchScheduled = true;
        BeginInvoke(new Action(ProcessNextPrint));
    }
    void ProcessNextPrint()
    {
        // The flag is cleared first so that DispatchPending's finally block can post the next job.
        queueDispatchScheduled = false;
        if (IsDisposed) return;
        if (printQueue.NextPending() is { } job) DispatchPending(job);
    }
    /// <summary>
    /// Sends one specific pending job by id without asking NextPending. While another job is being
    /// sent, the call is ignored.
    /// </summary>
    public void SendQueuedJob(string id)
    {
        if (printQueue.Find(id) is { Status: "pending" } job) DispatchPending(job);
    }
    /// <summary>
    /// Holds printDispatchBusy for the whole synchronous send. After every job, success or failure,
    /// the finally block schedules the next one, so the queue drains one job per message-loop turn.
    /// </summary>
    void DispatchPending(PrintJobEntry job)
    {
        if (printDispatchBusy) return;
        printDispatchBusy = true;
        try { SubmitQueuedJob(job); }
        finally
        {
            printDispatchBusy = false;
            ScheduleNextPrint();
        }
    }
    /// <summary>
    /// Checks apply in order: license, then whether an automatic job is stale, then the named-shelf
    /// block for automatic jobs, then the actual send. Each outcome sets a queue status and a log
    /// line, and the final event lets the host refresh.
    /// </summary>
    void SubmitQueuedJob(PrintJobEntry job)
    {
        if (!LicenseAllowed())
        {
            printQueue.SetStatus(job, "cancelled", "Лицензия не активирована или срок действия истёк.");
            AddLog(job.Details, "cancelled", job.Code, job.Marketplace);
        }
        else if (job.Source == "Автоматически" && (!running ||
                (job.Session != monitoringSession &&
                 !Marketplaces.IsCurrentAutomaticTicket(job.Session)) || !auto.Checked))
        {
            printQueue.SetStatus(job, "cancelled", "Мониторинг или автопечать остановлены.");
            AddLog(job.Details, "cancelled", job.Code, job.Marketplace);
        }
        else if (job.Source == "Автоматически" && OzonShelfPrintingBlocked(job.Marketplace, job.Code, job.IsOzonOutboundNumber))
        {
            printQueue.SetStatus(job, "skipped", OzonNamedShelfPrintingDisabledReason);
            AddLog($"Без печати: {job.Code} ({job.Details})", "skipped", job.Code, job.Marketplace);
        }
        else
        {
            var shelfBatch = job.ShelfBatch;
            // Single labels go to the printer selected now. Shelf batches keep the printer
            // recorded when they were queued.
            var dispatchedPrinter = shelfBatch is null ? SelectedGeneratorPrinter : job.Printer;
            if (shelfBatch is null)
            {
                // Single labels are rebuilt from the current suffix, paper and style settings, so
                // the queue entry shows what is really sent.
                job.DisplayCode = job.ReprintDisplayCode ?? FormatCellCode(job.Code, showSuffix.Checked);
                job.PreviewPng = QueueThumbnail(job.DisplayCode);
                job.Paper = sizes.Text;
            }
            // The "sending" state is published before the blocking print call so the host can show
            // it.
            printQueue.SetStatus(job, "sending", "Передача задания в Windows…", dispatchedPrinter);
            BridgeChanged?.Invoke();
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // Returns once Windows has accepted the job. Nothing confirms the physical print,
                // which the details text says.
                if (shelfBatch is null) Print(job.DisplayCode);
                else ShelfBatchLabels.Print(job.Code, job.Paper, shelfBatch, dispatchedPrinter);
                stopwatch.Stop();
                var details = shelfBatch is null
                    ? "Задание передано Windows. Физическая печать не подтверждается."
                    : $"Передано в Windows, копий: {shelfBatch.Copies}.";
                printQueue.SetStatus(job, "sent", details, dispatchedPrinter);
                var printedDisplayCode = job.DisplayCode;
                // LastSentShelf changes only when SentShelfLabel.FromJob recognises the job as a
                // shelf label.
                if (SentShelfLabel.FromJob(job) is { } sentShelf) LastSentShelf = sentShelf;
                RecordSentPrintJob(printedDisplayCode);
                var printed = job.Source switch
                {
                    "Автоматически" => "Отправлено на печать: ",
                    "Вручную" => "Отправлено на печать вручную: ",
                    "Повтор" => "Повторно отправлено: ",
                    "Пакетная печать" => "Отправлена на печать полка: ",
                    _ => "Тестовая этикетка отправлена: "
                };
                AddLog(printed + printedDisplayCode, "sent", printedDisplayCode, job.Marketplace, stopwatch.ElapsedMilliseconds);
            }
            catch (Exception exception)
            {
                stopwatch.Stop();
                printQueue.SetStatus(job, "failed", exception.Message, dispatchedPrinter);
                AddLog($"Ошибка печати {job.Code}: {exception.Message}", "failed", job.Code, job.Marketplace, stopwatch.ElapsedMilliseconds);
                // Resets the cooldown so a rescan of the same code can print at once. Example:
                // code A fails at 12:00:00 with a 10 s cooldown, and a rescan at 12:00:03 is still
                // queued.
                if (job.Source == "Автоматически" && !job.IsOzonOutboundNumber && lastCode == job.Code)
                    lastJobAt = DateTime.MinValue;
            }
        }
        BridgeChanged?.Invoke();
    }
    /// <summary>
    /// Only finished jobs can be retried; pending and sending ones are ignored. A new entry carries
    /// over the attempt count. A skipped job comes back as "Вручную", so the automatic-only checks
    /// no longer apply to it.
    /// </summary>
    public void RetryPrint(string id)
    {
        if (printQueue.Find(id) is not { Status: not ("pending" or "sending") } job) return;
        if (job.ShelfBatch is { } batch) printQueue.AddShelfBatch([job.Code], job.Paper, job.Printer, batch, "Повтор", job.Attempts);
        else EnqueuePrint(job.Code, job.Status == "skipped" ? "Вручную" : "Повтор", marketplace: job.Marketplace, previousAttempts: job.Attempts, isShelfRepeat: SentShelfLabel.HasShelfOrigin(job), reprintDisplayCode: job.ReprintDisplayCode, isOzonOutboundNumber: job.IsOzonOutboundNumber);
        // The batch path needs this call because EnqueuePrint already calls PrintEnqueued on the
        // other path.
        if (job.ShelfBatch is not null) PrintEnqueued();
    }
    public void SetPrintQueuePaused(bool paused)
    {
        printQueue.Paused = paused;
        // Resuming restarts dispatch, since nothing else would post ProcessNextPrint for jobs
        // already waiting.
        if (!paused) ScheduleNextPrint();
        BridgeChanged?.Invoke();
    }
    public void ClearPrintQueue()
    {
        printQueue.ClearQueue();
        BridgeChanged?.Invoke();
    }
    public void RemovePrintJobs(IEnumerable<string> ids)
    {
        printQueue.Remove(ids);
        BridgeChanged?.Invoke();
    }
    public void ClearFinishedPrints()
    {
        printQueue.ClearCompleted();
        BridgeChanged?.Invoke();
    }
    internal SentShelfLabel? LastSentShelf { get; private set; }

    /// <summary>
    /// Starts from the queue's most recent sent shelf, then lets the metrics file override it and
    /// the shift fields. A negative stored count is clamped to 0. Read or parse errors are ignored,
    /// and the values already set stay.
    /// </summary>
    void LoadShiftMetrics()
    {
        LastSentShelf = printQueue.MostRecentSentShelf();
        try
        {
            if (!File.Exists(shiftMetricsFile)) return;
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(shiftMetricsFile));
            var root = document.RootElement;
            LastSentShelf = SentShelfLabel.Restore(root, LastSentShelf);
            if (root.TryGetProperty("shiftStartedAt", out var started) && DateTime.TryParse(started.GetString(), out var startedAt))
                shiftStartedAt = startedAt;
            if (root.TryGetProperty("sentJobs", out var sent) && sent.TryGetInt32(out var total)) sentJobsThisShift = Math.Clamp(total, 0, int.MaxValue);
            if (root.TryGetProperty("lastPrintedCode", out var code)) lastPrintedCode = code.GetString() ?? "";
            if (root.TryGetProperty("lastPrintedAt", out var at)) lastPrintedAt = at.GetString() ?? "";
        }
        catch { }
    }
    /// <summary>
    /// Saves the shift start as a round-trip "O" string so LoadShiftMetrics can parse it back
    /// exactly. Write failures are ignored.
    /// </summary>
    void SaveShiftMetrics()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(shiftMetricsFile)!);
            SettingsTransfer.WriteFileAtomically(shiftMetricsFile, JsonSerializer.SerializeToUtf8Bytes(new
            {
                shiftStartedAt = shiftStartedAt.ToString("O"),
                sentJobs = sentJobsThisShift,
                lastPrintedCode,
                lastPrintedAt,
                lastSentShelf = LastSentShelf
            }));
        }
        catch { }
    }
    /// <summary>
    /// Starts a new shift now and persists it at once, so a restart keeps the reset.
    /// </summary>
    public void ResetShiftMetrics()
    {
        sentJobsThisShift = 0;
        shiftStartedAt = DateTime.Now;
        lastPrintedCode = lastPrintedAt = "";
        SaveShiftMetrics();
        AddLog("Счётчик смены сброшен", "info");
        BridgeChanged?.Invoke();
    }
    /// <summary>
    /// The counter stops at int.MaxValue instead of wrapping. lastPrintedAt keeps only the time of
    /// day.
    /// </summary>
    void RecordSentPrintJob(string printedCode)
    {
        if (sentJobsThisShift < int.MaxValue) sentJobsThisShift++;
        lastPrintedCode = printedCode;
        lastPrintedAt = DateTime.Now.ToString("HH:mm:ss");
        SaveShiftMetrics();
        BridgeChanged?.Invoke();
    }
    public event Action? BridgeChanged;
    public event Action<string>? FreshCodeAccepted;
    /// <summary>
    /// Returns the base64 PNG of the preview and renders only when the cache key changes. The key
    /// includes the current minute when time is shown, otherwise only the date. Example: with time
    /// shown, a preview at 14:05:10 and one at 14:05:50 share a render, and at 14:06:00 a new one
    /// is made.
    /// </summary>
    string PreviewPng()
    {
        var now = DateTime.Now;
        var key = string.Join("|", sizes.SelectedItem, pvz.Text, cell.Text,
            titleTextStyle, numberTextStyle, footerTextStyle, titleScalePercent, numberScalePercent, footerScalePercent, showSuffix.Checked, showPvz.Checked,
            showDate.Checked, showTime.Checked, now.ToString(showTime.Checked ? "yyyyMMddHHmm" : "yyyyMMdd"));
        if (cachedPreviewKey == key && cachedPreviewPng is not null) return cachedPreviewPng;
        var (widthMm, heightMm, isA4) = CurrentPaper();
        using var result = ShelfLabelRenderer.Render(widthMm, heightMm, isA4, pvz.Text,
            FormatCellCode(cell.Text, showSuffix.Checked), showPvz.Checked, showDate.Checked,
            showTime.Checked, now, titleTextStyle, numberTextStyle, footerTextStyle,
            titleScalePercent, numberScalePercent, footerScalePercent);
        using var stream = new MemoryStream();
        result.Image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        cachedPreviewPng = Convert.ToBase64String(stream.ToArray());
        // Title metrics are cached with the image because Snapshot reports them without rendering
        // again.
        cachedActualTitlePt = result.ActualTitlePt;
        cachedTitleLines = result.TitleLines;
        cachedTitleReduced = result.FontReduced;
        cachedPreviewKey = key;
        return cachedPreviewPng;
    }
    (int widthMm, int heightMm, bool isA4) CurrentPaper()
    {
        var size = sizes.SelectedItem?.ToString() ?? "30x20";
        var isA4 = size.StartsWith("A4", StringComparison.OrdinalIgnoreCase);
        var parts = isA4 ? ["210", "297"] : size.Split('x');
        return (int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture), isA4);
    }
    /// <summary>
    /// Builds the state object the host serialises for its UI. The recent events and activity
    /// queues keep oldest first, so they are reversed to put the newest first. The log is cut to
    /// its last 12000 characters.
    /// </summary>
    public object Snapshot()
    {
        var preview = PreviewPng();
        var detection = browserSignals.Detect(DateTime.UtcNow.Ticks, running, Marketplaces.ActiveSource);
        var active = detection.Id;
        return new
        {
            running,
            autoPrint = auto.Checked,
            printer = printers.SelectedItem?.ToString() ?? "",
            printers = printers.Items.Cast<object>().Select(x => x.ToString()!).ToArray(),
            size = sizes.SelectedItem?.ToString() ?? "58x40",
            pvz = pvz.Text,
            cell = cell.Text,
            displayCell = FormatCellCode(cell.Text, showSuffix.Checked),
            previewOrigin,
            operationalSaveError,
            lastScanned = lastScannedCell,
            lastScannedAt,
            scanRevision,
            browserRecentlySeen = running && Interlocked.Read(ref lastBrowserPollUtcTicks) > 0 && DateTime.UtcNow.Ticks - Interlocked.Read(ref lastBrowserPollUtcTicks) < TimeSpan.FromSeconds(5).Ticks,
            connectedBrowsers = browserSignals.Recent(DateTime.UtcNow.Ticks, running),
            activeBrowserId = active,
            activeBrowserEvidence = detection.Evidence,
            activeBrowserName = active == null ? null : BrowserSupport.Name(active),
            lastBrowserPollAt = Interlocked.Read(ref lastBrowserPollUtcTicks) <= 0 ? "" : new DateTime(Interlocked.Read(ref lastBrowserPollUtcTicks), DateTimeKind.Utc).ToLocalTime().ToString("HH:mm:ss"),
            sentJobsThisShift,
            shiftStartedAt = shiftStartedAt.ToString("dd.MM.yyyy HH:mm"),
            lastPrintedCode,
            lastPrintedAt,
            duplicateProtectionEnabled,
            queuePaused = printQueue.Paused,
            queuePending = printQueue.PendingCount,
            queueFailed = printQueue.FailureCount,
            queueSkipped = printQueue.SkippedCount,
            queueEntries = printQueue.Latest(int.MaxValue).Select(j => new { id = j.Id, code = j.Code, source = j.Source, status = j.Status, marketplace = j.Marketplace, paper = j.Paper, attempts = j.Attempts, displayCode = j.DisplayCode, details = j.Details, printer = j.Printer, createdAt = j.CreatedAt, updatedAt = j.UpdatedAt }).ToArray(),
            showPvz = showPvz.Checked,
            showDate = showDate.Checked,
            showTime = showTime.Checked,
            wrapPvz = wrapPvz.Checked,
            showSuffix = showSuffix.Checked,
            fontPvz = (int)fontPvzPt.Value,
            safeWidth = (int)safeTextWidth.Value,
            textScale = (int)textScale.Value,
            cooldown = (int)cooldown.Value,
            printOffsetX = (double)printOffsetX.Value,
            shelfRangeEnabled,
            shelfRangeStart,
            shelfRangeEnd,
            titleStyle = titleTextStyle,
            numberStyle = numberTextStyle,
            footerStyle = footerTextStyle,
            titleScalePercent,
            numberScalePercent,
            footerScalePercent,
            previewPng = preview,
            actualTitlePt = Math.Round(cachedActualTitlePt, 1),
            titleLines = cachedTitleLines,
            titleReduced = cachedTitleReduced,
            historyRevision = History.Revision,
            recentEvents = recentEvents.Reverse().ToArray(),
            recentActivity = recentActivity.Reverse().ToArray(),
            log = log.Text.Length <= 12000 ? log.Text : log.Text[^12000..],
            status = status.Text
        };
    }
    /// <summary>
    /// Applies one named setting from the host. Numbers are clamped, sizes and printers that are
    /// not listed are ignored, and unknown keys return without saving or raising events. Afterwards
    /// the configuration captured before is compared with the one after, so a write happens only on
    /// a real change or to retry a failed save.
    /// </summary>
    public void Configure(string key, JsonElement value)
    {
        var before = CaptureConfiguration();
        switch (key)
        {
            case "pvz": pvz.Text = value.GetString() ?? ""; break;
            // The preview cell is marked as operator input. It is not part of Config, so it never
            // reaches the settings file.
            case "cell": SetPreviewCell(value.GetString() ?? "", "editor"); break;
            case "size": if (sizes.Items.Contains(value.GetString())) sizes.SelectedItem = value.GetString(); break;
            case "printer": if (printers.Items.Contains(value.GetString())) printers.SelectedItem = value.GetString(); break;
            case "cooldown": cooldown.Value = Math.Clamp(value.GetInt32(), 1, 60); break;
            case "duplicateProtectionEnabled": duplicateProtectionEnabled = value.GetBoolean(); break;
            case "printOffsetX": printOffsetX.Value = Math.Clamp(value.GetDecimal(), -6m, 6m); break;
            case "autoPrint": auto.Checked = value.GetBoolean(); break;
            case "shelfRangeEnabled": shelfRangeEnabled = value.GetBoolean(); break;
            case "shelfRangeStart": shelfRangeStart = Math.Clamp(value.GetInt32(), 1, 999999); break;
            case "shelfRangeEnd": shelfRangeEnd = Math.Clamp(value.GetInt32(), 0, 999999); break;
            case "showPvz": showPvz.Checked = value.GetBoolean(); break;
            case "showDate": showDate.Checked = value.GetBoolean(); break;
            case "showTime": showTime.Checked = value.GetBoolean(); break;
            case "showSuffix": showSuffix.Checked = value.GetBoolean(); break;
            case "titleScalePercent": titleScalePercent = Math.Clamp(value.GetInt32(), 60, 150); break;
            case "numberScalePercent": numberScalePercent = Math.Clamp(value.GetInt32(), 60, 150); break;
            case "footerScalePercent": footerScalePercent = Math.Clamp(value.GetInt32(), 60, 150); break;
            case "titleStyle.align": titleTextStyle = titleTextStyle with { Align = ValidateAlign(value.GetString()) }; break;
            case "numberStyle.align": numberTextStyle = numberTextStyle with { Align = ValidateAlign(value.GetString()) }; break;
            case "footerStyle.align": footerTextStyle = footerTextStyle with { Align = ValidateAlign(value.GetString()) }; break;
            case "titleStyle.bold": titleTextStyle = titleTextStyle with { Bold = value.GetBoolean() }; break;
            case "titleStyle.italic": titleTextStyle = titleTextStyle with { Italic = value.GetBoolean() }; break;
            case "titleStyle.underline": titleTextStyle = titleTextStyle with { Underline = value.GetBoolean() }; break;
            case "numberStyle.bold": numberTextStyle = numberTextStyle with { Bold = value.GetBoolean() }; break;
            case "numberStyle.italic": numberTextStyle = numberTextStyle with { Italic = value.GetBoolean() }; break;
            case "numberStyle.underline": numberTextStyle = numberTextStyle with { Underline = value.GetBoolean() }; break;
            case "footerStyle.bold": footerTextStyle = footerTextStyle with { Bold = value.GetBoolean() }; break;
            case "footerStyle.italic": footerTextStyle = footerTextStyle with { Italic = value.GetBoolean() }; break;
            case "footerStyle.underline": footerTextStyle = footerTextStyle with { Underline = value.GetBoolean() }; break;
            default: return;
        }
        // && binds tighter than ||, so this saves on any real change, or on any non-cell key while
        // the last save failed.
        if (before != CaptureConfiguration() || key is not "cell" && operationalSaveError.Length > 0)
        {
            // Text and scale keys change on every keystroke or slider step, so they only restart
            // the timer. Stop followed by Start resets the full interval.
            if (key is "pvz" or "printOffsetX" or "titleScalePercent" or "numberScalePercent" or "footerScalePercent")
            {
                operationalSaveDelay.Stop();
                operationalSaveDelay.Start();
            }
            else Save();
        }
        BridgeChanged?.Invoke();
    }
    void SetPreviewCell(string value, string origin) { cell.Text = value; previewOrigin = origin; }
    /// <summary>
    /// Outside the smoke test, or with an unknown origin, this refuses instead of changing the
    /// preview.
    /// </summary>
    internal void SetPreviewForUiSelfTest(string value, string origin)
    {
        if (!Program.IsUiSmokeTest || origin is not ("sample" or "scan" or "editor"))
            throw new InvalidOperationException("Preview fixture is restricted to the build-only UI self-test.");
        SetPreviewCell(value, origin);
    }
    /// <summary>
    /// Every scan bumps scanRevision, even when it repeats the last code.
    /// </summary>
    internal void SetScannedPreview(string code)
    {
        lastScannedCell = code; lastScannedAt = DateTime.Now.ToString("HH:mm:ss"); scanRevision++;
        SetPreviewCell(code, "scan");
    }
    /// <summary>
    /// Any value other than left, center or right becomes center.
    /// </summary>
    static string ValidateAlign(string? align) => align is "left" or "center" or "right" ? align : "center";
    /// <summary>
    /// Restores the same defaults ApplyConfiguration uses for missing values and saves at once
    /// instead of waiting for the delay.
    /// </summary>
    public void ResetTypography()
    {
        titleTextStyle = new("center", false, false, false);
        numberTextStyle = new("center", true, false, false);
        footerTextStyle = new("center", false, false, false);
        titleScalePercent = numberScalePercent = footerScalePercent = 100;
        cachedPreviewKey = null;
        Save();
        BridgeChanged?.Invoke();
        if (!Program.IsUiSmokeTest)
            AddLog("Оформление текста сброшено", "info");
    }
    public void ToggleMonitoring()
    {
        if (running) StopMonitoring(true);
        else StartMonitoring();
        BridgeChanged?.Invoke();
    }
    public void Persist() => Save();
    public void TestPrint() => EnqueuePrint(cell.Text, "Тестовая");
    /// <summary>
    /// Stops without writing log lines, then saves, so the last settings are on disk when the host
    /// shuts down.
    /// </summary>
    public void ShutdownBridge() { StopMonitoring(false); Save(); }
    /// <summary>
    /// Adds a flat navigation button for a page and registers it in navigation, where ApplyTheme
    /// colours the selected one.
    /// </summary>
    void Nav(FlowLayoutPanel parent, string key, string caption)
    {
        var b = new Button { Text = caption, Width = 203, Height = 49, TextAlign = ContentAlignment.MiddleLeft, FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 3, 0, 3), Padding = new Padding(15, 0, 0, 0), Font = new("Segoe UI Semibold", 10, FontStyle.Bold) };
        b.FlatAppearance.BorderSize = 0;
        b.Click += (_, _) => ShowPage(key);
        navigation[key] = b;
        parent.Controls.Add(b);
    }
    /// <summary>
    /// A key other than the four listed titles shows the history caption. A key absent from pages
    /// throws when it reaches BringToFront.
    /// </summary>
    void ShowPage(string key)
    {
        selectedPage = key;
        foreach (var page in pages) page.Value.Visible = page.Key == key;
        pageTitle.Text = key switch
        {
            "home" => "Главная",
            "editor" => "Редактор этикетки",
            "printer" => "Настройки принтера",
            "queue" => "Очередь печати",
            _ => "История работы"
        };
        pages[key].BringToFront();
        ApplyTheme();
    }
    void Section(string key, string title, string subtitle)
    {
        // The string Tag marks this panel as a card that ResizeCards stretches.
        var panel = new SurfacePanel { Height = 87, Width = 415, Padding = new Padding(18, 12, 12, 8), Margin = new Padding(0, 11, 0, 8), Tag = "section" };
        panel.Controls.Add(new Label { Text = subtitle, Dock = DockStyle.Bottom, Height = 27, AutoEllipsis = true, Font = new("Segoe UI", 9) });
        panel.Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Height = 30, Font = new("Segoe UI Semibold", 12, FontStyle.Bold) });
        pages[key].Controls.Add(panel);
        cards.Add(panel);
    }
    void Field(string key, string title, Control editor)
    {
        var panel = new SurfacePanel { Height = 85, Width = 415, Padding = new Padding(17, 10, 17, 7), Margin = new Padding(0, 4, 0, 5), Tag = "field" };
        panel.Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Height = 26, Font = new("Segoe UI", 9) });
        editor.Location = new Point(17, 36);
        editor.Width = 375;
        panel.Controls.Add(editor);
        pages[key].Controls.Add(panel);
        cards.Add(panel);
    }
    /// <summary>
    /// Stretches cards to the page width less 24 px, with a minimum of 300 px. Text boxes and combo
    /// boxes inside get 34 px less, with a minimum of 100. Example: a 500 px client area gives 476
    /// px cards and 442 px editors.
    /// </summary>
    void ResizeCards(FlowLayoutPanel parent)
    {
        const int minimum = 300;
        var width = Math.Max(minimum, parent.ClientSize.Width - 24);
        foreach (Control control in parent.Controls)
        {
            if (control is Panel panel && panel.Tag is string)
            {
                panel.Width = width;
                foreach (Control child in panel.Controls)
                    if (child is ComboBox or TextBox)
                        child.Width = Math.Max(100, width - 34);
                continue;
            }
            if (ReferenceEquals(control, log)) control.Width = width;
        }
    }
    /// <summary>
    /// Recolours every surface for the light or dark theme, updates the running badge and resizes
    /// the cards on every page.
    /// </summary>
    void ApplyTheme()
    {
        var background = darkTheme ? Color.FromArgb(17, 24, 35) : Color.FromArgb(245, 248, 253);
        var panel = darkTheme ? Color.FromArgb(31, 42, 57) : Color.White;
        var text = darkTheme ? Color.FromArgb(235, 240, 248) : Color.FromArgb(29, 43, 60);
        var secondary = darkTheme ? Color.FromArgb(175, 188, 204) : Color.FromArgb(98, 113, 132);
        var blue = Color.FromArgb(37, 99, 235);
        BackColor = background;
        navigationPanel.BackColor = darkTheme ? Color.FromArgb(24, 33, 46) : Color.White;
        workspace.BackColor = background;
        previewContainer.BackColor = background;
        previewCanvas.BackColor = darkTheme ? Color.FromArgb(23, 34, 51) : Color.FromArgb(242, 246, 252);
        previewCard.BackColor = panel;
        previewCard.Stroke = darkTheme ? Color.FromArgb(53, 68, 89) : Color.FromArgb(225, 233, 244);
        previewCard.Invalidate();
        topBar.BackColor = background;
        connectionBadge.Text = running ? "●  Сканер работает" : "○  Остановлен";
        BridgeChanged?.Invoke();
        connectionBadge.ForeColor = running ? Color.FromArgb(22, 163, 115) : secondary;
        connectionBadge.BackColor = panel;
        headerSubtitle.ForeColor = secondary;
        pageTitle.ForeColor = text;
        previewTitle.ForeColor = text;
        themeCaption.ForeColor = blue;
        themeButton.Text = darkTheme ? "☀  Светлая тема" : "☾  Тёмная тема";
        themeButton.ForeColor = text;
        themeButton.BackColor = panel;
        themeButton.FlatAppearance.BorderColor = darkTheme ? Color.FromArgb(62, 77, 96) : Color.FromArgb(221, 229, 240);
        themeButton.FlatAppearance.BorderSize = 1;
        foreach (var item in navigation)
        {
            item.Value.BackColor = item.Key == selectedPage ? blue : navigationPanel.BackColor;
            item.Value.ForeColor = item.Key == selectedPage ? Color.White : text;
        }
        foreach (var parent in pages.Values)
        {
            parent.BackColor = background;
            foreach (Control child in parent.Controls) ThemeChild(child, text, secondary, panel);
            ResizeCards(parent);
        }
        monitoringButton.BackColor = running ? Color.FromArgb(185, 57, 66) : blue;
        connectionBadge.Text = running ? "●  Сканер работает" : "○  Остановлен";
        BridgeChanged?.Invoke();
        connectionBadge.ForeColor = running ? Color.FromArgb(22, 163, 115) : secondary;
        monitoringButton.ForeColor = Color.White;
        monitoringButton.FlatAppearance.BorderSize = 0;
        testButton.BackColor = saveButton.BackColor = blue;
        testButton.ForeColor = saveButton.ForeColor = Color.White;
        previewCanvas.Invalidate();
    }
    /// <summary>
    /// Recurses through child controls. Outline colours are chosen from the card colour's red
    /// channel: below 100 counts as the dark palette.
    /// </summary>
    static void ThemeChild(Control control, Color fg, Color secondary, Color card)
    {
        if (control is Panel) control.BackColor = card;
        if (control is SurfacePanel surface)
        {
            surface.Stroke = card.R < 100 ? Color.FromArgb(57, 72, 91) : Color.FromArgb(223, 232, 243);
            surface.Invalidate();
        }
        if (control is TextBox or ComboBox or NumericUpDown) control.BackColor = card;
        control.ForeColor = fg;
        foreach (Control child in control.Controls) ThemeChild(child, fg, secondary, card);
    }
    /// <summary>
    /// Messages starting with any of these diagnostic prefixes never reach the history or the log.
    /// </summary>
    static bool IsTechnicalHistoryEntry(string message)
        => message.TrimStart().StartsWith("Печать FIX", StringComparison.OrdinalIgnoreCase)
           || message.TrimStart().StartsWith("Диагностика печати:", StringComparison.OrdinalIgnoreCase)
           || message.TrimStart().StartsWith("Отладка:", StringComparison.OrdinalIgnoreCase)
           || message.TrimStart().StartsWith("DEBUG:", StringComparison.OrdinalIgnoreCase);
    internal OperationHistory History { get; }
    /// <summary>
    /// Refills the two dashboard lists from stored history with up to four entries each.
    /// </summary>
    void RestoreRecentJournal()
    {
        recentEvents.Clear();
        recentActivity.Clear();
        var (events, activity) = History.RecentForHome(4);
        foreach (var entry in events) Remember(recentEvents, entry);
        foreach (var entry in activity) Remember(recentActivity, entry);
    }
    internal bool ClearOperationHistory()
    {
        var cleared = History.Clear();
        // The visible log is cleared only when History.Clear reports success.
        if (cleared) log.Clear();
        RestoreRecentJournal();
        BridgeChanged?.Invoke();
        return cleared;
    }
    /// <summary>
    /// Keeps the queue at four entries by dropping the oldest before adding.
    /// </summary>
    static void Remember(Queue<JournalEntry> entries, JournalEntry entry)
    {
        if (entries.Count == 4) entries.Dequeue();
        entries.Enqueue(entry);
    }
    /// <summary>
    /// Records one message in history, in the dashboard lists, the log box and the status line.
    /// Calls from other threads are re-posted to the UI thread. Filtered messages are dropped
    /// before anything else. Kind "failed" raises OperationalError as a printing problem with a
    /// fixed message, and kind "error" raises it as a scanner problem with the message itself.
    /// </summary>
    private void AddLog(string s, string kind = "info", string code = "", string marketplace = "", long? durationMs = null)
    {
        if (IsTechnicalHistoryEntry(s)) return;
        if (InvokeRequired)
        {
            BeginInvoke(() => AddLog(s, kind, code, marketplace, durationMs));
            return;
        }
        var entry = new JournalEntry(DateTimeOffset.Now, kind, s, code, marketplace, durationMs);
        History.Add(entry);
        Remember(recentEvents, entry);
        if (OperationHistory.IsDashboardActivity(entry)) Remember(recentActivity, entry);
        log.AppendText($"[{entry.At:HH:mm:ss}] {s}{Environment.NewLine}");
        status.Text = s;
        if (kind is "error" or "failed")
            OperationalError?.Invoke(kind == "failed" ? "printing" : "scanner",
                kind == "failed" ? "Не удалось напечатать этикетку. Проверьте принтер и очередь печати." : s);
        BridgeChanged?.Invoke();
    }
    static string FormatCellCode(string code, bool includeSuffix)
        => ShelfCodePolicy.FormatDisplay(code, includeSuffix);
    private void UpdateMonitoringButton()
    {
        monitoringButton.Text = running ? "Остановить" : "Запустить";
        monitoringButton.BackColor = running ? Color.FromArgb(170, 56, 56) : Color.FromArgb(37, 99, 235);
        connectionBadge.Text = running ? "●  Сканер работает" : "○  Остановлен";
        BridgeChanged?.Invoke();
        connectionBadge.ForeColor = running ? Color.FromArgb(22, 163, 115) : Color.FromArgb(113, 127, 146);
    }
    /// <summary>
    /// Binds a listener to a fixed loopback port. If the start fails, the listener is closed and
    /// the failure is logged. On success it creates a new monitoring session, clears browser
    /// evidence and both dedupe sets, and clears any scan shown in the preview. running is set
    /// before Marketplaces.Start and before the Serve loop begins, which runs without being
    /// awaited.
    /// </summary>
    private void StartMonitoring()
    {
        if (!LicenseAllowed()) { AddLog("Сканер не запущен: активируйте лицензию в разделе «Лицензия».", "info"); return; }
        if (running) return;
        var server = new HttpListener();

        try
        {
            server.Prefixes.Add("http://127.0.0.1:18765/");
            server.Start();
        }
        catch (Exception ex)
        {
            server.Close();
            AddLog("Не удалось запустить приём: " + ex.Message, "error");
            return;
        }

        listener = server;
        monitoringSession = Guid.NewGuid().ToString("N");
        Interlocked.Exchange(ref lastBrowserPollUtcTicks, 0);
        browserSignals.Reset();
        seen.Clear();
        statisticsSeenIds.Clear();
        if (lastScannedCell.Length > 0)
        {
            lastScannedCell = ""; lastScannedAt = ""; scanRevision++;
            // Only a preview that came from a scan is replaced by the placeholder. Operator input
            // stays.
            if (previewOrigin == "scan") SetPreviewCell("777-33", "sample");
        }
        running = true;
        Marketplaces.Start();
        UpdateMonitoringButton();
        AddLog("Сканер запущен. Автопечать: " + (auto.Checked ? "включена" : "выключена"), "info");
        _ = Serve(server);
    }
    /// <summary>
    /// Stops the listener. running is cleared first, so the loop and handlers refuse further work.
    /// Pending automatic jobs are cancelled under each marketplace session, whose values are read
    /// before Marketplaces.Stop, and under the monitoring session. The listener field is cleared
    /// before Stop, so Serve's exception filters see the swap and exit quietly.
    /// </summary>
    private void StopMonitoring(bool writeLog = true)
    {
        if (!running && listener is null) return;

        running = false;
        ResetOzonTaskAlerts();
        if (Marketplaces.OzonSession.Length > 0) printQueue.CancelAutomaticPending(Marketplaces.OzonSession);
        if (Marketplaces.YandexSession.Length > 0) printQueue.CancelAutomaticPending(Marketplaces.YandexSession);
        if (Marketplaces.WildberriesSession.Length > 0) printQueue.CancelAutomaticPending(Marketplaces.WildberriesSession);
        Marketplaces.Stop();
        printQueue.CancelAutomaticPending(monitoringSession);
        monitoringSession = "";
        Interlocked.Exchange(ref lastBrowserPollUtcTicks, 0);
        browserSignals.Reset();
        var active = listener;
        listener = null;

        try
        {
            active?.Stop();
            active?.Close();
        }
        catch (Exception ex)
        {
            if (writeLog) AddLog("Ошибка остановки приёма: " + ex.Message, "error");
        }
        UpdateMonitoringButton();
        if (writeLog) AddLog("Приём номеров остановлен. Автопечать не выполняется.", "info");
    }
    /// <summary>
    /// Accepts requests one after another until running goes false or the listener field no longer
    /// references this server. Each request is fully handled before the next is accepted.
    /// </summary>
    private async Task Serve(HttpListener server)
    {
        try
        {
            while (running && ReferenceEquals(listener, server))
            {
                HttpListenerContext ctx;

                try
                {
                    ctx = await server.GetContextAsync();
                }
                catch (HttpListenerException) when (!running || !ReferenceEquals(listener, server))
                {
                    return;
                }
                catch (ObjectDisposedException) when (!running || !ReferenceEquals(listener, server))
                {
                    return;
                }

                // A single bad request is logged and answered with 400, and the loop keeps
                // serving.
                try
                {
                    await Handle(ctx);
                }
                catch (Exception ex)
                {
                    if (running && ReferenceEquals(listener, server)) AddLog("Ошибка запроса: " + ex.Message, "error");

                    try
                    {
                        ctx.Response.StatusCode = 400;
                        ctx.Response.Close();
                    }
                    catch { }
                }
            }
        }
        catch (Exception ex)
        {
            // An unexpected listener failure stops monitoring only if this server is still the
            // current one, so a stale loop cannot stop a newer session.
            if (running && ReferenceEquals(listener, server))
            {
                StopMonitoring(true);
                AddLog("Ошибка локального сервера: " + ex.Message, "error");
            }
        }
    }
    /// <summary>
    /// Routes a request: task endpoints first, then the Origin check, CORS preflight, the /status
    /// poll and finally POST /event. An event passes size, JSON, source, session and time, shape
    /// and code checks before ReceiveMarketplace sees it. Malformed JSON or a missing property
    /// throws, and Serve answers that with 400.
    /// </summary>
    private async Task Handle(HttpListenerContext ctx)
    {
        if (!running)
        {
            ctx.Response.StatusCode = 503;
            ctx.Response.Close();
            return;
        }

        if (ctx.Request.Url?.AbsolutePath is "/ozon-task-status" or "/ozon-task-count" or "/ozon-task-badges")
        {
            await HandleOzonTaskRequest(ctx);
            return;
        }
        // As in the task handler, a request without an Origin header passes, and one with a
        // foreign origin is refused.
        if (ctx.Request.Headers["Origin"] is { } requestOrigin)
        {
            if (!BrowserSupport.IsExtensionOrigin(requestOrigin))
            {
                ctx.Response.StatusCode = 403;
                ctx.Response.Close();
                return;
            }
            ctx.Response.Headers["Access-Control-Allow-Origin"] = requestOrigin;
            ctx.Response.Headers["Vary"] = "Origin";
        }
        ctx.Response.Headers["Access-Control-Allow-Methods"] = "POST, OPTIONS";
        ctx.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type";

        if (ctx.Request.HttpMethod == "OPTIONS")
        {
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
            return;
        }

        // Each poll marks the browser as seen and records tab state for browser detection. The
        // reply carries the Ozon session as "session" and the Yandex session separately.
        // Extensions echo these tokens in their events.
        if (ctx.Request.HttpMethod == "GET" && ctx.Request.Url?.AbsolutePath == "/status")
        {
            var statusTicks = DateTime.UtcNow.Ticks;
            Interlocked.Exchange(ref lastBrowserPollUtcTicks, statusTicks);
            var source = ctx.Request.QueryString["source"];
            var tab = ctx.Request.QueryString["tab"];
            var visible = ctx.Request.QueryString["visible"];
            var focused = ctx.Request.QueryString["focused"];
            var client = ctx.Request.QueryString["client"];
            var userAgent = ctx.Request.UserAgent;
            browserSignals.ObserveStatus(userAgent, source, tab, visible, focused, client, statusTicks);
            ctx.Response.Headers["Cache-Control"] = "no-store";
            var detection = browserSignals.Detect(statusTicks, running, Marketplaces.ActiveSource);
            var activeBrowser = detection.Id;
            var json = JsonSerializer.Serialize(new
            {
                active = running,
                session = Marketplaces.OzonSession,
                marketplaces = new
                {
                    ozon = Marketplaces.OzonEnabled,
                    yandex = Marketplaces.YandexEnabled,
                    wildberries = Marketplaces.WildberriesEnabled
                },
                marketplaceSessions = new
                {
                    yandex = Marketplaces.YandexSession
                },
                activeBrowserId = activeBrowser,
                activeBrowserEvidence = detection.Evidence,
                activeBrowserName = activeBrowser == null ? null : BrowserSupport.Name(activeBrowser)
            });
            var jsonBytes = System.Text.Encoding.UTF8.GetBytes(json);
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = jsonBytes.Length;
            await ctx.Response.OutputStream.WriteAsync(jsonBytes);
            ctx.Response.Close();
            return;
        }

        if (ctx.Request.HttpMethod != "POST" || ctx.Request.Url?.AbsolutePath != "/event")
        {
            ctx.Response.StatusCode = 404;
            ctx.Response.Close();
            return;
        }

        // Rejects an oversized declared length early. An unknown length (-1) passes here and is
        // limited after reading by the character count.
        if (ctx.Request.ContentLength64 > 4096)
        {
            ctx.Response.StatusCode = 413;
            ctx.Response.Close();
            return;
        }

        using var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        var body = await sr.ReadToEndAsync();

        if (body.Length > 4096)
        {
            ctx.Response.StatusCode = 413;
            ctx.Response.Close();
            return;
        }

        using var doc = JsonDocument.Parse(body);

        // Missing source preserves the existing Ozon extension contract.
        var authenticatedSource = doc.RootElement.TryGetProperty("source", out var sourceProperty) ? sourceProperty.GetString() ?? "" : "ozon";

        // Only "ozon" and "yandex" can post events. A non-string "source" throws in GetString and
        // ends as 400 through Serve.
        if (authenticatedSource is not ("ozon" or "yandex"))
        {
            ctx.Response.StatusCode = 400;
            ctx.Response.Close();
            return;
        }

        var authenticatedSession = authenticatedSource == "yandex"
            ? Marketplaces.YandexSession : Marketplaces.OzonSession;

        // The session must be a string equal to the current token for that source, and sentAt must
        // be within 15 s of now in either direction. The subtraction runs in double, so an extreme
        // sentAt cannot overflow a long.
        if (!doc.RootElement.TryGetProperty("session", out var suppliedSession)
            || suppliedSession.ValueKind != JsonValueKind.String
            || authenticatedSession.Length == 0
            || suppliedSession.GetString() != authenticatedSession
            || !doc.RootElement.TryGetProperty("sentAt", out var sentAt)
            || !sentAt.TryGetInt64(out var sentAtValue)
            || Math.Abs((double)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - sentAtValue) > 15000)
        {
            ctx.Response.StatusCode = 409;
            ctx.Response.Close();
            return;
        }

        var id = "";
        var shelfText = "";
        var previousShelfText = "";
        // Yandex sends shelf text that is normalised here. When the previous shelf text normalises
        // to the same value, the event is acknowledged without printing.
        if (authenticatedSource == "yandex" && doc.RootElement.TryGetProperty("shelfText", out var shelf))
        {
            shelfText = ShelfCodePolicy.NormalizeYandexShelf(shelf.ValueKind == JsonValueKind.String ? shelf.GetString() : null);
            if (doc.RootElement.TryGetProperty("previousShelfText", out var previous)
                && previous.ValueKind == JsonValueKind.String)
                previousShelfText = ShelfCodePolicy.NormalizeYandexShelf(previous.GetString());
        }
        else
            shelfText = doc.RootElement.GetProperty("code").GetString() ?? "";
        id = doc.RootElement.GetProperty("id").GetString() ?? "";
        var tabId = BrowserSupport.ParseTabId(ctx.Request.QueryString["tab"]);
        // The mere presence of shelfKind marks an outbound number. Its value is checked below.
        var isOzonOutboundNumber = doc.RootElement.TryGetProperty("shelfKind", out var shelfKind);
        if (isOzonOutboundNumber)
        {
            var origin = ctx.Request.Headers["Origin"];
            if (origin is not null && !BrowserSupport.IsExtensionOrigin(origin))
            {
                ctx.Response.StatusCode = 403;
                ctx.Response.Close();
                return;
            }
            if (shelfKind.ValueKind != JsonValueKind.String || shelfKind.GetString() != "ozon-outbound"
                || !ShelfCodePolicy.IsOutboundNumber(authenticatedSource, shelfText) || tabId is null
                || !ShelfCodePolicy.TryParseOutboundId(id, out var outboundId))
            {
                ctx.Response.StatusCode = 400;
                ctx.Response.Close();
                return;
            }
            // The id is rewritten in canonical GUID form so dedupe sets match it however the
            // extension formatted it.
            id = outboundId.ToString("D");
        }
        else
        {
            shelfText = shelfText.Trim();
            id = id.Trim();
        }

        // Ids over 200 characters, and codes ShelfCodePolicy rejects for the source, get 400.
        if (id.Length > 200 || !ShelfCodePolicy.IsValid(authenticatedSource, shelfText))
        {
            ctx.Response.StatusCode = 400;
            ctx.Response.Close();
            return;
        }

        // Checked again after the awaits above, since monitoring may have stopped or the window
        // closed meanwhile.
        if (!running || IsDisposed || Disposing || !IsHandleCreated)
        {
            ctx.Response.StatusCode = 503;
            ctx.Response.Close();
            return;
        }

        if (shelfText != previousShelfText
            && !ReceiveMarketplace(authenticatedSource, shelfText, id, authenticatedSession, ctx.Request.UserAgent,
                DateTimeOffset.FromUnixTimeMilliseconds(sentAtValue).UtcDateTime.Ticks, tabId, isOzonOutboundNumber))
        {
            // 403 when the license is the reason, otherwise 409 (for example a stale ticket or
            // disabled marketplace).
            ctx.Response.StatusCode = LicenseAllowed() ? 409 : 403;
            ctx.Response.Close();
            return;
        }

        var ok = Encoding.UTF8.GetBytes("ok");
        ctx.Response.ContentType = "text/plain";
        ctx.Response.ContentLength64 = ok.Length;
        await ctx.Response.OutputStream.WriteAsync(ok);
        ctx.Response.Close();
    }
    bool OzonShelfPrintingBlocked(string marketplace, string code, bool isOzonOutboundNumber)
        => !printOzonNamedShelves && ShelfCodePolicy.IsOzonPackingShelf(marketplace, code, isOzonOutboundNumber);
    /// <summary>
    /// Handles an accepted number. The GUID id is counted once for statistics, the preview and log
    /// are updated, and then, only with autoprint on, the number passes the range check, id dedupe,
    /// named-shelf block and cooldown before it is queued. A range skip comes before the id is
    /// recorded, so a resend of that id is logged as skipped again.
    /// </summary>
    private void Receive(string code, string id, string eventSession, string printSession, string marketplace, bool isOzonOutboundNumber)
    {
        if (!running || eventSession != monitoringSession) return;
        if (Guid.TryParse(id, out var scanId))
        {
            var scanIdText = scanId.ToString("D");
            if (statisticsSeenIds.Contains(scanIdText)) return;
            // Clearing at 12000 instead of evicting one entry keeps this simple, and ids seen
            // before the clear count again.
            if (statisticsSeenIds.Count >= 12000) statisticsSeenIds.Clear();
            statisticsSeenIds.Add(scanIdText);
            FreshCodeAccepted?.Invoke(scanIdText);
        }
        SetScannedPreview(code);
        AddLog("Получен номер: " + code + (auto.Checked ? "" : " (автопечать выключена)"), "scan", code, marketplace);

        if (!auto.Checked) return;
        if (ShelfCodePolicy.RangeRejection(marketplace, code, isOzonOutboundNumber, shelfRangeEnabled, shelfRangeStart, shelfRangeEnd) is {} rangeReason)
        {
            RecordPrintSkip(code, rangeReason, marketplace, false);
            return;
        }
        // An empty id is never deduplicated. A known id returns silently, with no skip entry.
        if (!string.IsNullOrEmpty(id) && !seen.Add(id)) return;
        if (seen.Count > 3000) seen.Clear();
        if (OzonShelfPrintingBlocked(marketplace, code, isOzonOutboundNumber))
        {
            RecordPrintSkip(code, OzonNamedShelfPrintingDisabledReason, marketplace, isOzonOutboundNumber);
            return;
        }

        // Example: with a 10 s cooldown, code A queued at 12:00:00 is skipped again at 12:00:07
        // and printed at 12:00:11. Outbound numbers bypass this check and never update lastCode.
        if (!isOzonOutboundNumber && duplicateProtectionEnabled && code == lastCode && DateTime.Now - lastJobAt < TimeSpan.FromSeconds((double)cooldown.Value))
        {
            RecordPrintSkip(code, "повтор номера в течение " + cooldown.Value + " сек", marketplace);
            return;
        }

        if (!isOzonOutboundNumber)
        {
            lastCode = code;
            lastJobAt = DateTime.Now;
        }

        // The marketplace ticket becomes the job session when present, so SubmitQueuedJob can
        // check it against the current tickets.
        EnqueuePrint(code, "Автоматически", printSession.Length == 0 ? eventSession : printSession,
            marketplace, isOzonOutboundNumber: isOzonOutboundNumber);
    }

    /// <summary>
    /// Sends one label to the selected printer on a custom paper size given in hundredths of an
    /// inch. Example: 58x40 mm gives 58*100/25.4 ≈ 228 and 40*100/25.4 ≈ 157.
    /// StandardPrintController prints without a progress dialog. The print time is captured once,
    /// so the drawn date matches the spool time.
    /// </summary>
    private void Print(string code)
    {
        if (printers.SelectedItem is not string printer) throw new InvalidOperationException("Выберите принтер");
        var (width, height, isA4) = CurrentPaper();

        using var pd = new PrintDocument();
        pd.PrinterSettings.PrinterName = printer;

        if (!pd.PrinterSettings.IsValid) throw new InvalidOperationException("Принтер недоступен");

        pd.DefaultPageSettings.PaperSize = new PaperSize("PVZ " + width + "x" + height, (int)Math.Round(width * 100 / 25.4), (int)Math.Round(height * 100 / 25.4));
        pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        pd.PrintController = new StandardPrintController();
        var printedAt = DateTime.Now;

        pd.PrintPage += (_, e) =>
        {
            if (e.Graphics is null) return;

            RectangleF printable;

            try
            {
                // PrintableArea can throw when the driver cannot report it. The empty rectangle
                // then also selects the "Unavailable" wording in the diagnostic line.
                printable = e.PageSettings.PrintableArea;
            }
            catch (Exception ex) when (ex is InvalidPrinterException or System.ComponentModel.Win32Exception)
            {
                printable = RectangleF.Empty;
            }

            var g = e.Graphics;
            // Saving and restoring the graphics state keeps the unit change and drawing from
            // leaking into the rest of the page handling.
            var originalState = g.Save();
            RectangleF clip, localPage;

            try
            {
                g.PageUnit = GraphicsUnit.Display;
                clip = g.VisibleClipBounds;
                // The label rectangle comes from page bounds, printable area and clip in display
                // units, shifted by the operator's horizontal offset in millimetres.
                localPage = ShelfLabelRenderer.GetPrintPageBounds(
                    e.PageBounds, printable, clip, isA4, (float)printOffsetX.Value);
                ShelfLabelRenderer.Draw(g, localPage, code, width, isA4, pvz.Text, showPvz.Checked, showDate.Checked, showTime.Checked, printedAt, 1f, clip, titleTextStyle, numberTextStyle, footerTextStyle, titleScalePercent, numberScalePercent, footerScalePercent);
            }
            finally { g.Restore(originalState); }

            // Appends one line per printed page to a diagnostics log in local app data. Any
            // failure writing it is ignored so the print itself is unaffected.
            try
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PVZScannerBridge");
                Directory.CreateDirectory(folder);
                var printerMetrics = printable.IsEmpty
                    ? "PrinterMetrics=Unavailable"
                    : $"HardMarginX={e.PageSettings.HardMarginX:F2} HardMarginY={e.PageSettings.HardMarginY:F2}";
                File.AppendAllText(
                    Path.Combine(folder, "print_diagnostics.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Printer={printer} Paper={width}x{height}mm " +
                    $"PageBounds={e.PageBounds} PrintableArea={printable} {printerMetrics} " +
                    $"OriginAtMargins={pd.OriginAtMargins} PrintOffsetXmm={printOffsetX.Value} " +
                    $"PageUnit=Display LocalPage={localPage} " +
                    $"GraphicsClip={clip} Unit={e.Graphics.PageUnit} " +
                    $"DPI={e.Graphics.DpiX:F0}x{e.Graphics.DpiY:F0}{Environment.NewLine}");
            }
            catch { }

            e.HasMorePages = false;
        };

        pd.Print();
    }

    /// <summary>
    /// Draws the label into the inline preview panel, scaled to fit with 14 px free on each side
    /// while keeping the aspect ratio, and centred. Example: a 232×160 image in a 300×200 area
    /// scales by min(272/232, 172/160) ≈ 1.075, giving about 249×172.
    /// </summary>
    private void PaintInlinePreview(Graphics g, Rectangle area)
    {
        var (w, h, isA4) = CurrentPaper();
        using var result = ShelfLabelRenderer.Render(w, h, isA4, pvz.Text, FormatCellCode(cell.Text, showSuffix.Checked), showPvz.Checked, showDate.Checked, showTime.Checked, DateTime.Now, titleTextStyle, numberTextStyle, footerTextStyle, titleScalePercent, numberScalePercent, footerScalePercent);
        var scale = Math.Min(Math.Max(1f, area.Width - 28) / result.Image.Width, Math.Max(1f, area.Height - 28) / result.Image.Height);
        var renderWidth = result.Image.Width * scale; var renderHeight = result.Image.Height * scale;
        g.DrawImage(result.Image, (area.Width - renderWidth) / 2, (area.Height - renderHeight) / 2, renderWidth, renderHeight);
    }

    /// <summary>
    /// Stops any pending delayed save and writes now. A failure is logged only when its message
    /// differs from the last one, so repeated identical failures appear once. BridgeChanged fires
    /// only when the error state changes.
    /// </summary>
    private void Save()
    {
        operationalSaveDelay.Stop();
        var previous = operationalSaveError;
        try
        {
            PersistOperationalSettingsChecked();
            operationalSaveError = "";
        }
        catch (Exception exception)
        {
            operationalSaveError = "Не удалось сохранить настройки: " + exception.Message;
            if (previous != operationalSaveError && !Program.IsUiSmokeTest)
                AddLog(operationalSaveError, "error");
        }
        if (previous != operationalSaveError) BridgeChanged?.Invoke();
    }

    internal void PersistOperationalSettingsChecked() => PersistOperationalSettingsChecked(CaptureConfiguration());
    /// <summary>
    /// Nothing is written while no settings path is set. Write errors propagate to the caller,
    /// which Save and ConfigureOzonNamedShelfPrinting rely on.
    /// </summary>
    void PersistOperationalSettingsChecked(Config configuration)
    {
        if (OperationalSettingsPath is { } path)
        {
            SettingsTransfer.WriteFileAtomically(path, JsonSerializer.SerializeToUtf8Bytes(configuration));
        }
    }

    /// <summary>
    /// Writes the new value before assigning it, so a failed write throws and leaves the live
    /// preference unchanged.
    /// </summary>
    internal void ConfigureOzonNamedShelfPrinting(bool enabled)
    {
        if (printOzonNamedShelves == enabled) return;
        PersistOperationalSettingsChecked(CaptureConfiguration() with { PrintOzonNamedShelves = enabled });
        printOzonNamedShelves = enabled;
    }

    /// <summary>
    /// Start and end must come together, and a call needs either the pair or an enabled value.
    /// Start must be 1–999999 and end 0–999999, and a non-zero end must not be below start.
    /// Examples: (null, 800, 160) throws, (true, 240, 0) is accepted, and (false, null, null) only
    /// toggles. A null start or end never matches the range patterns, so absent values pass those
    /// checks.
    /// </summary>
    internal void ConfigureShelfRange(bool? enabled, int? start, int? end)
    {
        if (start.HasValue != end.HasValue || (!start.HasValue && !enabled.HasValue) ||
            start is < 1 or > 999999 || end is < 0 or > 999999 || end > 0 && end < start)
            throw new InvalidOperationException("Проверьте границы диапазона полок.");
        shelfRangeStart = start ?? shelfRangeStart;
        shelfRangeEnd = end ?? shelfRangeEnd;
        shelfRangeEnabled = enabled ?? shelfRangeEnabled;
        Save();
        BridgeChanged?.Invoke();
    }

    /// <summary>
    /// Loads the settings file into controls and fields, clamping numbers to the same bounds
    /// Configure uses. Without a file it only selects the first printer. Font size, safe width,
    /// wrap and text scale are always reset to fixed values, whatever the file says. A read or
    /// parse error is logged and leaves any values assigned before it in place.
    /// </summary>
    private void LoadConfig()
    {
        var path = OperationalSettingsPath;
        try
        {
            if (path is null || !File.Exists(path))
            {
                if (printers.Items.Count > 0) printers.SelectedIndex = 0;
                return;
            }

            var stored = JsonSerializer.Deserialize<Config>(File.ReadAllText(path));
            if (stored is null) return;

            if (stored.Printer is not null && printers.Items.Contains(stored.Printer)) printers.SelectedItem = stored.Printer;
            else if (printers.Items.Count > 0) printers.SelectedIndex = 0;

            if (stored.Size is not null && sizes.Items.Contains(stored.Size))
                sizes.SelectedItem = stored.Size;
            // A file still holding one older default name, written before PvzNameDefaultUpdated
            // existed, gets the current default instead.
            if (stored.Pvz is "НОВОАЛЕКСАНДРОВСК_15" && stored.PvzNameDefaultUpdated != true)
                pvz.Text = DefaultPvzName;
            else
                pvz.Text = stored.Pvz ?? DefaultPvzName;
            auto.Checked = stored.AutoPrintEnabled;
            printOzonNamedShelves = stored.PrintOzonNamedShelves;
            showPvz.Checked = stored.ShowPvz;
            showDate.Checked = stored.ShowDate;
            showTime.Checked = stored.ShowTime ?? true;
            wrapPvz.Checked = false;
            cooldown.Value = Math.Clamp(stored.Cooldown, 1, 60);
            duplicateProtectionEnabled = stored.DuplicateProtectionEnabled ?? true;
            shelfRangeEnabled = stored.ShelfRangeEnabled ?? false;
            shelfRangeStart = Math.Clamp(stored.ShelfRangeStart ?? 121, 1, 999999);
            shelfRangeEnd = Math.Clamp(stored.ShelfRangeEnd ?? 0, 0, 999999);
            showSuffix.Checked = stored.ShowSuffix ?? true;
            fontPvzPt.Value = 12;
            safeTextWidth.Value = 90;
            printOffsetX.Value = Math.Clamp(stored.PrintOffsetXmm ?? 0m, -6m, 6m);
            textScale.Value = 125;
            titleTextStyle = stored.TitleStyle ?? new("center", false, false, false);
            numberTextStyle = stored.NumberStyle ?? new("center", true, false, false);
            footerTextStyle = stored.FooterStyle ?? new("center", false, false, false);
            titleScalePercent = Math.Clamp(stored.TitleScalePercent ?? 100, 60, 150);
            numberScalePercent = Math.Clamp(stored.NumberScalePercent ?? 100, 60, 150);
            footerScalePercent = Math.Clamp(stored.FooterScalePercent ?? 100, 60, 150);
        }
        catch (Exception ex)
        {
            AddLog("Ошибка чтения настроек: " + ex.Message, "error");
        }
    }
    /// <summary>
    /// Settings file shape. Trailing parameters are optional and nullable, so files written before
    /// a field existed still deserialise, and the missing values fall back to defaults.
    /// PrintOzonNamedShelves starts as true, so such files keep named-shelf printing on, while
    /// AutoPrintEnabled starts as false.
    /// </summary>
    private record Config(string? Printer, string? Size, string? Pvz, bool ShowPvz, bool ShowDate, int Cooldown, bool? ShowSuffix, int? FontPvzPt = null, bool? PvzFontOnly = null, int? SafeTextWidthPercent = null, bool? ShowTime = null, bool? WrapPvz = null, decimal? PrintOffsetXmm = null, int? TextScalePercent = null, ShelfLabelRenderer.TextStyleSpec? TitleStyle = null, ShelfLabelRenderer.TextStyleSpec? NumberStyle = null, ShelfLabelRenderer.TextStyleSpec? FooterStyle = null, int? TitleScalePercent = null, int? NumberScalePercent = null, int? FooterScalePercent = null, bool? ShelfRangeEnabled = null, int? ShelfRangeStart = null, int? ShelfRangeEnd = null, bool? DuplicateProtectionEnabled = null)
    { public bool PvzNameDefaultUpdated { get; init; } public bool AutoPrintEnabled { get; init; } public bool PrintOzonNamedShelves { get; init; } = true; }
}
