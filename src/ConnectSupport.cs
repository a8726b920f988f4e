/*
 * Finds and starts the companion Connect executable, or brings its running window forward. The
 * path comes first from the Connect registration under the current user in either registry view,
 * then from a path the user chose earlier, then from a file dialog. Before starting a new process,
 * Open asks ActivateExisting to look for a running instance. That instance must have the identical
 * image path, run in the same session, belong to the same user and have a main window. A path
 * picked in the dialog is saved only after the activation or launch succeeds, so a failed attempt
 * leaves nothing stored.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace PVZScannerBridge;

internal static partial class ConnectSupport
{
    internal const string RegistryPath = @"Software\FendaNia\Connect";
    private const string SelectionPath = @"Software\FendaNia\Scanner\Support";
    private const string Filename = "FendaNia.Connect.exe";

    /// <summary>
    /// A 32-bit system has only the 32-bit view.
    /// </summary>
    private static IEnumerable<RegistryView> Views =>
        Environment.Is64BitOperatingSystem ? new[] { RegistryView.Registry64, RegistryView.Registry32 } : new[] { RegistryView.Registry32 };

    /// <summary>
    /// Accepts exactly nine ASCII digits: "123456789" passes, while null, "12345678" and
    /// "12345678a" fail. The range check also rejects non-ASCII Unicode digits that char.IsDigit
    /// would accept.
    /// </summary>
    internal static bool ValidDeviceId(string? value)
    {
        return value is { Length: 9 } && value.All(c => c is >= '0' and <= '9');
    }

    /// <summary>
    /// Returns the first view whose Executable value LocalExecutable accepts, with an empty
    /// DeviceId when the stored one is missing or invalid. It returns null when no view yields an
    /// accepted executable.
    /// </summary>
    internal static Registration? Registered()
    {
        foreach (var view in Views)
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
            using var key = root.OpenSubKey(RegistryPath);
            if (LocalExecutable(key?.GetValue("Executable") as string) is { } executable)
                return new Registration(executable, key?.GetValue("DeviceId") as string is { } device && ValidDeviceId(device) ? device : "");
        }
        return null;
    }

    /// <summary>
    /// Returns false only when the user cancels the dialog. It throws when the chosen file is
    /// rejected or the process cannot be started. The stored selection is read from the default
    /// registry view only.
    /// </summary>
    internal static bool Open(System.Windows.Forms.IWin32Window owner)
    {
        var executable = Registered()?.Executable;
        var selected = false;
        if (executable is null)
        {
            using var storedSelection = Registry.CurrentUser.OpenSubKey(SelectionPath);
            executable = LocalExecutable(storedSelection?.GetValue("Executable") as string);
        }
        if (executable is null)
        {
            using var dialog = new System.Windows.Forms.OpenFileDialog
            {
                Title = "Выберите FendaNia.Connect.exe из установленного или распакованного FendaNia Connect",
                Filter = "FendaNia Connect (" + Filename + ")|" + Filename,
                FileName = Filename,
                CheckFileExists = true,
                Multiselect = false,
                DereferenceLinks = false,
                RestoreDirectory = true
            };
            if (dialog.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return false;
            executable = LocalExecutable(dialog.FileName) ?? throw new InvalidOperationException("Укажите локальный файл FendaNia.Connect.exe из комплекта FendaNia Connect.");
            selected = true;
        }
        if (!ActivateExisting(executable))
            using (var process = Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = Path.GetDirectoryName(executable), UseShellExecute = false }))
                if (process is null) throw new InvalidOperationException("Не удалось открыть FendaNia Connect.");
        if (selected)
            using (var key = Registry.CurrentUser.CreateSubKey(SelectionPath))
                key.SetValue("Executable", executable, RegistryValueKind.String);
        return true;
    }

    /// <summary>
    /// Every Process returned by GetProcessesByName is disposed, even after a window has been
    /// activated. That is why the loop runs on and skips the rest, rather than breaking out.
    /// </summary>
    private static bool ActivateExisting(string executable)
    {
        using var current = Process.GetCurrentProcess();
        using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
        var activated = false;
        foreach (var process in Process.GetProcessesByName("FendaNia.Connect"))
        {
            using (process)
            try
            {
                // Other sessions and windowless instances are skipped because their windows cannot
                // be brought to this user's desktop.
                if (activated || process.SessionId != current.SessionId || process.MainWindowHandle == IntPtr.Zero) continue;
                using var handle = OpenProcess(0x1000u, false, process.Id);
                if (handle.IsInvalid) continue;
                // The buffer size is passed in characters and overwritten with the length actually
                // written, so the buffer must be allocated at that size first.
                var size = 32768;
                var path = new StringBuilder(size);
                // A match needs the full image path to equal the requested executable, ignoring
                // case. A same-named program from another folder is therefore never activated.
                if (!QueryFullProcessImageName(handle, 0, path, ref size) || !path.ToString().Equals(executable, StringComparison.OrdinalIgnoreCase) || !OpenProcessToken(handle, 8, out var token)) continue;
                using (token)
                using (var other = new WindowsIdentity(token.DangerousGetHandle()))
                    if (identity.User is null || identity.User != other.User) continue;
                var window = process.MainWindowHandle;
                // A minimized window goes through ShowWindowAsync first, because setting the
                // foreground alone would leave it iconic.
                if (IsIconic(window)) ShowWindowAsync(window, 9);
                SetForegroundWindow(window);
                activated = true;
            }
            catch (Exception error) when (error is InvalidOperationException or Win32Exception or UnauthorizedAccessException)
            {
                // Выход существующего Connect или недоступный экземпляр не является неудачей Scanner.
            }
        }
        return activated;
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "GetFinalPathNameByHandle")]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder buffer, uint size, uint flags);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "OpenProcess")]
    private static extern SafeProcessHandle OpenProcess(uint access, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)] bool inherit, int pid);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "QueryFullProcessImageName")]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, StringBuilder text, ref int length);
    [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint = "OpenProcessToken")]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint desiredAccess, out SafeAccessTokenHandle token);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "IsIconic")]
    private static extern bool IsIconic(IntPtr window);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ShowWindowAsync")]
    private static extern bool ShowWindowAsync(IntPtr window, int command);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(IntPtr window);

    /// <summary>
    /// DeviceId is an empty string, never null, when no valid nine-digit id is registered.
    /// </summary>
    internal sealed record Registration(string Executable, string DeviceId);
}
