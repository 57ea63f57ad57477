namespace Google.Play.Games.Metrics;

/// <summary>The events that the recorder records.</summary>
public enum BattlestarEventCode
{
    Invalid = 0,
    ServiceStarted = 1,
    ServiceStartupDuration = 2,
    ApiCalled = 3,
    BytesDownloaded = 4,
    AccountSignedIn = 5
}

/// <summary>The dimensions of the session invariants.</summary>
public enum BattlestarDimensionCode
{
    WindowsId = 1,
    UserAppDataFolderDriveLetter = 2,
    VersionCode = 3,
    ReleaseChannel = 4,
    WindowsVersion = 5,
    InstallFolderType = 6,
    InstallerParams = 7,
    Language = 8,
    Region = 9
}
