/*
 * Persisted preferences: download folder, first-run flags, and time of the last update check.
 */
namespace BrinoTra.Windows;

public sealed class AppSettings
{
    public string TargetFolder { get; set; } = "";
    public bool HasConfirmedTargetFolder { get; set; }
    public bool StartupChoiceInitialized { get; set; }
    public DateTimeOffset? LastUpdateCheck { get; set; }
}
