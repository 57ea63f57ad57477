/*
 * Unit tests for the parts beneath the module: CallQueuingRecorderLogger against a RecordingLogger
 * target, the guardian and invalidation rules of scopes and modules, and the change stream of
 * MutableObservable. xUnit builds a new CallQueueTests for each test, so each test gets its own
 * queue, target and crash reporter.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Recorder.Impl;
using Xunit;
using static Google.Play.Games.Metrics.BattlestarEventCode;

namespace RecorderImpl.Tests;

public class CallQueueTests
{
    private readonly RecordingCrashReporter _crashReporter = new();
    private readonly RecordingLogger _target = new();
    private readonly CallQueuingRecorderLogger _queue;

    public CallQueueTests()
    {
        _queue = new CallQueuingRecorderLogger(_crashReporter, new AsyncTimer());
        // Calls made before StartCallSequence are queued for this target; the tests show that they
        // reach it only after the sequence starts.
        _queue.SetTarget(_target);
    }

    [Fact]
    public void FaultyAndSlowCallsAreReportedAndTheQueueGoesOn()
    {
        var log = new StringWriter();
        TextWriter standardError = Console.Error;
        // The slow-call warning is written to standard error; the finally restores the writer even
        // if a call throws.
        Console.SetError(log);
        try
        {
            // Invalid makes the target throw; the queue is expected to report it as
            // RecorderPInvokeError and go on, so it is missing from Calls while the later calls
            // still follow.
            _queue.LogInstantEvent(Invalid);
            _queue.LogDurationEvent(ServiceStartupDuration, 3000);
            _queue.LogInstantEvent(ApiCalled);
            _queue.StartCallSequence();
            // Calls is checked right after Dispose, so Dispose must wait for the queued calls and
            // then dispose the target.
            _queue.Dispose();
        }
        finally
        {
            Console.SetError(standardError);
        }

        Assert.Equal(["RecorderPInvokeError"], _crashReporter.Crashes);
        Assert.Equal(["ServiceStartupDuration 3000ms", "ApiCalled", "Dispose"], _target.Calls);
        Assert.Matches("RecorderLogger.LogDurationEvent P/Invoke on TID \\d+ still ongoing after",
            log.ToString());
    }

    [Fact]
    public void CallsAfterDisposeAreIgnored()
    {
        _queue.StartCallSequence();
        _queue.Dispose();
        _queue.LogInstantEvent(ApiCalled);

        // A false result marks a disposed queue, and the instant event logged after Dispose never
        // reaches the target.
        Assert.False(_queue.MergeSummarizedMetric(ApiCalled, new()));
        Assert.Equal(["Dispose"], _target.Calls);
    }

    [Fact]
    public void DisposeBeforeStartDropsTheQueueAndTheTarget()
    {
        _queue.LogInstantEvent(ApiCalled);
        _queue.Dispose();

        // Disposing an unstarted queue drops its calls and never disposes the target, so
        // StartCallSequence then returns false.
        Assert.False(_queue.StartCallSequence());
        Assert.Empty(_target.Calls);
    }
}

public class ScopeTests
{
    private sealed class Reason : IScopeInvalidationReason
    {
    }

    private sealed class TestModule(Scope? guardian = null) : Module<TopLevelScope>
    {
        public int InvalidatedCalls;

        protected override Task OnActivatingAsync() =>
            guardian == null ? Task.CompletedTask : AddGuardiansAsync(guardian);

        protected override Task OnInvalidatedAsync(Task dependentInvalidationTask)
        {
            // Counts the invalidations that run; the second test expects one even when Invalidate
            // is called twice.
            Interlocked.Increment(ref InvalidatedCalls);
            return dependentInvalidationTask;
        }
    }

    [Fact]
    public async Task GuardianInvalidationPassesItsReason()
    {
        var guardian = new TestModule();
        var guarded = new TestModule(guardian);
        var topLevelScope = new TopLevelScope();
        topLevelScope.Install(guardian);
        topLevelScope.Install(guarded);
        await topLevelScope.ActivateAsync();
        Assert.True(guarded.IsActive);

        var reason = new Reason();
        guardian.Invalidate(reason);

        await guarded.WaitForInvalidationAsync();
        Assert.Same(reason, guarded.FindInvalidationReason());
        Assert.False(guarded.IsActive);
    }

    [Fact]
    public async Task ScopeInvalidatedWhileWaitingForItsGuardianNeverBecomesActive()
    {
        var guarded = new TestModule(new TestModule());
        var topLevelScope = new TopLevelScope();
        topLevelScope.Install(guarded);
        // The guardian is never installed, so it does not activate, and the guarded module's
        // activation keeps waiting for it.
        Task activation = topLevelScope.ActivateAsync();
        Assert.False(activation.IsCompleted);

        guarded.Invalidate(new Reason());
        guarded.Invalidate(new Reason());

        // Invalidation has to end the waiting activation; the five-second limit turns a hang into
        // a TimeoutException.
        await activation.WaitAsync(TimeSpan.FromSeconds(5));
        await guarded.WaitForInvalidationAsync();
        Assert.False(guarded.WasActive);
        Assert.Equal(1, guarded.InvalidatedCalls);
    }

    [Fact]
    public async Task AllChangesAsyncYieldsTheCurrentStateThenEachChange()
    {
        var observable = new MutableObservable<string>("a");
        using var cts = new CancellationTokenSource();
        await using var changes =
            observable.AsStateObservable.AllChangesAsync(cts.Token).GetAsyncEnumerator();

        Assert.True(await changes.MoveNextAsync());
        Assert.Equal("a", changes.Current);
        observable.Commit("b");
        Assert.True(await changes.MoveNextAsync());
        Assert.Equal("b", changes.Current);
        // Cancelling ends the stream: the next MoveNextAsync throws an OperationCanceledException
        // or one of its subclasses.
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            async () => await changes.MoveNextAsync());
    }
}
