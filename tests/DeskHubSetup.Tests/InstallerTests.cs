using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace DeskHubSetup.Tests;

/// <summary>Under Mono the registry is backed by files; each test removes what it wrote.</summary>
public class InstallerTests
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\7c1d9a52-3b6e-4f0a-9d84-5e2a1b6f3c10";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static string NewFolder()
        => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Writes the uninstall entry afresh; a null InstallLocation is left out.</summary>
    private static void SetEntry(string? installLocation, string uninstallString)
    {
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
        if (installLocation != null) key.SetValue("InstallLocation", installLocation);
        key.SetValue("UninstallString", uninstallString);
    }

    private sealed class LastProgress : IProgress<(double fraction, string status)>
    {
        public (double fraction, string status) Last;
        public void Report((double fraction, string status) value) => Last = value;
    }

    [Fact]
    public void Uninstall_entfernt_nur_was_DeskHub_gehoert()
    {
        // The folder and entry as Install leaves them, plus a file of the user's own.
        var dir = NewFolder();
        var exe = Path.Combine(dir, Installer.ExeName);
        var uninstaller = Path.Combine(dir, Installer.UninstallerName);
        Directory.CreateDirectory(Path.Combine(dir, "resources"));
        foreach (var file in new[] { exe, uninstaller, Path.Combine(dir, "ffmpeg.dll"), Path.Combine(dir, "resources", "app.asar"), Path.Combine(dir, "notizen.txt") })
            File.WriteAllText(file, "");
        File.WriteAllLines(Path.Combine(dir, "install-files.txt"), new[] { Installer.ExeName, "resources", "ffmpeg.dll", Installer.UninstallerName, "install-files.txt" });
        SetEntry(dir, $"\"{uninstaller}\" --uninstall");
        using (var run = Registry.CurrentUser.CreateSubKey(RunKey)!)
        {
            run.SetValue("DeskHubTest", $"\"{exe}\" --hidden");
            run.SetValue("AndereAppTest", "/opt/andere/app");
        }
        try
        {
            var progress = new LastProgress();
            Installer.Uninstall(false, progress);

            Assert.Equal(new[] { "notizen.txt" }, Directory.GetFileSystemEntries(dir).Select(Path.GetFileName));
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey)!)
            {
                Assert.Null(run.GetValue("DeskHubTest"));
                Assert.Equal("/opt/andere/app", run.GetValue("AndereAppTest"));
            }
            Assert.Equal((1.0, "Fertig"), progress.Last);
        }
        finally
        {
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey, true)!)
            {
                run.DeleteValue("DeskHubTest", false);
                run.DeleteValue("AndereAppTest", false);
            }
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void InstalledDir_und_IsLegacyInstall_lesen_den_Uninstall_Eintrag()
    {
        var dir = NewFolder();
        var exe = Path.Combine(dir, Installer.ExeName);
        File.WriteAllText(exe, "");
        var uninstaller = $"\"{Path.Combine(dir, Installer.UninstallerName)}\"";
        try
        {
            // InstallLocation wins over the path in UninstallString.
            SetEntry(dir, "\"/anderswo/Uninstall DeskHub.exe\" --uninstall");
            Assert.Equal(dir, Installer.InstalledDir);
            Assert.False(Installer.IsLegacyInstall);

            // An old setup: no InstallLocation, no --uninstall.
            SetEntry(null, uninstaller);
            Assert.Equal(dir, Installer.InstalledDir);
            Assert.True(Installer.IsLegacyInstall);

            // A leftover entry whose folder has no DeskHub.exe.
            File.Delete(exe);
            Assert.Null(Installer.InstalledDir);
            Assert.False(Installer.IsLegacyInstall);
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void FormatSize_waehlt_KB_MB_oder_GB()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal("1 KB", Installer.FormatSize(100));
            Assert.Equal("500 KB", Installer.FormatSize(500 * 1024));
            Assert.Equal("1,5 MB", Installer.FormatSize(3L << 19));
            Assert.Equal("2,25 GB", Installer.FormatSize(9L << 28));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void LicenseText_ist_eingebettet_mit_dem_Titel_zuerst()
    {
        Assert.Equal("Lizenzvereinbarung für DeskHub", Installer.LicenseText.Split('\n')[0].Trim());
    }
}
