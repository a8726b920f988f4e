/*
 * The program's self-test switches through the built executable: the browser wizard check, the
 * native settings window, the marketplace check (with the OCR stand-in on PATH) and the wizard
 * page itself, opened by the WebView2 stand-in in headless Chromium until it reports
 * chromeSetupReady. A self-test that fails by throwing returns 1 without a dialog.
 */
using System.Text.Json;
using static PVZScanner.Bridge.Tests.TestSupport;

namespace PVZScanner.Bridge.Tests;

public class ProgramSwitchTests
{
    [Theory]
    [InlineData("--chrome-wizard-self-test", false)]
    [InlineData("--settings-native-self-test", true)]
    [InlineData("--marketplace-self-test", true)]
    public void SelfTestSwitchPasses(string name, bool writesReport)
    {
        var report = Path.Combine(DataHome, "report-" + Guid.NewGuid().ToString("N") + ".json");
        Assert.Equal(0, RunProgram(writesReport ? name + " \"" + report + "\"" : name));
        if (writesReport)
        {
            using var document = JsonDocument.Parse(File.ReadAllText(report));
            Assert.True(document.RootElement.GetProperty("passed").GetBoolean());
        }
    }

    [Fact]
    public void SelfTestThatThrowsReturnsOneWithoutADialog() =>
        Assert.Equal(1, RunProgram("--settings-native-self-test \"" + DataHome + "\"", 60));

    [Fact]
    public void WizardPageReportsReadyInTheBrowser()
    {
        var profile = Path.Combine(DataHome, "chromium-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(profile);
        var browser = "chromium --headless=new --no-sandbox --disable-gpu --disable-background-networking " +
            "--disable-component-update --no-first-run --user-data-dir=" + profile;
        Assert.Equal(0, RunProgram("--chrome-ui-self-test", 120, new Dictionary<string, string> { ["WEBVIEW2_BROWSER"] = browser }));
    }
}
