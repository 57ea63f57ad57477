namespace Google.Play.Games.Metrics;

/// <summary>A recorder logger that records nothing.</summary>
public sealed class NoOpRecorder : RecorderLogger
{
}
