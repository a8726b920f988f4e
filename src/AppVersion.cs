/*
 * The application version as the interface and the update check show it, taken from the assembly.
 */
namespace PVZScannerBridge;

internal static class AppVersion
{
    /// <summary>
    /// "major.minor.build", for example "1.0.0".
    /// </summary>
    internal static string Display { get; } = typeof(AppVersion).Assembly.GetName().Version!.ToString(3);

    /// <summary>
    /// Replaces every {{version}} placeholder of the embedded page with Display.
    /// </summary>
    internal static string RenderHtml(string html) => html.Replace("{{version}}", Display);
}
