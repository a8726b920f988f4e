/*
 * Holds the runtime and stored configuration bytes together in one positional record.
 */
using System.Windows.Forms;

namespace PVZScannerBridge;

/// <summary>
/// Either array may be null, and record equality compares the array references, not their contents.
/// </summary>
internal sealed record OperationalSettingsBackup(byte[]? RuntimeConfiguration, byte[]? StoredConfiguration);
