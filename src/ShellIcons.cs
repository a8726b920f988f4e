/*
 * After an update, points the icons of the current user's shortcuts at this version's .ico in
 * Assets. Only shortcuts that target the app's exe or Open_Chrome_Extension.cmd are changed. A
 * marker file under LocalApplicationData stores the version and the app directory, and the work is
 * skipped when the marker matches unless force is set. The marker is written only when every
 * shortcut was handled without error, so a failed run is tried again next time. Exceptions are
 * logged through Program.WriteCrash and never rethrown.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace PVZScannerBridge;

internal static class ShellIcons
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern void SHChangeNotify(int eventId, uint flags, string? item1, nint item2);

    internal static void RefreshCurrentUser(bool force = false)
    {
        var directory = AppContext.BaseDirectory;
        var icon = Path.Combine(directory, "Assets", "PVZyeScanner-" + AppVersion.Display + ".ico");
        // With no icon for this version nothing is changed, and the marker stays as it was.
        if (!File.Exists(icon)) return;
        var marker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PVZScannerBridge", "shell-icons-version.txt");
        // The full directory is part of the value, so a moved install triggers a refresh even at
        // the same version.
        var value = AppVersion.Display + "|" + Path.GetFullPath(directory);
        try
        {
            if (!force && File.Exists(marker) && File.ReadAllText(marker) == value) return;
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The Desktop and the two pinned folders are scanned at top level only; the Start menu
            // Programs folder is scanned recursively.
            var folders = new (string Directory, bool Recursive)[]
            {
                (Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), false),
                (Environment.GetFolderPath(Environment.SpecialFolder.Programs), true),
                (Path.Combine(roaming, "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar"), false),
                (Path.Combine(roaming, "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "StartMenu"), false)
            };
            // If any shortcut failed, the marker is left unwritten so the next call retries.
            if (!RefreshShortcuts(directory, icon, folders)) return;
            // Sends a shell change notification with no item once all shortcuts are updated.
            SHChangeNotify(0x08000000, 0, null, IntPtr.Zero);
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            File.WriteAllText(marker, value);
        }
        catch (Exception exception) { Program.WriteCrash(exception); }
    }

    /// <summary>
    /// Returns false if any matching shortcut could not be read or saved. Missing or blank folder
    /// paths are skipped and do not count as failures.
    /// </summary>
    internal static bool RefreshShortcuts(string appDirectory, string icon, IEnumerable<(string Directory, bool Recursive)> folders)
    {
        // Both expected paths are normalised and then compared case-insensitively with each
        // shortcut's resolved target.
        var expectedTarget = Path.GetFullPath(Path.Combine(appDirectory, "PVZScanner.Bridge.exe"));
        var expectedCmd = Path.GetFullPath(Path.Combine(appDirectory, "Open_Chrome_Extension.cmd"));
        dynamic? shell = null;
        var complete = true;
        try
        {
            // Passing true makes a missing WScript.Shell ProgID throw. That exception is not
            // caught here, so it reaches the caller's catch.
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)!);
            foreach (var folder in folders)
            {
                if (string.IsNullOrWhiteSpace(folder.Directory) || !Directory.Exists(folder.Directory)) continue;
                // System files and reparse points are skipped, and inaccessible directories are
                // ignored rather than thrown on.
                var options = new EnumerationOptions
                {
                    RecurseSubdirectories = folder.Recursive, IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint
                };
                foreach (var file in Directory.EnumerateFiles(folder.Directory, "*.lnk", options))
                {
                    dynamic? link = null;
                    try
                    {
                        // Errors are caught for each shortcut, so one bad .lnk does not stop the
                        // loop.
                        link = shell.CreateShortcut(file);
                        var target = (string?)link.TargetPath;
                        if (string.IsNullOrWhiteSpace(target)) continue;
                        // Environment variables in the stored target are expanded before
                        // comparing, so a target written with %LOCALAPPDATA% still matches.
                        var resolved = Path.GetFullPath(Environment.ExpandEnvironmentVariables(target!));
                        if (!resolved.Equals(expectedTarget, StringComparison.OrdinalIgnoreCase) &&
                            !resolved.Equals(expectedCmd, StringComparison.OrdinalIgnoreCase)) continue;
                        // ",0" picks the first icon in the file. Shortcuts already pointing there
                        // are left unsaved.
                        var expectedIcon = icon + ",0";
                        if (string.Equals((string?)link.IconLocation, expectedIcon, StringComparison.OrdinalIgnoreCase)) continue;
                        link.IconLocation = expectedIcon;
                        link.Save();
                        // Notifies the shell about this one shortcut file.
                        SHChangeNotify(0x00002000, 5, file, IntPtr.Zero);
                    }
                    catch (Exception exception) { complete = false; Program.WriteCrash(exception); }
                    finally { if (link != null) Marshal.FinalReleaseComObject(link); }
                }
            }
        }
        finally { if (shell != null) Marshal.FinalReleaseComObject(shell); }
        return complete;
    }
}
