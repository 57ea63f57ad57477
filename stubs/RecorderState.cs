// Stand-in for the native recorder library (RecorderDelegateLib), which the game service loads
// from RecorderDelegateLibDllDir and which uploads the records to the logging server. It keeps
// the recorder's state as the library does, and "uploads" each record as one line of the text
// file uploads.txt in that folder, with the client info, the log source, the session invariants,
// the zwieback cookie, the experiment tokens and the auth token of the logger.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Observables;

namespace Google.Play.Games.Metrics;

public class RecorderState : IRecorderState, IRecorderStateTestInterface
{
    public const string UploadFileName = "uploads.txt";

    private readonly object _mutex = new();
    private readonly string _uploadFile;
    private readonly int _logSource;
    private readonly BattlestarClientInfo _clientInfo;
    private readonly SessionInvariants _sessionInvariants = new();
    private readonly MutableObservable<GlobalState> _globalState = new(new GlobalState());
    private readonly SortedDictionary<int, byte[]> _experimentTokens = new();
    private readonly List<int> _testCodes = new();
    private string _zwiebackCookie = "";
    private bool _disposed;

    protected RecorderState(
        string dllDir,
        int logSource,
        BattlestarClientInfo clientInfo,
        SessionInvariants sessionInvariants)
    {
        _uploadFile = Path.Combine(Require.NotEmpty(dllDir), UploadFileName);
        _logSource = logSource;
        _clientInfo = Require.NotNull(clientInfo);
        MergeSessionInvariants(sessionInvariants);
    }

    public static RecorderState Create(
        string dllDir,
        int logSource,
        BattlestarClientInfo clientInfo,
        SessionInvariants sessionInvariants)
    {
        return new RecorderState(dllDir, logSource, clientInfo, sessionInvariants);
    }

    public SessionInvariants GetSessionInvariants()
    {
        using (Lock.On(_mutex))
        {
            var copy = new SessionInvariants();
            foreach (var (dimension, value) in _sessionInvariants)
            {
                copy[dimension] = value;
            }

            return copy;
        }
    }

    public void MergeSessionInvariants(SessionInvariants sessionInvariants)
    {
        using (Lock.On(_mutex))
        {
            foreach (var (dimension, value) in sessionInvariants)
            {
                _sessionInvariants[dimension] = value;
            }
        }
    }

    public GlobalState GetGlobalState() => _globalState.GetCurrentState();

    public AsyncStateChangeEnumerable<GlobalState> LatestMergedGlobalStateAsync(
        CancellationToken ct)
    {
        return _globalState.AsStateObservable.AllChangesAsync(ct);
    }

    public void MergeGlobalState(GlobalState globalState)
    {
        using (Lock.On(_mutex))
        {
            var merged = new GlobalState();
            foreach (var (name, value) in _globalState.GetCurrentState().Concat(globalState))
            {
                merged[name] = value;
            }

            _globalState.Commit(merged);
        }
    }

    public void SetZwiebackCookie(string cookie)
    {
        using (Lock.On(_mutex))
        {
            _zwiebackCookie = cookie;
        }
    }

    public void SetExperimentToken(int key, byte[] experimentTokenByteArray)
    {
        using (Lock.On(_mutex))
        {
            _experimentTokens[key] = experimentTokenByteArray;
        }
    }

    public void ClearExperimentToken(int key)
    {
        using (Lock.On(_mutex))
        {
            _experimentTokens.Remove(key);
        }
    }

    public void AddTestCode(int testCode)
    {
        using (Lock.On(_mutex))
        {
            _testCodes.Add(testCode);
        }
    }

    public List<int> GetTestCodes()
    {
        using (Lock.On(_mutex))
        {
            return _testCodes.ToList();
        }
    }

    public virtual RecorderLogger CreateRecorderLogger() => new RecorderLogger(this);

    /// <summary>Every upload is written at once, so the state is idle until it is disposed.
    /// </summary>
    public Task<bool> WaitUntilIdleAsync()
    {
        using (Lock.On(_mutex))
        {
            return Task.FromResult(!_disposed);
        }
    }

    /// <summary>Uploads <paramref name="record"/> with the state of the recorder.</summary>
    internal void Upload(string record, string authToken)
    {
        using (Lock.On(_mutex))
        {
            string invariants = string.Join(",", _sessionInvariants.Select(i => $"{i.Key}={i.Value}"));
            string experiments = string.Join(",",
                _experimentTokens.Select(e => $"{e.Key}={Convert.ToBase64String(e.Value)}"));
            File.AppendAllText(_uploadFile,
                $"{record} token={(authToken == "" ? "<none>" : authToken)} client={_clientInfo}" +
                $" source={_logSource} invariants={{{invariants}}} cookie={_zwiebackCookie}" +
                $" experiments={{{experiments}}}\n");
        }
    }

    public void Dispose()
    {
        using (Lock.On(_mutex))
        {
            _disposed = true;
        }
    }
}
