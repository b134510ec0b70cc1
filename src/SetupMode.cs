namespace DeskHubSetup;

/// <summary>
/// What this run of the setup does: App chooses it from the command line and the payload,
/// MainWindow shows the matching pages.
/// </summary>
public enum SetupMode
{
    Install,
    Update,
    Uninstall,
}
