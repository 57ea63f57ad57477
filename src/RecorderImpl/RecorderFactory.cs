/*
 * Builds the initial recorder state from environment settings and the user's culture.
 * CreateRecorderState passes RecorderState.Create the library directory, the log source, a client
 * info record and a dictionary of session invariants, reading every value again on each call.
 */
using System.Collections.Generic;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Util;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;

namespace Google.Play.Games.Service.Recorder.Impl;

using SessionInvariants = IReadOnlyDictionary<BattlestarDimensionCode, string>;

public class RecorderFactory : IRecorderFactory
{
    private readonly IBattlestarEnvironment _battlestarEnvironment;
    private readonly ICultureProvider _cultureProvider;

    public RecorderFactory(
        IBattlestarEnvironment battlestarEnvironment,
        ICultureProvider cultureProvider)
    {
        _battlestarEnvironment = battlestarEnvironment.RequireNotNull();
        _cultureProvider = cultureProvider.RequireNotNull();
    }

    RecorderState IRecorderFactory.CreateRecorderState()
    {
        // A missing log source becomes its type's default value and a missing version code becomes
        // an empty string in the client info, while the session invariants receive the version
        // code unchanged, which may be null.
        return RecorderState.Create(
            _battlestarEnvironment.RecorderDelegateLibDllDir,
            _battlestarEnvironment.RecorderLogSource.GetValueOrDefault(),
            new BattlestarClientInfo()
            {
                BuildVersion = _battlestarEnvironment.VersionCode ?? "",
                BattlestarClientType = BattlestarClientInfo.Types.BattlestarClientType.PgsWindowsApp
            },
            SessionInvariantsCreator.CreateInitialSessionInvariants(
                _battlestarEnvironment.RecorderBattlestarWindowsId,
                _battlestarEnvironment.UserAppDataFolderDriveLetter,
                _battlestarEnvironment.VersionCode,
                _battlestarEnvironment.ReleaseChannel,
                _battlestarEnvironment.WindowsVersion,
                _battlestarEnvironment.InstallFolderType,
                _battlestarEnvironment.BattlestarInstallerParams,
                _cultureProvider.GetLanguage(),
                _cultureProvider.GetRegion()));
    }
}
