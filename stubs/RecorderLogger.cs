// Stand-in for a logger of the native recorder library (see RecorderState.cs). It uploads each
// event at once, and counts high-frequency events and sums summarized metrics, which it uploads
// when it is disposed, as the library does.
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Hpe.Utils;
using Google.Play.Games.Observables;

namespace Google.Play.Games.Metrics;

public class RecorderLogger : IRecorderLogger, IDisposable
{
    private readonly RecorderState? _state;
    private readonly object _mutex = new();
    private readonly MutableObservable<string> _authToken = new("");
    private readonly SortedDictionary<string, long> _highFrequencyCounts = new();
    private readonly SortedDictionary<BattlestarEventCode, long> _sums = new();
    private readonly SortedDictionary<BattlestarEventCode, RecordDetails> _mergedDetails = new();
    private bool _disposed;

    /// <summary>A logger that uploads nothing.</summary>
    protected RecorderLogger()
    {
    }

    internal RecorderLogger(RecorderState state)
    {
        _state = state;
    }

    public virtual IStateObservable<string> RecorderAuthToken => _authToken.AsStateObservable;

    public virtual void SetAuthToken(string authToken) => _authToken.Commit(authToken);

    public virtual void LogInstantEvent(
        BattlestarEventCode eventCode, RecordDetails? recordDetails = null)
    {
        Upload($"instant {eventCode} {Format(recordDetails)}");
    }

    public virtual void LogDurationEvent(BattlestarEventCode eventCode, long durationMillis)
    {
        Upload($"duration {eventCode} {durationMillis}ms");
    }

    public virtual void IncrementHighFrequencyEvent(BattlestarEventCode eventCode)
    {
        Count($"{eventCode}");
    }

    public virtual void IncrementHighFrequencyEventWithDescriptor(
        BattlestarEventCode eventCode, long descriptorValue)
    {
        Count($"{eventCode} descriptor={descriptorValue}");
    }

    /// <returns>false once the logger is disposed</returns>
    public virtual bool MergeSummarizedMetric(
        BattlestarEventCode eventCode, RecordDetails recordDetails)
    {
        using (Lock.On(_mutex))
        {
            if (_disposed)
            {
                return false;
            }

            if (!_mergedDetails.TryGetValue(eventCode, out RecordDetails? merged))
            {
                _mergedDetails[eventCode] = merged = new RecordDetails();
            }

            foreach (var (name, value) in recordDetails)
            {
                merged[name] = merged.GetValueOrDefault(name) + value;
            }

            return true;
        }
    }

    public virtual void IncrementSummarizedMetric(
        BattlestarEventCode eventCode, long metricValue, RecordDetails? recordDetails = null)
    {
        using (Lock.On(_mutex))
        {
            _sums[eventCode] = _sums.GetValueOrDefault(eventCode) + metricValue;
        }

        if (recordDetails != null)
        {
            MergeSummarizedMetric(eventCode, recordDetails);
        }
    }

    /// <summary>Uploads the counts and the summarized metrics.</summary>
    public virtual void Dispose()
    {
        using (Lock.On(_mutex))
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            foreach (var (name, count) in _highFrequencyCounts)
            {
                Upload($"count {name} {count}");
            }

            foreach (var eventCode in _sums.Keys.Union(_mergedDetails.Keys))
            {
                Upload($"summarized {eventCode} sum={_sums.GetValueOrDefault(eventCode)} " +
                    Format(_mergedDetails.GetValueOrDefault(eventCode)));
            }
        }
    }

    private void Count(string name)
    {
        using (Lock.On(_mutex))
        {
            _highFrequencyCounts[name] = _highFrequencyCounts.GetValueOrDefault(name) + 1;
        }
    }

    private void Upload(string record)
    {
        _state?.Upload(record, _authToken.GetCurrentState());
    }

    private static string Format(RecordDetails? recordDetails)
    {
        return "{" + string.Join(",", (recordDetails ?? new()).Select(d => $"{d.Key}={d.Value}"))
            + "}";
    }
}
