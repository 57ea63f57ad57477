/*
 * Moves recorder calls onto one dedicated long-running thread, so callers do not wait on the
 * wrapped RecorderLogger. Each queued entry point packs its arguments into a QueuedCall and adds
 * it to a blocking collection. ProcessQueuedCalls takes the calls in order and times each one, and
 * Invoke sends it to the target, turning any exception into a recorded simulated crash. SetTarget
 * must come before StartCallSequence, and calls enqueued before the start wait in the queue until
 * the thread begins. A single atomic state moves from not started through started and disposing to
 * disposed; Dispose enqueues a final Dispose call so the thread delivers earlier calls before
 * disposing the target, while MergeSummarizedMetric and SetAuthToken skip the queue and call the
 * target directly.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.CrashReport;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using static Google.Play.Games.Observables.StandardSubscriptionMethods;

namespace Google.Play.Games.Service.Recorder.Impl
{
    /// <summary>
    /// Wraps a RecorderLogger and queues any calls to an owned thread.
    /// </summary>
    internal sealed class CallQueuingRecorderLogger : IRecorderLogger, IDisposable
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly ICrashReporter _crashReporter;
        private readonly IAsyncTimer _asyncTimer;
        /// <summary>
        /// Built with the disposal token, so its timing shares this instance's cancellation; it
        /// times both queued calls on the worker thread and the direct calls.
        /// </summary>
        private readonly CallDurationMonitor _callDurationMonitor;
        /// <summary>
        /// Mirrors the target's auth token; it starts as an empty string and is updated only by
        /// SetAuthToken.
        /// </summary>
        private readonly MutableObservable<string> _authToken = new MutableObservable<string>("");
        /// <summary>
        /// Lifecycle state holding one of the four State constants; it changes through
        /// CompareAndSet or a final direct write in Dispose, and the entry points read it to refuse
        /// calls once disposal has begun.
        /// </summary>
        private AtomicInteger _state;

        /// <summary>
        /// States only move forward: 0 to 1 on start, 1 to 2 when Dispose begins, and 2 to 3 when
        /// disposal finishes; an instance that was never started goes straight from 0 to 3.
        /// </summary>
        private const int StateNotStarted = 0;
        private const int StateStarted = 1;
        private const int StateDisposing = 2;
        private const int StateDisposed = 3;

        /// <summary>
        /// A single timer for the whole queue, started at launch; together with each call's own
        /// timer it keeps the slow-queue warning from firing in the first two seconds.
        /// </summary>
        private RunningTimer _callQueueStartTimer;
        /// <summary>
        /// Assigned only after the state has become started, which is why Dispose may have to spin
        /// until this is non-null.
        /// </summary>
        private volatile Task? _callQueueTask = null;

        /// <summary>
        /// Unbounded FIFO of pending calls; Enqueue fills it from any thread and only the queue
        /// thread drains it.
        /// </summary>
        private readonly BlockingCollection<QueuedCall> _queuedCalls =
            new BlockingCollection<QueuedCall>();

        /// <summary>
        /// Cancelling it stops the queue thread's blocking Take and limits how long Dispose waits;
        /// it is disposed at the end of Dispose.
        /// </summary>
        private readonly CancellationTokenSource _disposalSource =
            new CancellationTokenSource();

        /// <summary>
        /// Type of the most recently finished call, included in the slow-queue warning to show what
        /// the thread last completed.
        /// </summary>
        private volatile QueuedCallType _lastCompletedQueuedCall = QueuedCallType.None;

        /// <summary>
        /// The wrapped logger; volatile because SetTarget and the queue thread can run on different
        /// threads.
        /// </summary>
        private volatile RecorderLogger? _target = null;

        /// <summary>
        /// Selects which target method Invoke calls; Invoke does nothing for None.
        /// </summary>
        private enum QueuedCallType
        {
            None,
            LogInstantEvent,
            LogDurationEvent,
            IncrementHighFrequencyEvent,
            IncrementHighFrequencyEventWithDescriptor,
            IncrementSummarizedMetric,
            Dispose
        }

        /// <summary>
        /// Captured arguments of one call; fields a call type does not use keep the defaults from
        /// Enqueue: the Invalid event code, null details and zero.
        /// </summary>
        private struct QueuedCall
        {
            /// <summary>
            /// Started at enqueue time, so its elapsed value at dequeue is how long the call waited
            /// in the queue.
            /// </summary>
            public RunningTimer StartOfCallTimer;
            public QueuedCallType CallType;
            public BattlestarEventCode EventCodeArgument;
            public RecordDetails? RecordDetailsArgument;
            /// <summary>
            /// Carries the duration for LogDurationEvent, the descriptor for the descriptor
            /// variant, and the metric value for IncrementSummarizedMetric.
            /// </summary>
            public long LongArgument;
        }

        public CallQueuingRecorderLogger(ICrashReporter crashReporter, IAsyncTimer asyncTimer)
        {
            _crashReporter = crashReporter.RequireNotNull();
            _asyncTimer = asyncTimer.RequireNotNull();
            _callDurationMonitor =
                new CallDurationMonitor(asyncTimer, "RecorderLogger", _disposalSource.Token);
        }

        /// <summary>
        /// Must run before StartCallSequence, whose first step checks the target.
        /// </summary>
        public void SetTarget(RecorderLogger target)
        {
            _target = target;
        }

        /// <summary>
        /// Starts the call sequence on a new thread. Calls made on this object before
        /// this instance is started will be queued for processing after this instance is
        /// started.
        /// </summary>
        /// <returns>true, if this instance was started by this call; otherwise false
        /// </returns>
        public bool StartCallSequence()
        {
            _target.Check();
            // Only the first caller moves the state from not started to started; later calls, and
            // calls after Dispose, return false without starting a second thread.
            if (!_state.CompareAndSet(StateNotStarted, StateStarted))
            {
                return false;
            }
            _callQueueStartTimer = _asyncTimer.StartTimer();
            // LongRunning asks the default scheduler for a dedicated thread instead of a pool
            // thread, since this loop blocks for the life of the instance.
            _callQueueTask = Task.Factory.StartNew(
                ProcessQueuedCalls, _disposalSource.Token,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
            return true;
        }

        private void ProcessQueuedCalls()
        {
            Thread.CurrentThread.Name = "RecorderLoggerCallQueue";

            _log.Debug($"Started processing queued calls on this thread");
            // The loop ends either after it has processed the Dispose call or when cancellation is
            // requested; if cancellation arrives while Take is waiting, Take throws
            // OperationCanceledException and the task ends as cancelled.
            while (!_disposalSource.IsCancellationRequested)
            {
                RunningTimer   timeSinceLastCall = _asyncTimer.StartTimer();
                QueuedCall     queuedCall        = _queuedCalls.Take(_disposalSource.Token);
                // Measures how long this thread blocked in Take, that is, the idle gap before this
                // call arrived.
                int            dequeueTimeMillis = timeSinceLastCall.ElapsedMilliseconds();
                // Time since the call was enqueued; for example, a call that waited 2500ms while
                // the queue had been running for 10s triggers the warning below, but the same wait
                // within two seconds of the start does not.
                int            totalQueuedTime   = queuedCall.StartOfCallTimer.ElapsedMilliseconds();

                // We use the _callQueueStartTimer in one of the tests of whether this call queue
                // is in good health, but note that it is a *single* timer for all the queued calls
                // since the queue started, so it's only really reliable as a health check
                // immediately after queue start (unless calls are very infrequent). Thus the
                // conjunction condition here.
                if (totalQueuedTime >= 2000 && _callQueueStartTimer.ElapsedMilliseconds() >= 2000)
                {
                    _log.Warn(
                        $"{queuedCall.CallType} queued for {totalQueuedTime}ms!",
                        $"dequeuing took {dequeueTimeMillis}ms;",
                        $"last completed={_lastCompletedQueuedCall}");
                }

                // The monitor is labelled with the call type so a slow target call can be traced
                // to its kind.
                using (_callDurationMonitor.StartMonitoring(
                           queuedCall.CallType.ToString(), "ProcessQueuedCalls"))
                {
                    Invoke(queuedCall);
                }

                // Set after the call returns, so a later warning names the last call that actually
                // finished.
                _lastCompletedQueuedCall = queuedCall.CallType;

                // After the Dispose call has run the thread returns at once, and any calls still
                // queued behind it are never invoked.
                if (queuedCall.CallType == QueuedCallType.Dispose)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Counts only calls not yet taken; a call that the queue thread is currently invoking is
        /// no longer counted.
        /// </summary>
        public bool HasPendingCalls()
        {
            return _queuedCalls.Count != 0;
        }

        /// <inheritdoc />
        public IStateObservable<string> RecorderAuthToken => _authToken.AsStateObservable;

        private RecorderLogger GetTarget()
        {
            return _target.Check();
        }

        public void LogInstantEvent(
            BattlestarEventCode eventCode, RecordDetails? recordDetails = null)
        {
            Enqueue(QueuedCallType.LogInstantEvent, eventCode: eventCode,
                 recordDetailsArgument: recordDetails);
        }

        public void LogDurationEvent(BattlestarEventCode eventCode, long durationMillis)
        {
            Enqueue(QueuedCallType.LogDurationEvent, eventCode: eventCode,
                longArgument: durationMillis);
        }

        public void IncrementHighFrequencyEvent(BattlestarEventCode eventCode)
        {
            Enqueue(QueuedCallType.IncrementHighFrequencyEvent, eventCode: eventCode);
        }

        public void IncrementHighFrequencyEventWithDescriptor(
            BattlestarEventCode eventCode, long descriptorValue)
        {
            Enqueue(QueuedCallType.IncrementHighFrequencyEventWithDescriptor,
                eventCode: eventCode, longArgument: descriptorValue);
        }

        /// <summary>
        /// Shared by every queued entry point: it refuses calls other than Dispose once disposal
        /// has begun, then timestamps the call and appends it to the unbounded queue.
        /// </summary>
        private void Enqueue(
            QueuedCallType callType,
            BattlestarEventCode eventCode = BattlestarEventCode.Invalid,
            RecordDetails? recordDetailsArgument = null,
            long longArgument = 0)
        {
            // Dispose is let through because Dispose moves the state to disposing before it
            // enqueues this call.
            if (callType != QueuedCallType.Dispose && _state.Value >= StateDisposing)
            {
                _log.Info($"{callType} called after dispose");
                return;
            }

            QueuedCall queuedCall = new QueuedCall
            {
                StartOfCallTimer = _asyncTimer.StartTimer(),
                CallType = callType,
                EventCodeArgument = eventCode,
                RecordDetailsArgument = recordDetailsArgument,
                LongArgument = longArgument
            };
            _queuedCalls.Add(queuedCall);
        }

        /// <summary>
        /// Runs synchronously on the caller's thread instead of through the queue, because its
        /// boolean result comes straight from the target; it can therefore run before calls queued
        /// earlier.
        /// </summary>
        public bool MergeSummarizedMetric(
            BattlestarEventCode eventCode, RecordDetails recordDetails)
        {
            if (_state.Value >= StateDisposing)
            {
                _log.Info($"{nameof(MergeSummarizedMetric)} called after dispose");
                return false;
            }
            using (_callDurationMonitor.StartMonitoring())
            {
                return GetTarget().MergeSummarizedMetric(eventCode, recordDetails);
            }
        }

        public void IncrementSummarizedMetric(
            BattlestarEventCode eventCode, long metricValue, RecordDetails? recordDetails = null)
        {
            Enqueue(QueuedCallType.IncrementSummarizedMetric, eventCode: eventCode,
                recordDetailsArgument: recordDetails, longArgument: metricValue);
        }

        /// <summary>
        /// Also skips the queue: it sets the token on the target on the caller's thread, then
        /// copies the target's resulting token into this instance's observable.
        /// </summary>
        internal void SetAuthToken(string authToken)
        {
            if (_state.Value >= StateDisposing)
            {
                _log.Info($"{nameof(SetAuthToken)} called after dispose");
                return;
            }

            RecorderLogger logger = GetTarget();
            using (_callDurationMonitor.StartMonitoring()) {
                logger.SetAuthToken(authToken);
            }

            // We can't cache the current state in the object, as that state can be invalidated at
            // any time without us knowing; this correctness needs to be backstopped by inspecting
            // the state of the underlying recorder logger each time we're passed a new one.
            if (logger.RecorderAuthToken.TryGetCurrentState(out string? newState)
                && newState != _authToken.GetCurrentState())
            {
                // Committing only on a change means subscribers are not notified when the target
                // already held the same token.
                _authToken.Commit(newState);
            }
        }

        /// <summary>
        /// Only the first call that finds the state not started or started does the disposal work;
        /// later or concurrent calls return at once.
        /// </summary>
        public void Dispose()
        {
            // We've never been used; the only point in starting us up is to synchronize
            // disposal.
            if (_state.CompareAndSet(StateNotStarted, StateDisposed))
            {
                // Nothing was started, so there is no thread to wait for, and on this path the
                // target is not disposed.
                _disposalSource.Cancel();
                _disposalSource.Dispose();
                _queuedCalls.Dispose();
                return;
            }

            if (!_state.CompareAndSet(StateStarted, StateDisposing))
            {
                return;
            }

            try
            {
                // Limits the whole disposal to 35 seconds: if the queue has not reached and run
                // the Dispose call by then, the wait below is cancelled.
                _disposalSource.CancelAfterAsync(_asyncTimer, TimeSpan.FromSeconds(35));
                // Lands behind every pending call, so the target is disposed only after the calls
                // queued earlier have been delivered.
                Enqueue(QueuedCallType.Dispose);

                Task? callQueueTask = _callQueueTask;
                if (callQueueTask == null)
                {
                    // StartCallSequence sets the state before it assigns the task, so a Dispose
                    // racing with the start can see the started state while the task is still
                    // null.
                    SpinWait.SpinUntil(() => _callQueueTask != null);
                    callQueueTask = _callQueueTask;
                }

                try
                {
                    // If the 35-second deadline passes first, the wait throws
                    // OperationCanceledException, which is recorded as a simulated crash and not
                    // rethrown.
                    callQueueTask!.Wait(_disposalSource.Token);
                }
                catch (OperationCanceledException e)
                {
                    _crashReporter.RecordSimulatedCrash("RecorderLoggerDisposalTimeout", e);
                }
            }
            finally
            {
                // Runs on every path through the try, so the state ends as disposed and the
                // cancellation releases the queue thread if it is still blocked in Take.
                _state.Value = StateDisposed;
                _disposalSource.Cancel();
                _disposalSource.Dispose();
                _queuedCalls.Dispose();
            }
        }

        /// <summary>
        /// Runs on the queue thread; any exception from the target is logged and reported as a
        /// simulated crash, so one failing call does not end the loop.
        /// </summary>
        private void Invoke(QueuedCall queuedCall)
        {
            RecorderLogger logger = GetTarget();
            try
            {
                switch (queuedCall.CallType)
                {
                    case QueuedCallType.LogInstantEvent:
                        logger.LogInstantEvent(
                            queuedCall.EventCodeArgument, queuedCall.RecordDetailsArgument);
                        break;
                    case QueuedCallType.LogDurationEvent:
                        logger.LogDurationEvent(
                            queuedCall.EventCodeArgument, queuedCall.LongArgument);
                        break;
                    case QueuedCallType.IncrementHighFrequencyEvent:
                        logger.IncrementHighFrequencyEvent(queuedCall.EventCodeArgument);
                        break;
                    case QueuedCallType.IncrementHighFrequencyEventWithDescriptor:
                        logger.IncrementHighFrequencyEventWithDescriptor(
                            queuedCall.EventCodeArgument, queuedCall.LongArgument);
                        break;
                    case QueuedCallType.IncrementSummarizedMetric:
                        logger.IncrementSummarizedMetric(
                            queuedCall.EventCodeArgument, queuedCall.LongArgument,
                            queuedCall.RecordDetailsArgument);
                        break;
                    case QueuedCallType.Dispose:
                        logger.Dispose();
                        break;
                    case QueuedCallType.None:
                        break;
                }
            }
            catch (Exception e)
            {
                _log.Error($"{queuedCall.CallType} P/Invoke encountered {e:full}");
                _crashReporter.RecordSimulatedCrash("RecorderPInvokeError", e);
            }
        }
    }
}
