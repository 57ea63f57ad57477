using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Observables;

namespace Google.Play.Games.Metrics;

/// <summary>The state of the recorder that all of its loggers share.</summary>
public interface IRecorderState : IDisposable
{
    SessionInvariants GetSessionInvariants();

    /// <summary>Adds the dimensions given, overwriting those already there.</summary>
    void MergeSessionInvariants(SessionInvariants sessionInvariants);

    GlobalState GetGlobalState();

    /// <summary>The merged global state, then each merge.</summary>
    AsyncStateChangeEnumerable<GlobalState> LatestMergedGlobalStateAsync(CancellationToken ct);

    /// <summary>Adds the values given, overwriting those already there.</summary>
    void MergeGlobalState(GlobalState globalState);

    void SetZwiebackCookie(string cookie);

    void SetExperimentToken(int key, byte[] experimentTokenByteArray);

    void ClearExperimentToken(int key);

    void AddTestCode(int testCode);

    List<int> GetTestCodes();

    RecorderLogger CreateRecorderLogger();
}

public interface IRecorderStateTestInterface
{
    /// <summary>Whether every upload so far is done; false once the state is disposed.
    /// </summary>
    Task<bool> WaitUntilIdleAsync();
}
