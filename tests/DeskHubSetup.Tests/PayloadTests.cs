using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Xunit;

namespace DeskHubSetup.Tests;

public class PayloadTests
{
    [Fact]
    public void Exe_allein_hat_kein_Payload()
    {
        Assert.False(Payload.Exists);
        Assert.Equal(new FileInfo(Installer.SelfPath).Length, Payload.StubLength);
    }

    [Fact]
    public void Setup_aus_Exe_und_Zip_traegt_die_App()
    {
        // As the README packages it: the built exe followed by the app's zip.
        var names = new[] { "DeskHub.exe", "resources/app.asar", "locales/en-US.pak" };
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var name in names)
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    writer.Write("Inhalt von " + name);
        var exe = File.ReadAllBytes(Installer.SelfPath);
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        var setup = Path.Combine(dir, "DeskHub-Setup.exe");
        File.WriteAllBytes(setup, exe.Concat(zip.ToArray()).ToArray());
        try
        {
            // A second copy of the assembly, whose Installer.SelfPath is the setup.
            var copy = Assembly.LoadFile(setup);
            object? Read(string type, string member) => copy.GetType("DeskHubSetup." + type)!.GetProperty(member)!.GetValue(null);

            Assert.Equal(setup, Read("Installer", "SelfPath"));
            Assert.True((bool)Read("Payload", "Exists")!);
            Assert.Equal((long)exe.Length, Read("Payload", "StubLength"));
            using (var archive = (ZipArchive)copy.GetType("DeskHubSetup.Payload")!.GetMethod("OpenArchive")!.Invoke(null, null)!)
            {
                Assert.Equal(names, archive.Entries.Select(e => e.FullName));
                using var reader = new StreamReader(archive.GetEntry("resources/app.asar")!.Open());
                Assert.Equal("Inhalt von resources/app.asar", reader.ReadToEnd());
            }
            Assert.Equal(258 - "resources/app.asar".Length, Read("Installer", "MaxDirLength"));
        }
        finally { Directory.Delete(dir, true); }
    }
}
