using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Play.Games.Metrics;

namespace Google.Play.Games.Service.Recorder.API;

/// <summary>Creates the state of the native recorder.</summary>
public interface IRecorderFactory
{
    RecorderState CreateRecorderState();
}

/// <summary>The recorder of the program and of each signed-in account.</summary>
public interface IRecorderModule
{
    /// <summary>The recorder state, once it is created.</summary>
    Scoped<IRecorderState> RecorderState { get; }

    /// <summary>Records for the whole program, with the preferred account's token if any.
    /// </summary>
    IRecorderLogger GlobalRecorderLogger { get; }

    /// <summary>Records for <paramref name="account"/>, with its token once it is signed in.
    /// </summary>
    IRecorderLogger GetAccountRecorderLogger(IAccountController account);

    /// <summary>Makes the global logger record through the logger of
    /// <paramref name="account"/>.</summary>
    void SetGlobalRecorderAccountPreference(IAccountController? account);

    /// <summary>Flushes every logger and disposes the recorder state.</summary>
    void ShutDownRecorder(IScopeInvalidationReason reason);
}
