using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace DeskHubSetup;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        bool has(string arg) => e.Args.Any(a => a.Equals(arg, System.StringComparison.OrdinalIgnoreCase));

        base.OnStartup(e);

        // Mode: `--uninstall` or run without the embedded app (the uninstaller stub) → uninstall.
        bool uninstall = has("--uninstall") || !Payload.Exists;
        bool silent    = has("/S");                           // unattended (uninstall tools)
        bool update    = has("--update");                     // seamless in-app update
        bool launch    = has("/launch");                     // re-open the app after the silent update
        // "/D=C:\Apps\DeskHub" gives C:\Apps\DeskHub; only the first such argument counts.
        string? dirArg = e.Args.FirstOrDefault(a => a.StartsWith("/D=", System.StringComparison.OrdinalIgnoreCase))?.Substring(3); // custom install folder

        // Single-instance: while a setup is already running, a further start simply exits.
        _single = new System.Threading.Mutex(true, "DeskHub-Setup", out bool first);
        // The mutex stays in a static field for the whole run and is released in OnExit.
        if (!first) { Shutdown(0); return; }

        if (silent)
        {
            // Unattended: no window; the exit code reports success (0) or failure (1).
            var progress = new System.Progress<(double fraction, string status)>(_ => { });
            try
            {
                if (uninstall)
                {
                    Installer.Uninstall(false, progress); // profile data stays
                }
                else
                {
                    // An explicit /D= wins, then the current install folder, then the default.
                    var dir = dirArg ?? Installer.InstalledDir ?? Installer.DefaultDir;
                    // A fresh install gets a desktop link; an update keeps one only if it already
                    // exists.
                    Installer.Install(dir, Installer.InstalledDir == null || Installer.DesktopLinkExists, progress, true);
                    if (launch) Process.Start(Path.Combine(dir, Installer.ExeName));
                }
                Shutdown(0);
            }
            catch (Exception ex)
            {
                // Leave the error behind in a log file in the temp folder.
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "DeskHub-Setup.log"),
                                         $"[{System.DateTime.Now}] {ex}"); } catch { }
                // Exit code 1 tells the calling script that setup failed.
                Shutdown(1);
            }
            return;
        }

        ApplyTheme();
        new MainWindow(uninstall
            ? SetupMode.Uninstall
            : update ? SetupMode.Update : SetupMode.Install).Show();
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // A second instance never owned the mutex, so the release throws there and is ignored.
        try { _single?.ReleaseMutex(); } catch { }
        base.OnExit(e);
    }

    private static System.Threading.Mutex? _single;

    /// <summary>Windows light/dark switch (`AppsUseLightTheme`) – both value sets live in Colors.*.xaml.</summary>
    private void ApplyTheme()
    {
        // A missing or non-DWORD value reads as -1, which counts as light.
        bool light = ReadDword(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme") != 0;
        // Replaces the first merged dictionary, so the colour dictionary must stay at index 0 in
        // App.xaml.
        Resources.MergedDictionaries[0] = new System.Windows.ResourceDictionary
        { Source = new System.Uri("pack://application:,,,/Themes/Colors." + (light ? "Light" : "Dark") + ".xaml") };
        if (!light) // dark: a lighter accent blue
        {
            var accent = System.Windows.Media.Color.FromRgb(0x4A, 0x86, 0xEA);
            Resources["AccentBrush"]            = new System.Windows.Media.SolidColorBrush(accent);
            Resources["AccentHoverBrush"]       = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x5E, 0x94, 0xEE));
            Resources["AccentSubtleBrush"]      = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(48, accent.R, accent.G, accent.B));
            Resources["AccentSubtleStrokeBrush"] = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(96, accent.R, accent.G, accent.B));
        }
    }

    private static int ReadDword(string key, string name)
    {
        try { using var k = Registry.CurrentUser.OpenSubKey(key); return k?.GetValue(name) is int v ? v : -1; }
        catch { return -1; }
    }
}
