/*
 * A plain modal notice with one button, owned by the application window when there is one.
 */
namespace PVZScannerBridge;

internal static class AuroraNotice
{
    internal static void Show(AuroraWindow? owner, string title, string text) =>
        MessageBox.Show(owner, text, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
}
