/*
 * Builds the dimension map that the recorder starts with from nine optional strings, setting a
 * dimension only when its string is neither null nor empty, so missing installation facts are left
 * out rather than stored blank.
 */
using Google.Play.Games.Metrics;

namespace Google.Play.Games.Service.Recorder.Impl;

internal static class SessionInvariantsCreator
{
    /// <summary>
    /// The session invariants that the recorder starts with: one dimension for each argument
    /// that has a value.
    /// </summary>
    public static SessionInvariants CreateInitialSessionInvariants(
        string? windowsId,
        string? userAppDataFolderDriveLetter,
        string? versionCode,
        string? releaseChannel,
        string? windowsVersion,
        string? installFolderType,
        string? installerParams,
        string? language,
        string? region)
    {
        var sessionInvariants = new SessionInvariants();
        // Writes into the map being built; each dimension is passed once below, so no entry
        // overwrites another.
        void Add(BattlestarDimensionCode dimension, string? value)
        {
            // For example, a null language and a windowsId of "windows-id-1" give a WindowsId
            // entry and no Language entry.
            if (!string.IsNullOrEmpty(value))
            {
                sessionInvariants[dimension] = value;
            }
        }

        Add(BattlestarDimensionCode.WindowsId, windowsId);
        Add(BattlestarDimensionCode.UserAppDataFolderDriveLetter, userAppDataFolderDriveLetter);
        Add(BattlestarDimensionCode.VersionCode, versionCode);
        Add(BattlestarDimensionCode.ReleaseChannel, releaseChannel);
        Add(BattlestarDimensionCode.WindowsVersion, windowsVersion);
        Add(BattlestarDimensionCode.InstallFolderType, installFolderType);
        Add(BattlestarDimensionCode.InstallerParams, installerParams);
        Add(BattlestarDimensionCode.Language, language);
        Add(BattlestarDimensionCode.Region, region);
        return sessionInvariants;
    }
}
