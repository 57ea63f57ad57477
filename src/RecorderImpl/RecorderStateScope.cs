using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.CrashReport;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Recorder.API;

namespace Google.Play.Games.Service.Recorder.Impl;

/// <summary>
/// Owns the recorder state: creates it on activation and serves it, and a creator of the
/// loggers that come from it, to the scopes that they guard.
/// </summary>
internal sealed class RecorderStateScope : Scope, IRecorderLoggerCreator
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly ICrashReporter _crashReporter;
    private readonly IRecorderFactory _recorderFactory;
    private readonly IAsyncTimer _asyncTimer;
    private volatile CallMonitoringRecorderState? _recorderState;

    public RecorderStateScope(
        ICrashReporter crashReporter, IRecorderFactory recorderFactory, IAsyncTimer asyncTimer)
    {
        _crashReporter = crashReporter.RequireNotNull();
        _recorderFactory = recorderFactory.RequireNotNull();
        _asyncTimer = asyncTimer.RequireNotNull();

        RecorderState = new Scoped<IRecorderState>(nameof(RecorderState), () => _recorderState!);
        Adopt(RecorderState);
        RecorderLoggerCreatorScope = new Scoped<IRecorderLoggerCreator>(
            nameof(RecorderLoggerCreatorScope), () => this);
        Adopt(RecorderLoggerCreatorScope);
    }

    public Scoped<IRecorderState> RecorderState { get; }

    public Scoped<IRecorderLoggerCreator> RecorderLoggerCreatorScope { get; }

    protected override async Task OnActivatingAsync()
    {
        RecorderState recorderState = await Task.Run(_recorderFactory.CreateRecorderState);
        _recorderState = new CallMonitoringRecorderState(recorderState, _crashReporter, _asyncTimer);
    }

    Task<RecorderLogger> IRecorderLoggerCreator.CreateRecorderLoggerAsync(CancellationToken ct)
    {
        return Task.Run(_recorderState.Check().CreateRecorderLogger, ct);
    }

    /// <summary>
    /// Invalidates this scope, and so the loggers, with <paramref name="reason"/>; disposes
    /// each of <paramref name="disposables"/>, which flushes their queues; then disposes the
    /// recorder state. Returns when all of that is done.
    /// </summary>
    public void ShutDownRecorderState(
        IScopeInvalidationReason reason, IAsyncDisposable[] disposables)
    {
        _log.Info($"shutting down the recorder");
        Invalidate(reason);
        WaitForInvalidationAsync().Wait();
        foreach (IAsyncDisposable disposable in disposables)
        {
            disposable.DisposeAsync().AsTask().Wait();
        }

        _recorderState?.Dispose();
    }
}
