/*
 * What the .NET Windows Forms generator writes for ApplicationConfiguration, which .NET Framework
 * does not generate.
 */
namespace PVZScannerBridge;

internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
