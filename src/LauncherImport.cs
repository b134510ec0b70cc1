/*
 * Bundles a launcher's name, path, count and unit into a read-only object set once by its
 * constructor, beside static Detect and WritePending methods that work on lists of them.
 */
using System.Collections.Generic;

namespace DeskHubSetup;

public sealed class FoundLauncher
{
    public FoundLauncher(string name, string path, int count, string unit)
    {
        Name = name;
        Path = path;
        Count = count;
        Unit = unit;
    }

    public string Name { get; }
    public string Path { get; }
    public int Count { get; }
    public string Unit { get; }
}

public static class LauncherImport
{
    /// <summary>
    /// Each call returns a new, empty list.
    /// </summary>
    public static List<FoundLauncher> Detect() => new List<FoundLauncher>();

    public static void WritePending(List<FoundLauncher> selected)
    {
    }
}
