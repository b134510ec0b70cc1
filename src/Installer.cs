using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;

namespace DeskHubSetup;

/// <summary>
/// The installer logic: puts DeskHub on the machine (in the user folder, no administrator rights
/// needed), registers the app in Windows so that it also shows up under «installed apps» with the
/// right icon – and removes everything again.
/// </summary>
public static class Installer
{
    public const string AppName = "DeskHub";
    public const string Publisher = "PririVan";

    public const string ExeName = "DeskHub.exe";
    public const string UninstallerName = "Uninstall DeskHub.exe";

    /// <summary>
    /// Constant ID: renaming the app or its publisher would leave the old uninstall entry behind as an orphan.
    /// </summary>
    private const string KeyId = "7c1d9a52-3b6e-4f0a-9d84-5e2a1b6f3c10";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + KeyId;
    private const string LegacyAppKey = @"Software\" + KeyId;
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string FileListName = "install-files.txt";

    /// <summary>AppUserModelID of the app – set on its shortcuts.</summary>
    public const string AppUserModelId = "de.deskhub.desktop";

    private static int? _longestEntry;

    public static string Version
    {
        get
        {
            // Shown in the installed apps list – without the build metadata behind the +.
            var v = typeof(Installer).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // An informational version like "1.4.2+abc123" is shown as "1.4.2".
            if (!string.IsNullOrEmpty(v)) return v.Split('+')[0];
            var a = typeof(Installer).Assembly.GetName().Version!;
            return $"{a.Major}.{a.Minor}.{a.Build}";
        }
    }

    /// <summary>Path of this executable.</summary>
    public static string SelfPath => Assembly.GetExecutingAssembly().Location;

    /// <summary>Default target directory: `%LOCALAPPDATA%\Programs\DeskHub` – no administrator rights needed.</summary>
    public static string DefaultDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);

    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "deskhub");

    private static string StartMenuLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "DeskHub.lnk");

    private static string DesktopLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DeskHub.lnk");

    private static string? RegValue(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
        return key?.GetValue(name) as string;
    }

    /// <summary>
    /// The folder DeskHub is installed in for this user (from the uninstall entry), or null
    /// when it is not installed.
    /// </summary>
    public static string? InstalledDir
    {
        get
        {
            var dir = RegValue("InstallLocation");
            if (string.IsNullOrWhiteSpace(dir))
            {
                // Fallback: the quoted path at the start of UninstallString.
                var m = Regex.Match(RegValue("UninstallString") ?? "", "^\"([^\"]+)\"");
                // For "C:\Apps\DeskHub\Uninstall DeskHub.exe" --uninstall this yields
                // C:\Apps\DeskHub; an unquoted string yields null.
                dir = m.Success ? Path.GetDirectoryName(m.Groups[1].Value) : null;
            }
            // A leftover entry whose folder no longer holds DeskHub.exe counts as not installed.
            return dir != null && File.Exists(Path.Combine(dir, ExeName)) ? dir : null;
        }
    }

    /// <summary>DeskHub was installed by an old setup (no `--uninstall` in UninstallString).</summary>
    public static bool IsLegacyInstall =>
        InstalledDir != null && (RegValue("UninstallString") ?? "").IndexOf("--uninstall", StringComparison.OrdinalIgnoreCase) < 0;

    public static string? InstalledVersion => RegValue("DisplayVersion");

    public static bool DesktopLinkExists => File.Exists(DesktopLink);

    /// <summary>Is a running DeskHub based in this installation (or a previous one) to be closed first?</summary>
    public static bool IsRunning(string dir) => AnyAppProcess(dir, InstalledDir);

    public static string LicenseText
    {
        get
        {
            using var stream = typeof(Installer).Assembly.GetManifestResourceStream("LICENSE.txt");
            // Without the embedded resource the licence text is empty rather than an exception.
            if (stream == null) return "";
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd().Trim();
        }
    }

    public static void Install(string dir, bool desktopLink, System.IProgress<(double fraction, string status)> progress, bool waitForExit = false)
    {
        // Checked before anything is closed or deleted, so a refused install leaves the machine
        // untouched.
        if (!Environment.Is64BitOperatingSystem)
            throw new System.InvalidOperationException("DeskHub benötigt ein 64-Bit-Windows (Windows 10 oder 11).");
        // Must be read before the uninstall key is rewritten below, which would replace it with
        // the new folder.
        var previous = InstalledDir;                       // another folder than chosen this time?
        progress.Report((0.02, "DeskHub wird beendet …"));
        // Processes from both the new and the previous folder are closed; with waitForExit the app
        // gets 20 s to quit on its own before being killed.
        CloseRunningApp(waitForExit ? 20000 : 0, dir, previous);

        using var zip = Payload.OpenArchive();
        var files = TopLevelNames(zip);

        progress.Report((0.05, "Alte Version wird entfernt …"));
        Directory.CreateDirectory(dir);
        // Clears the names from the old install list and from the new payload, so files a newer
        // version dropped do not linger.
        RemoveAppFiles(dir, files);
        if (previous != null && !SamePath(previous, dir))
        {
            // Switched folders: take the old installation (and its nested uninstaller) along.
            var oldExe = Path.Combine(previous, ExeName);
            DeleteIfPointsTo(StartMenuLink, oldExe);
            DeleteIfPointsTo(DesktopLink, oldExe);
            RemoveAppFiles(previous, files);
            // Non-recursive: the old folder only goes when nothing foreign is left in it.
            try { Directory.Delete(previous); } catch { }
        }

        // Extraction fills 0.08 to 0.88 of the bar; half the bytes written reports 0.48.
        Extract(zip, dir, p => progress.Report((0.08 + p * 0.80, "Dateien werden kopiert …")));

        progress.Report((0.90, "Deinstallationsprogramm wird angelegt …"));
        var exe = Path.Combine(dir, ExeName);
        var uninstaller = Path.Combine(dir, UninstallerName);
        if (!SamePath(SelfPath, uninstaller)) // inside an installed copy = maintenance run, the uninstaller stays
        {
            MoveAside(uninstaller);            // left over from an older version?
            CopyStub(uninstaller);
        }
        // Records the payload's top-level names plus the uninstaller and the list itself; later
        // updates and the uninstall remove exactly these.
        File.WriteAllLines(Path.Combine(dir, FileListName), files.Concat(new[] { UninstallerName, FileListName }));

        progress.Report((0.94, "Verknüpfungen werden angelegt …"));
        Shortcut.Create(StartMenuLink, exe, "DeskHub Mitarbeiter-Client", AppUserModelId);
        if (desktopLink) Shortcut.Create(DesktopLink, exe, "DeskHub Mitarbeiter-Client", AppUserModelId);
        else DeleteIfPointsTo(DesktopLink, exe); // an update may switch it off – then the leftover link goes too

        progress.Report((0.97, "Windows wird eingerichtet …"));
        // The whole key is dropped first, so values written by older setups do not survive in the
        // new entry.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(LegacyAppKey, false);
        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            // Measured after extraction and the stub copy, so the uninstaller counts too; 300 MB
            // gives 307200 KB.
            var kb = DirSize(dir) / 1024;
            key!.SetValue("DisplayName", AppName);
            key.SetValue("DisplayVersion", Version);
            key.SetValue("Publisher", Publisher);
            key.SetValue("DisplayIcon", exe + ",0");
            key.SetValue("InstallLocation", dir);
            key.SetValue("UninstallString", $"\"{uninstaller}\" --uninstall");           // menu/right-click «Uninstall»
            key.SetValue("QuietUninstallString", $"\"{uninstaller}\" --uninstall /S");   // silent uninstall for tools
            key.SetValue("URLInfoAbout", "https://github.com/");
            key.SetValue("InstallDate", System.DateTime.Now.ToString("yyyyMMdd"));
            // EstimatedSize is a DWORD, so the value is clamped to int.MaxValue.
            key.SetValue("EstimatedSize", (int)System.Math.Min(int.MaxValue, kb), RegistryValueKind.DWord);
            // NoModify and NoRepair hide those buttons in the installed-apps list; only uninstall
            // is offered.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }

        progress.Report((0.98, "Installation wird abgeschlossen …"));
        // Runs last, after registration, so a hanging warm-up cannot leave a half-registered
        // install; it may hold the bar at 0.98 for up to 30 s.
        Vorwaermen(exe);
        progress.Report((1.0, "Fertig"));
    }

    /// <summary>
    /// Starts DeskHub once in the background with `--prewarm` (at most 30 s) while the
    /// installation is still running.
    /// </summary>
    private static void Vorwaermen(string exe)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, "--prewarm")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(exe),
            };
            using var p = Process.Start(psi);
            // A warm-up still running after 30 s is killed; its outcome never fails the install.
            if (p != null && !p.WaitForExit(30000))
                try { p.Kill(); } catch { }
        }
        catch { /* warm-up is optional */ }
    }

    /// <summary>
    /// "resources/app.asar" and "resources\locales" both give "resources"; empty names are dropped
    /// and duplicates merged case-insensitively.
    /// </summary>
    private static List<string> TopLevelNames(ZipArchive zip)
        => zip.Entries.Select(e => e.FullName.Replace('\\', '/').Split('/')[0])
                      .Where(n => n.Length > 0).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();

    private static void Extract(ZipArchive zip, string dir, Action<double> report)
    {
        // The trailing backslash keeps a sibling such as C:\Apps\DeskHub2 from passing as inside
        // C:\Apps\DeskHub.
        var root = Path.GetFullPath(dir).TrimEnd('\\') + @"\";
        // At least 1, so an empty archive does not divide by zero.
        var total = System.Math.Max(1L, zip.Entries.Sum(e => e.Length));
        long done = 0;
        var buffer = new byte[1 << 20];
        // Progress is reported at most once per whole percent.
        int lastPercent = -1;

        foreach (var entry in zip.Entries)
        {
            var target = Path.GetFullPath(Path.Combine(dir, entry.FullName));
            if (!target.StartsWith(root, System.StringComparison.OrdinalIgnoreCase)) continue; // zip-slip check

            // Each file retries on its own – a retry of the whole step would restart the copy.
            if (entry.Name.Length == 0) { Directory.CreateDirectory(target); continue; } // directory entry

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Snapshot so a retried attempt rewinds the progress instead of counting the bytes
            // twice.
            var doneBefore = done;
            Retry(target, () =>
            {
                done = doneBefore;                // an aborted attempt leaves a half file behind – start anew
                MoveAside(target);
                using var input = entry.Open();
                using var output = File.Create(target);
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    done += read;
                    // For 512 MB written of 1 GB this is 50.
                    var percent = (int)(done * 100 / total);
                    if (percent != lastPercent) { lastPercent = percent; report(System.Math.Min(1.0, (double)done / total)); }
                }
            });
        }
        // Reports completion even when entries were skipped or the archive was empty.
        report(1.0);
    }

    /// <summary>
    /// Writes only the stub part of this executable (without the embedded app) as the uninstaller.
    /// </summary>
    private static void CopyStub(string path)
    {
        // Copies the first StubLength bytes of this executable; a shorter file simply ends the
        // copy early.
        using var input = File.OpenRead(SelfPath);
        using var output = File.Create(path);
        var buffer = new byte[81920];
        var left = Payload.StubLength;
        while (left > 0)
        {
            var read = input.Read(buffer, 0, (int)System.Math.Min(buffer.Length, left));
            if (read <= 0) break;
            output.Write(buffer, 0, read);
            left -= read;
        }
    }

    // ---------------------------------------------------------------- uninstaller / maintenance run

    /// <summary>
    /// Removes DeskHub: shortcuts, registry, autostart entry, files. The profile folder
    /// (sign-in, settings, cache) only goes with it if chosen – it lands in the RECYCLE BIN then.
    /// </summary>
    public static void Uninstall(bool removeData, System.IProgress<(double fraction, string status)> progress)
    {
        var dir = InstalledDir;
        // Empty when not installed; DeleteIfPointsTo and RemoveAutostart then return at once and
        // touch no shortcut or Run value.
        var exe = dir == null ? "" : Path.Combine(dir, ExeName);
        progress.Report((0.10, "DeskHub wird beendet …"));
        // No grace period here: running instances are killed at once.
        CloseRunningApp(0, dir);

        progress.Report((0.30, "Verknüpfungen werden entfernt …"));
        DeleteIfPointsTo(StartMenuLink, exe);
        DeleteIfPointsTo(DesktopLink, exe);

        progress.Report((0.45, "Windows-Einträge werden entfernt …"));
        RemoveAutostart(exe);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(LegacyAppKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\AppUserModelId\" + AppUserModelId, false);

        if (removeData && Directory.Exists(DataDir))
        {
            progress.Report((0.6, "Anmeldung und Einstellungen werden in den Papierkorb gelegt …"));
            try { FileSystem.DeleteDirectory(DataDir, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin); }
            catch { /* not critical – simply stays behind */ }
        }

        progress.Report((0.8, "Dateien werden entfernt …"));
        // Without an install folder there are no files to remove.
        if (dir == null) { progress.Report((1.0, "Fertig")); return; }
        // Null extras: only the listed names plus the uninstaller and the list are removed.
        RemoveAppFiles(dir, null);

        var self = SelfPath;
        // A running executable cannot delete itself, so cleanup is handed to cmd.
        if (IsUnder(self, dir))
        {
            // cannot delete its own EXE – hand over to a detached helper that waits for this process to end
            var helper = new ProcessStartInfo("cmd.exe",
                "/c ping 127.0.0.1 -n 3 > nul & del /f /q \"%UNINSTALL_SELF%\" & del /f /q \"%UNINSTALL_OLD%\" & rmdir \"%UNINSTALL_DIR%\"")
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden };
            // The paths reach cmd as environment variables, expanded inside its quotes.
            helper.EnvironmentVariables["UNINSTALL_SELF"] = self;
            // Also removes the renamed .old leftovers; rmdir without /s only takes the folder once
            // it is empty.
            helper.EnvironmentVariables["UNINSTALL_OLD"] = Path.Combine(dir, "*.old");
            helper.EnvironmentVariables["UNINSTALL_DIR"] = dir;
            Process.Start(helper);
        }
        else
        {
            TryDelete(Path.Combine(dir, UninstallerName));
            try { Directory.Delete(dir); } catch { /* empty now or files in use */ }
        }
        progress.Report((1.0, "Fertig"));
    }

    private static void RemoveAutostart(string exe)
    {
        if (exe.Length == 0) return;
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
        if (key == null) return;
        foreach (var name in key.GetValueNames())
            if (key.GetValue(name) is string value && value.IndexOf(exe, StringComparison.OrdinalIgnoreCase) >= 0)
                key.DeleteValue(name, false);
    }

    /// <summary>Removes the app files named by the install list and the setup's leftovers.</summary>
    private static void RemoveAppFiles(string dir, IEnumerable<string>? extraNames)
    {
        if (!Directory.Exists(dir)) return;
        // .old leftovers go first, so they cannot block the folder removal.
        CleanupOldFiles(dir);
        var listFile = Path.Combine(dir, FileListName);
        var app = File.Exists(listFile)
            ? File.ReadAllLines(listFile).Where(l => l.Trim().Length > 0).ToList()
            : new List<string>();
        foreach (var entry in app.Concat(extraNames ?? System.Array.Empty<string>()).Concat(new[] { UninstallerName, FileListName }).Distinct(System.StringComparer.OrdinalIgnoreCase))
        {
            // only plain top-level names – safety against a manipulated list
            if (entry.IndexOfAny(new[] { '\\', '/', ':' }) >= 0 || entry is "." or "..") continue;
            var path = Path.Combine(dir, entry);
            // The running setup itself is skipped; the uninstall hands it to the helper.
            if (SamePath(path, SelfPath)) continue;
            if (Directory.Exists(path))
            {
                // remove directories only when we know we put them there
                bool ours = app.Contains(entry, System.StringComparer.OrdinalIgnoreCase)
                         || (entry.Equals("resources", System.StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(path, "app.asar")))
                         || (entry.Equals("locales", System.StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(path, "en-US.pak")));
                // Folders not in the list count as ours only with the marker files
                // resources\app.asar or locales\en-US.pak.
                if (ours) Retry(path, () => Directory.Delete(path, true));
            }
            else if (File.Exists(path))
            {
                // Any top-level file with a matching name is removed, or renamed aside when
                // locked.
                Retry(path, () => MoveAside(path));
            }
        }
    }

    /// <summary>Longest file inside the setup – an install path must not exceed limit minus the space needed by this.</summary>
    public static int MaxDirLength
    {
        get
        {
            if (_longestEntry == null)
            {
                try
                {
                    using var zip = Payload.OpenArchive();
                    // Cached after the first read; an empty or unreadable archive gives 0, so the
                    // limit is 258.
                    _longestEntry = zip.Entries.Count == 0 ? 0 : zip.Entries.Max(e => e.FullName.Length);
                }
                catch { _longestEntry = 0; }
            }
            // With a longest entry of 60 characters the folder may have at most 198.
            return 258 - _longestEntry.Value; // Windows MAX_PATH (260) incl. terminator and one reserve
        }
    }

    /// <summary>
    /// Runs an action, waiting out short locks between attempts. Anything else gets a message
    /// that names the cause and the way out.
    /// </summary>
    private static void Retry(string path, Action action)
    {
        // At most 10 attempts, 500 ms apart, so a lock is waited out for about 4.5 s.
        for (int attempt = 1; ; attempt++)
        {
            try { action(); return; }
            catch (PathTooLongException ex)
            {
                // Not retried: a path too long stays too long.
                throw new IOException($"Der Installationsordner ist zu lang. Bitte einen kürzeren Ordner wählen (höchstens {MaxDirLength} Zeichen).", ex);
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 10)
            { System.Threading.Thread.Sleep(500); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new IOException($"„{System.IO.Path.GetFileName(path)}“ wird noch verwendet. Bitte DeskHub beenden (auch das Symbol im Infobereich neben der Uhr) und erneut versuchen.", ex);
            }
        }
    }

    /// <summary>Frees a path by any means – plain delete or renaming a file that is still running.</summary>
    private static void MoveAside(string path)
    {
        // A missing file needs nothing; a locked one becomes <name>.<guid>.old, which
        // CleanupOldFiles removes on a later run.
        if (!File.Exists(path)) return;
        // a running file cannot be deleted, but it can be renamed
        try { File.Delete(path); }
        catch { File.Move(path, $"{path}.{System.Guid.NewGuid():N}.old"); }
    }

    /// <summary>Removes the `.old` leftovers of previous runs.</summary>
    private static void CleanupOldFiles(string dir)
    {
        if (!Directory.Exists(dir)) return;
        // Recursive; files still locked stay for the next run.
        foreach (var old in Directory.GetFiles(dir, "*.old", System.IO.SearchOption.AllDirectories))
        {
            try { File.Delete(old); } catch { }
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>Removes a shortcut only if it really points to DeskHub – never someone else's entry with the same name.</summary>
    private static void DeleteIfPointsTo(string link, string target)
    {
        if (!File.Exists(link) || target.Length == 0) return;
        // A link whose target cannot be read is treated as foreign and kept.
        if (!SamePath(Shortcut.Target(link) ?? "", target)) return;
        // the delete may fail at first – retry briefly
        for (int attempt = 0; attempt < 10 && File.Exists(link); attempt++)
        {
            // Up to 10 tries 300 ms apart, then the link is left without error.
            try { File.Delete(link); }
            catch { System.Threading.Thread.Sleep(300); }
        }
    }

    /// <summary>
    /// DeskHub processes running from one of the given install folders – copies from
    /// other locations are left alone.
    /// </summary>
    private static IEnumerable<System.Diagnostics.Process> AppProcesses(params string?[] dirs)
    {
        // Null or empty folders are ignored; with none, no process matches.
        var roots = dirs.Where(d => !string.IsNullOrEmpty(d)).Select(d => d!).ToList();
        if (roots.Count == 0) yield break;
        foreach (var p in Process.GetProcessesByName(AppName))
        {
            string? file = null;
            // Processes whose path cannot be read are never selected, so never killed.
            try { file = p.MainModule?.FileName; } catch { /* access denied / gone */ }
            if (file != null && roots.Any(r => IsUnder(file, r))) yield return p;
            else p.Dispose();
        }
    }

    /// <summary>Is a DeskHub running from one of the given folders? The processes found are released again.</summary>
    private static bool AnyAppProcess(params string?[] dirs)
    {
        var found = AppProcesses(dirs).ToList();
        found.ForEach(p => p.Dispose());
        return found.Count > 0;
    }

    /// <summary>
    /// Closes a running DeskHub – first waits for it to exit on its own, then forces it.
    /// Instances from other install locations are untouched.
    /// </summary>
    private static void CloseRunningApp(int waitMs, params string?[] dirs)
    {
        var until = System.DateTime.Now.AddMilliseconds(waitMs);
        // With waitMs 0 there is no polling, only the forced close below.
        while (waitMs > 0 && System.DateTime.Now < until && AnyAppProcess(dirs))
            System.Threading.Thread.Sleep(300);
        // Snapshot first: the enumeration is lazy and would rescan while processes exit.
        foreach (var p in AppProcesses(dirs).ToList())
        {
            try { p.Kill(); p.WaitForExit(10000); }
            catch { /* gone by itself, access denied */ }
            p.Dispose();
        }
    }

    private static bool SamePath(string a, string b)
    {
        try
        {
            // Trailing backslashes are ignored, so C:\X\ equals C:\X; an invalid path compares
            // unequal.
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
                System.StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static bool IsUnder(string path, string dir)
        => Path.GetFullPath(path).StartsWith(Path.GetFullPath(dir).TrimEnd('\\') + @"\", System.StringComparison.OrdinalIgnoreCase);

    private static long DirSize(string dir)
    {
        long size = 0;
        try
        {
            // Unreadable files or folders add nothing instead of failing.
            foreach (var f in Directory.EnumerateFiles(dir, "*", System.IO.SearchOption.AllDirectories))
                try { size += new FileInfo(f).Length; } catch { }
        }
        catch { }
        return size;
    }

    /// <summary>Size of the user profile on disk (0 when there is none).</summary>
    public static long DataSize() => Directory.Exists(DataDir) ? DirSize(DataDir) : 0;

    public static string FormatSize(long bytes)
        => bytes >= 1L << 30 ? $"{bytes / 1024.0 / 1024 / 1024:0.##} GB"
         : bytes >= 1L << 20 ? $"{bytes / 1024.0 / 1024:0.#} MB"
         : $"{System.Math.Max(1L, bytes / 1024)} KB";
}
