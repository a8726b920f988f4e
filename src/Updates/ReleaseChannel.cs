/*
 * The update channel of this process's architecture: where its signed manifest lives, what its
 * installer is called, and the check that a signed release really belongs to it. ReleaseBanner
 * turns the release's optional WebP banner into an image address for the page.
 */
using System.Runtime.InteropServices;

namespace PVZScannerBridge.Updates;

internal sealed class ReleaseChannel
{
    private const string UpdatesRoot = "https://updates.example/updates/";

    /// <summary>
    /// "x64", "x86" or "arm64".
    /// </summary>
    internal string Architecture { get; }

    private ReleaseChannel(string architecture) => Architecture = architecture;

    internal static ReleaseChannel ForProcess(Architecture architecture) => new(architecture switch
    {
        System.Runtime.InteropServices.Architecture.X64 => "x64",
        System.Runtime.InteropServices.Architecture.X86 => "x86",
        System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
        _ => throw new PlatformNotSupportedException("Обновления для этой архитектуры не выпускаются.")
    });

    internal string ManifestRelativePath => "manifest-" + Architecture + ".json";

    internal string ManifestUrl => UpdatesRoot + ManifestRelativePath;

    internal string InstallerName(string version) => "PVZyeScanner-Setup-" + version + "-" + Architecture + ".exe";

    /// <summary>
    /// Throws unless the signed architecture is this channel's and the installer address is this
    /// channel's installer of that version under updates/releases/.
    /// </summary>
    internal void CheckPayload(string version, string? architecture, string installerUrl)
    {
        if (architecture != Architecture)
            throw new InvalidOperationException("Релиз подписан для другой архитектуры.");
        if (installerUrl != UpdatesRoot + "releases/" + InstallerName(version))
            throw new InvalidOperationException("Адрес установщика не относится к этому каналу обновлений.");
    }
}

internal static class ReleaseBanner
{
    private const int MaximumBytes = 512 * 1024;

    /// <summary>
    /// Returns "data:image/webp;base64,…" for a base64 WebP image (RIFF....WEBP) of at most 512 KiB,
    /// and null when the value is absent, not base64 or not a WebP image.
    /// </summary>
    internal static string? ForDisplay(string? webpBase64)
    {
        if (string.IsNullOrWhiteSpace(webpBase64)) return null;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(webpBase64); }
        catch (FormatException) { return null; }
        if (bytes.Length < 12 || bytes.Length > MaximumBytes ||
            System.Text.Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(bytes, 8, 4) != "WEBP")
            return null;
        return "data:image/webp;base64," + Convert.ToBase64String(bytes);
    }
}
