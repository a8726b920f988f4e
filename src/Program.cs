/*
 * Entry point that installs crash handlers, runs a self-test when one of the self-test switches is
 * given, and otherwise starts the main window. A normal start accepts no arguments or one of the
 * browser-connection or startup switches, takes the single-instance lock, and runs the window. Any
 * other argument, or any exception, is logged to crash.log under local app data and shown to the
 * user. Self-test switches return 1 on failure without showing a dialog. Also defines a rounded,
 * outlined panel.
 */
using System.Diagnostics.CodeAnalysis;

namespace PVZScannerBridge;

internal static class Program
{
    internal static bool IsPortableTest => false;
    internal static bool IsUiSmokeTest { get; private set; }

    [STAThread]
    static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // Sends exceptions on the UI thread to ThreadException instead of the default error
        // dialog.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => ShowCrash(e.Exception);
        // Exceptions from other threads are only logged, because no UI can be shown safely there.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        { if (e.ExceptionObject is Exception ex) WriteCrash(ex); };
        try
        {
            if (args.Length == 2 && args[0] == "--settings-native-self-test")
            { IsUiSmokeTest = true; return AppSettingsNativeSelfTest.Run(args[1]); }
            if (args.Length == 2 && args[0] == "--generator-self-test") return GeneratorLabelRenderer.SelfTest(args[1]);
            if (args.Length == 2 && args[0] == "--marketplace-self-test") return MarketplaceSelfTest.RunAsync(args[1]).GetAwaiter().GetResult();
            if (args.Length == 1 && args[0] == "--refresh-icons") { ShellIcons.RefreshCurrentUser(true); return 0; }
            if (args.Length == 1 && args[0] == "--chrome-wizard-self-test") { ChromeSetup.SelfTest(); return 0; }
            if (args.Length == 1 && args[0] == "--chrome-ui-self-test")
            {
                IsUiSmokeTest = true;
                using AuroraWindow testWindow = new(connectChrome: true, chromeUiTest: true, initialSettingsPage: "chrome");
                Application.Run(testWindow);
                return testWindow.ChromeUiTestPassed ? 0 : 1;
            }
            // Any of the three connect switches turns on the browser connection.
            bool connectBrowser = args.Length == 1 && args[0] is "--connect-chrome" or "--connect-yandex" or "--connect-browsers";
            bool startupWindow = args.Length == 1 && args[0] == "--startup";
            // Unknown or extra arguments land in the catch below, which reports them and returns
            // 1.
            if (args.Length != 0 && (!connectBrowser && !startupWindow)) throw new ArgumentException("Неизвестный параметр запуска FendaNia Scanner.");
            using SingleInstanceCoordinator? instance = SingleInstanceCoordinator.TryAcquire(!startupWindow);
            // A null coordinator means the lock is held elsewhere, and this process exits with 0.
            if (instance is null) return 0;
            if (!IsPortableTest) ShellIcons.RefreshCurrentUser(false);
            using AuroraWindow window = new(
                connectBrowser,
                initialSettingsPage: args.Length == 1 && args[0] == "--connect-yandex" ? "yandex"
                    : args.Length == 1 && args[0] == "--connect-chrome" ? "chrome"
                    : null,
                startHidden: startupWindow);
            instance.Attach(window);
            Application.Run(window);
            return 0;
        }
        catch (Exception ex)
        {
            // Self-test runs only write the log and return 1, so no modal notice blocks them.
            if (args.Length == 1 && args[0] is "--chrome-wizard-self-test" or "--chrome-ui-self-test"
                || args.Length == 2 && args[0] is "--settings-native-self-test" or "--generator-self-test" or "--marketplace-self-test")
            {
                WriteCrash(ex);
                return 1;
            }
            ShowCrash(ex);
            return 1;
        }
    }

    /// <summary>
    /// Every failure is swallowed, because this runs inside crash handlers where a second exception
    /// cannot be handled.
    /// </summary>
    internal static void WriteCrash(Exception e)
    {
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PVZScannerBridge");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "crash.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {e}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }
    }

    static void ShowCrash(Exception e)
    {
        WriteCrash(e);
        // The notice is owned by the active form only if it is the main window type; otherwise no
        // owner is passed.
        AuroraNotice.Show(Form.ActiveForm as AuroraWindow, "Ошибка FendaNia Scanner", e.Message + Environment.NewLine + Environment.NewLine + @"Подробности: %LOCALAPPDATA%\PVZScannerBridge\crash.log");
    }
}

// A rounded container outlined with a single hairline stroke.
public sealed class SurfacePanel : Panel
{
    public int Radius { get; set; } = 18; public Color Stroke { get; set; } = Color.FromArgb(227, 234, 244);
    /// <summary>
    /// ResizeRedraw repaints the whole outline when the size changes.
    /// </summary>
    public SurfacePanel() { DoubleBuffered = true; ResizeRedraw = true; }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e); e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using Pen pen = new(Stroke, 1f);
        using System.Drawing.Drawing2D.GraphicsPath path = new();
        // The radius is limited to half the shorter side. For example, a radius of 18 on a panel
        // 20 pixels high gives r = 10 and d = 20, so the ends become semicircles.
        float r = Math.Min(Radius, Math.Min(Width, Height) / 2f), d = r * 2;
        // The half-pixel offset and the size minus one keep the one-pixel stroke inside the client
        // area. Math.Max keeps tiny panels at a size of at least 1.
        float left = 0.5f, top = 0.5f, width = Math.Max(1f, Width - 1f), height = Math.Max(1f, Height - 1f);
        // Corner arcs are added clockwise from the top left, and the path joins them with straight
        // edges.
        path.AddArc(left, top, d, d, 180, 90); path.AddArc(left + width - d, top, d, d, 270, 90);
        path.AddArc(left + width - d, top + height - d, d, d, 0, 90); path.AddArc(left, top + height - d, d, d, 90, 90);
        path.CloseFigure();
        e.Graphics.DrawPath(pen, path);
    }
}
