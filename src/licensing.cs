/*
 * Keeps one machine-wide license state as a protected JSON blob in an existing all-users folder,
 * and migrates at most once from an older per-user folder. Every read and write first checks that
 * the folder exists and that neither it, its parent nor the target file is a reparse point. Writes
 * go to a uniquely named temp file in the same folder, which is flushed and then moved over the
 * state file. Exclusion between processes rests only on the lock stream from AcquireAsync, which
 * stays held until the caller disposes it; the other methods take no lock.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PVZScannerBridge;

/// <summary>
/// The JSON names are fixed by the attributes, so renaming a property does not change the stored
/// format.
/// </summary>
internal sealed class SavedLicenseState
{
    /// <summary>
    /// Read rejects any other value, and Save always forces it back to 2.
    /// </summary>
    [JsonPropertyName("format")] public int Format { get; set; } = 2;
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("ticket")] public string? Ticket { get; set; }
    [JsonPropertyName("refreshToken")] public string? RefreshToken { get; set; }
    [JsonPropertyName("lastObservedUnix")] public long LastObservedUnix { get; set; }
    [JsonPropertyName("lastSuccessfulCheckAt")] public long LastSuccessfulCheckAt { get; set; }
    /// <summary>
    /// Save replaces this with a new GUID on every write, so a state that was never saved fails
    /// ValidId in Read.
    /// </summary>
    [JsonPropertyName("revision")] public string Revision { get; set; } = "";
    [JsonPropertyName("migrationComplete")] public bool MigrationComplete { get; set; }
    /// <summary>
    /// Counts as activated when either the ticket or the refresh token is non-empty.
    /// </summary>
    public bool HasActivation => !string.IsNullOrEmpty(Ticket) || !string.IsNullOrEmpty(RefreshToken);
}

internal sealed class MachineLicenseStore
{
    /// <summary>
    /// Caps both the protected bytes that Save writes and any file that ReadBounded will load.
    /// </summary>
    private const int MaximumStateBytes = 64 * 1024;
    private readonly string folder;
    private readonly string legacyFolder;
    private readonly string statePath;
    private readonly string lockPath;
    private readonly ILicenseStateProtection protection;

    internal MachineLicenseStore(string folder, string legacyFolder, ILicenseStateProtection protection)
    {
        this.folder = Path.GetFullPath(folder);
        this.legacyFolder = Path.GetFullPath(legacyFolder);
        this.protection = protection;
        statePath = Path.Combine(this.folder, "license_state.bin");
        lockPath = Path.Combine(this.folder, "license.lock");
    }

    internal static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "FendaNiaScanner", "Licensing");

    /// <summary>
    /// Throws instead of creating the folder, so the store only works after installation. Only the
    /// folder and its immediate parent are inspected.
    /// </summary>
    private void CheckFolder()
    {
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Install the all-users Scanner package first.");
        RejectReparse(folder);
        var parent = Path.GetDirectoryName(folder);
        if (parent != null) RejectReparse(parent);
    }

    /// <summary>
    /// A path that does not exist passes silently; only existing entries are tested for the reparse
    /// flag.
    /// </summary>
    private static void RejectReparse(string path)
    {
        if ((File.Exists(path) || Directory.Exists(path)) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("License storage cannot use reparse points.");
    }

    /// <summary>
    /// Retries every 80 ms while opening fails with IOException. Once the timeout has passed, the
    /// filter is false and the IOException propagates; for example, a 1 s timeout allows about a
    /// dozen attempts. The returned stream is opened with FileShare.None.
    /// </summary>
    internal async Task<FileStream> AcquireAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        CheckFolder();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // The checks run again on each attempt because the folder could change between
            // attempts.
            CheckFolder(); RejectReparse(lockPath);
            try
            {
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (clock.Elapsed < timeout) { await Task.Delay(80, ct).ConfigureAwait(false); }
        }
    }

    /// <summary>
    /// Returns null only when the file is absent. Bad size, failed unprotection or out-of-range
    /// fields all throw. A null ticket or token passes because the null-conditional length
    /// comparison is false.
    /// </summary>
    internal SavedLicenseState? Read()
    {
        CheckFolder(); RejectReparse(statePath);
        if (!File.Exists(statePath)) return null;
        var bytes = ReadBounded(statePath);
        var state = JsonSerializer.Deserialize<SavedLicenseState>(protection.UnprotectMachine(bytes));
        if (state == null || state.Format != 2 || !ValidId(state.DeviceId) || state.Ticket?.Length > 12000 ||
            state.RefreshToken?.Length > 512 || state.LastObservedUnix < 0 || state.LastSuccessfulCheckAt < 0 ||
            !ValidId(state.Revision))
            throw new InvalidDataException("Invalid machine license state.");
        return state;
    }

    /// <summary>
    /// Order of precedence: an existing state that is activated or already migrated; then a legacy
    /// state the callback accepts; then an existing unactivated state; then a new state with a
    /// fresh device ID. Example: an existing state with no tokens and a valid accepted legacy state
    /// causes the legacy one, with its own DeviceId, to overwrite it.
    /// </summary>
    internal SavedLicenseState InitializeOrMigrate(Func<SavedLicenseState, bool> acceptLegacy)
    {
        var existing = Read();
        // The one-time migration must not resurrect an older install once this
        // format-2 state has any activation.
        if (existing != null && (existing.MigrationComplete || existing.HasActivation)) return existing;
        var legacy = ReadLegacy();
        if (legacy != null && acceptLegacy(legacy))
        {
            // Setting the flag makes every later call return at the first check.
            legacy.Format = 2; legacy.MigrationComplete = true;
            Save(legacy); return legacy;
        }
        if (existing != null) return existing;
        var fresh = new SavedLicenseState { DeviceId = Guid.NewGuid().ToString("D") };
        Save(fresh); return fresh;
    }

    /// <summary>
    /// Any exception yields null, so a damaged legacy install just means no migration. The ID file
    /// may be at most 128 bytes, and after trimming and lowercasing it must equal DeviceId. A
    /// non-empty ticket and a refresh token of 40 to 512 characters are also required.
    /// </summary>
    private SavedLicenseState? ReadLegacy()
    {
        try
        {
            var idPath = Path.Combine(legacyFolder, "license_installation_id.txt");
            var statePathLegacy = Path.Combine(legacyFolder, "license_state.bin");
            if (!File.Exists(idPath) || !File.Exists(statePathLegacy)) return null;
            RejectReparse(statePathLegacy); RejectReparse(idPath);
            if (new FileInfo(idPath).Length > 128) return null;
            var id = File.ReadAllText(idPath).Trim().ToLowerInvariant();
            var old = JsonSerializer.Deserialize<SavedLicenseState>(
                protection.UnprotectCurrentUser(ReadBounded(statePathLegacy)));
            if (old == null || !ValidId(id) || old.DeviceId != id || string.IsNullOrEmpty(old.Ticket) ||
                old.Ticket.Length > 12000 || old.RefreshToken == null || old.RefreshToken.Length < 40 ||
                old.RefreshToken.Length > 512)
                return null;
            return old;
        }
        catch { return null; }
    }

    /// <summary>
    /// Mutates the passed object by setting Format and Revision. It throws before touching disk if
    /// the device ID is invalid or the protected bytes exceed the cap.
    /// </summary>
    internal void Save(SavedLicenseState state)
    {
        CheckFolder(); RejectReparse(statePath);
        if (!ValidId(state.DeviceId)) throw new InvalidDataException("Invalid device identity.");
        state.Format = 2; state.Revision = Guid.NewGuid().ToString("D");
        var bytes = protection.ProtectMachine(JsonSerializer.SerializeToUtf8Bytes(state));
        if (bytes.Length > MaximumStateBytes) throw new InvalidDataException("License state is too large.");
        // CreateNew fails rather than reuse an existing file. Whether the move succeeds or fails,
        // the finally block removes any temp file left behind.
        var temp = Path.Combine(folder, ".license-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Flushing to disk before the move means the replaced file already holds the full
                // bytes.
                output.Write(bytes); output.Flush(true);
            }
            RejectReparse(statePath);
            File.Move(temp, statePath, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// The length is checked before allocating, so empty files and files over 64 KiB are rejected.
    /// Other handles may still write or delete the file while it is read.
    /// </summary>
    private static byte[] ReadBounded(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        if (stream.Length <= 0 || stream.Length > MaximumStateBytes) throw new InvalidDataException("Invalid license file size.");
        var data = new byte[(int)stream.Length];
        stream.ReadExactly(data);
        return data;
    }

    /// <summary>
    /// Accepts only the hyphenated 36-character form and rejects the all-zero GUID.
    /// </summary>
    internal static bool ValidId(string id) =>
        Guid.TryParseExact(id, "D", out var parsed) && parsed != Guid.Empty;
}
