using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Observables;

namespace Google.Play.Games.Metrics;

/// <summary>Records telemetry events.</summary>
public interface IRecorderLogger
{
    void LogInstantEvent(BattlestarEventCode eventCode, RecordDetails? recordDetails = null);

    /// <summary>The access token that the records are uploaded with; "" for none.</summary>
    IStateObservable<string> RecorderAuthToken { get; }

    void LogDurationEvent(BattlestarEventCode eventCode, long durationMillis);

    /// <summary>Counts an event; the counts are uploaded together.</summary>
    void IncrementHighFrequencyEvent(BattlestarEventCode eventCode);

    /// <summary>Counts an event per descriptor; the counts are uploaded together.</summary>
    void IncrementHighFrequencyEventWithDescriptor(
        BattlestarEventCode eventCode, long descriptorValue);

    /// <summary>Adds the named values to those of the metric.</summary>
    /// <returns>true, if they were merged</returns>
    bool MergeSummarizedMetric(BattlestarEventCode eventCode, RecordDetails recordDetails);

    /// <summary>Adds <paramref name="metricValue"/> to the sum of the metric.</summary>
    void IncrementSummarizedMetric(
        BattlestarEventCode eventCode, long metricValue, RecordDetails? recordDetails = null);
}

/// <summary>Creates recorder loggers.</summary>
public interface IRecorderLoggerCreator
{
    Task<RecorderLogger> CreateRecorderLoggerAsync(CancellationToken ct);
}
