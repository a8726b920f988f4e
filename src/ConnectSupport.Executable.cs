/*
 * The rule for a Connect executable path that ConnectSupport accepts from the registry, the stored
 * selection and the file dialog.
 */
namespace PVZScannerBridge;

internal static partial class ConnectSupport
{
    /// <summary>
    /// Returns the full path when the value is a fully qualified local path (not a network share) to
    /// an existing file named FendaNia.Connect.exe, and null otherwise.
    /// </summary>
    internal static string? LocalExecutable(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value!) || value!.StartsWith(@"\\", StringComparison.Ordinal)) return null;
        var full = Path.GetFullPath(value);
        return Path.GetFileName(full).Equals(Filename, StringComparison.OrdinalIgnoreCase) && File.Exists(full) ? full : null;
    }
}
