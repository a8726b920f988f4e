/*
 * Shared test support. The tests run one at a time, because the bridge listens on one fixed port,
 * and the program's files (%LOCALAPPDATA%\PVZScannerBridge) go to a temporary data folder made
 * for the test run. Window code runs on one window thread with a message loop, the way the program
 * runs it.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PVZScanner.Bridge.Tests;

internal static class TestSupport
{
    internal static readonly string DataHome = Path.Combine(Path.GetTempPath(), "pvz-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Also puts the stand-ins of stubs/bin (powershell.exe for OCR) on PATH for the whole run.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(RepositoryRoot, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// The folder that holds src/, stubs/ and tests/.
    /// </summary>
    internal static string RepositoryRoot
    {
        get
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent!;
            return folder.FullName;
        }
    }

    internal static JsonElement Json(object? value) => JsonSerializer.SerializeToElement(value);

    internal static JsonElement Read(object snapshot) => JsonSerializer.SerializeToElement<object>(snapshot);

    /// <summary>
    /// One window thread for the whole run, with its message loop, as the program has one.
    /// </summary>
    private static readonly Lazy<SynchronizationContext> WindowThread = new(() =>
    {
        SynchronizationContext? context = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context!;
    });

    /// <summary>
    /// Runs the body on the window thread and waits for it; its exception is rethrown here.
    /// </summary>
    internal static void OnWindowThread(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        WindowThread.Value.Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception exception) { done.SetException(exception); }
        }, null);
        done.Task.GetAwaiter().GetResult();
    }

    internal static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Condition not reached in time.");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Runs the built program with the given switches and returns its exit code.
    /// </summary>
    internal static int RunProgram(string arguments, int seconds = 120, IDictionary<string, string>? environment = null)
    {
        var start = new ProcessStartInfo("mono", "PVZScanner.Bridge.exe " + arguments)
        {
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = false
        };
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        foreach (var pair in environment ?? new Dictionary<string, string>()) start.EnvironmentVariables[pair.Key] = pair.Value;
        using var process = Process.Start(start)!;
        if (!process.WaitForExit(seconds * 1000)) { process.Kill(); throw new TimeoutException(arguments + " did not finish."); }
        return process.ExitCode;
    }
}
