using System.Collections;
using System.Linq;
using System.Resources;
using Xunit;

namespace DeskHubSetup.Tests;

public class AppTests
{
    [Fact]
    public void Themes_liegen_in_der_Exe_wo_ApplyTheme_sie_laedt()
    {
        using var stream = typeof(Installer).Assembly.GetManifestResourceStream("DeskHubSetup.g.resources");
        Assert.NotNull(stream);
        using var reader = new ResourceReader(stream!);
        var names = reader.Cast<DictionaryEntry>().Select(e => (string)e.Key).ToList();

        Assert.Contains("themes/colors.light.baml", names);
        Assert.Contains("themes/colors.dark.baml", names);
    }
}
