/*
 * Browser connection: a copy of the extension folder holding another extension or missing a file
 * is refused, a browser is launched only from an absolute path to its own executable with its
 * extensions page, the wizard's snapshot lists both browsers and reports another extension in its
 * folder as not ready, and only an existing absolute FendaNia.Connect.exe is taken as the Connect
 * program.
 */
using PVZScannerBridge;
using static PVZScanner.Bridge.Tests.TestSupport;

namespace PVZScanner.Bridge.Tests;

public class BrowserConnectionTests
{
    [Fact]
    public void AnotherOrIncompleteExtensionCopyIsRefused()
    {
        // A fresh GUID-named folder under DataHome, so no earlier run's copy is reused.
        var copy = Path.Combine(DataHome, "extension-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(copy);
        // Only top-level files are copied, since GetFiles does not descend into subfolders.
        foreach (var file in Directory.GetFiles(ChromeSetup.ExtensionFolder)) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));

        var manifest = Path.Combine(copy, "manifest.json");
        var original = File.ReadAllText(manifest);
        // Renaming the extension in its manifest makes the copy another extension, refused with
        // InvalidDataException.
        File.WriteAllText(manifest, original.Replace("\"FendaNia Scanner\"", "\"Other Extension\""));
        Assert.Throws<InvalidDataException>(() => ChromeSetup.ValidateExtension(copy));

        // The name is restored first, so the next refusal comes only from the missing content.js,
        // as a FileNotFoundException.
        File.WriteAllText(manifest, original);
        File.Delete(Path.Combine(copy, "content.js"));
        Assert.Throws<FileNotFoundException>(() => ChromeSetup.ValidateExtension(copy));
    }

    [Fact]
    public void BrowserIsLaunchedOnlyFromItsOwnAbsoluteExecutable()
    {
        // A bare file name is refused, and so is an absolute path whose file is not the chrome
        // executable.
        Assert.Throws<InvalidOperationException>(() => BrowserSupport.LaunchInfo("chrome", "chrome.exe"));
        Assert.Throws<InvalidOperationException>(() => BrowserSupport.LaunchInfo("chrome", "/opt/browsers/browser.exe"));
        // Accepted: the absolute path becomes FileName and the extensions page is the only
        // argument.
        var info = BrowserSupport.LaunchInfo("chrome", "/opt/browsers/chrome.exe");
        Assert.Equal("/opt/browsers/chrome.exe", info.FileName);
        Assert.Equal("chrome://extensions/", info.Arguments);
    }

    [Fact]
    public void WizardSnapshotListsBothBrowsersAndWhetherTheExtensionIsReady()
    {
        // The second argument comes back as preferredBrowser.
        var chrome = Read(ChromeSetup.Snapshot(true, "yandex"));
        Assert.True(chrome.GetProperty("extensionReady").GetBoolean());
        Assert.Equal(ChromeSetup.ExtensionFolder, chrome.GetProperty("extensionPath").GetString());
        Assert.Equal("yandex", chrome.GetProperty("preferredBrowser").GetString());
        var browsers = chrome.GetProperty("browsers").EnumerateArray()
            .Select(browser => browser.GetProperty("id").GetString() + " " + browser.GetProperty("extensionsUrl").GetString());
        Assert.Equal(new[] { "chrome chrome://extensions/", "yandex browser://extensions/" }, browsers);

        // This edits the real extension folder, so the finally block must restore the manifest for
        // the other tests.
        var manifest = Path.Combine(ChromeSetup.ExtensionFolder, "manifest.json");
        var original = File.ReadAllText(manifest);
        try
        {
            File.WriteAllText(manifest, original.Replace("\"FendaNia Scanner\"", "\"Other Extension\""));
            var other = Read(ChromeSetup.Snapshot());
            Assert.False(other.GetProperty("extensionReady").GetBoolean());
            // Another extension in the folder makes the wizard report not ready, with an error
            // starting with this prefix.
            Assert.StartsWith("Файлы расширения недоступны.", other.GetProperty("error").GetString());
        }
        finally { File.WriteAllText(manifest, original); }
    }

    [Fact]
    public void ConnectIsTakenOnlyFromAnExistingAbsoluteExecutable()
    {
        var stub = Path.Combine(RepositoryRoot, "stubs", "FendaNia.Connect.exe");
        // An existing absolute path is returned unchanged.
        Assert.Equal(stub, ConnectSupport.LocalExecutable(stub));
        // The same file by a relative path gives null, as do a wrong file name and a missing file
        // with the right name.
        Assert.Null(ConnectSupport.LocalExecutable(Path.Combine("stubs", "FendaNia.Connect.exe")));
        Assert.Null(ConnectSupport.LocalExecutable(Path.Combine(RepositoryRoot, "stubs", "bin", "chrome.exe")));
        Assert.Null(ConnectSupport.LocalExecutable(Path.Combine(DataHome, "missing", "FendaNia.Connect.exe")));
    }
}
