// Stand-in for the environment of the game service, which reads the Windows installation
// (registry, install folder, version files). Here the program gives each value.
namespace Google.Play.Games.Service.BattlestarEnvironment.API;

public sealed class BattlestarEnvironment : IBattlestarEnvironment
{
    public required string RecorderDelegateLibDllDir { get; init; }

    public int? RecorderLogSource { get; init; }

    public string? VersionCode { get; init; }

    public string? RecorderBattlestarWindowsId { get; init; }

    public string? UserAppDataFolderDriveLetter { get; init; }

    public string? ReleaseChannel { get; init; }

    public string? WindowsVersion { get; init; }

    public string? InstallFolderType { get; init; }

    public string? BattlestarInstallerParams { get; init; }
}
