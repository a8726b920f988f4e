/*
 * Build check of the bridge's own settings window: shows it, runs its autosave fixture and the
 * preview fixture inside the message loop, and writes a JSON report. Program sets IsUiSmokeTest
 * first, so the fixtures never touch the real settings file.
 */
using System.Text.Json;

namespace PVZScannerBridge;

internal static class AppSettingsNativeSelfTest
{
    /// <summary>
    /// Returns 0 when both fixtures pass and 1 otherwise; the report is written either way.
    /// </summary>
    internal static int Run(string reportPath)
    {
        var passed = false;
        string? error = null;
        using (var window = new MainWindow())
        {
            window.Shown += async (_, _) =>
            {
                try
                {
                    await window.TestOperationalAutosaveAsync();
                    window.SetPreviewForUiSelfTest("121-1", "scan");
                    var snapshot = JsonSerializer.SerializeToElement(window.Snapshot());
                    if (snapshot.GetProperty("previewOrigin").GetString() != "scan" || snapshot.GetProperty("previewPng").GetString()!.Length == 0)
                        throw new InvalidOperationException("Preview fixture did not reach the preview.");
                    passed = true;
                }
                catch (Exception exception) { error = exception.Message; }
                finally { window.Close(); }
            };
            Application.Run(window);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath))!);
        File.WriteAllText(reportPath, JsonSerializer.Serialize(new { passed, error, version = AppVersion.Display }));
        return passed ? 0 : 1;
    }
}
