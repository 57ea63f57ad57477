namespace Google.Play.Games.Service.BattlestarEnvironment.API;

/// <summary>What the Windows installation tells of this program.</summary>
public interface IBattlestarEnvironment
{
    /// <summary>The folder of the native recorder library.</summary>
    string RecorderDelegateLibDllDir { get; }

    int? RecorderLogSource { get; }

    string? VersionCode { get; }

    string? RecorderBattlestarWindowsId { get; }

    string? UserAppDataFolderDriveLetter { get; }

    string? ReleaseChannel { get; }

    string? WindowsVersion { get; }

    string? InstallFolderType { get; }

    string? BattlestarInstallerParams { get; }
}
