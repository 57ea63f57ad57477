/*
 * Wraps a RecorderState so its calls are timed by a CallDurationMonitor and skipped once the
 * wrapper is disposed. Most methods check the disposed flag first. When it is set they return an
 * empty value or do nothing; otherwise they call the target inside a monitoring using block.
 * Dispose runs the target's Dispose on a dedicated long-running task and waits at most 35 seconds,
 * recording a simulated crash if that deadline passes. One disposal source supplies both the
 * deadline and the parent token for every call monitor, so cancelling it ends both.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.CrashReport;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;

namespace Google.Play.Games.Service.Recorder.Impl
{
    internal sealed class CallMonitoringRecorderState : IRecorderStateTestInterface, IRecorderState
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly RecorderState _target;
        private readonly ICrashReporter _crashReporter;
        private readonly IAsyncTimer _asyncTimer;
        private readonly CallDurationMonitor _callDurationMonitor;
        /// <summary>
        /// Cancelled either by the 35-second deadline set in Dispose or at the end of Dispose.
        /// Either way it stops every monitor created by _callDurationMonitor.
        /// </summary>
        private readonly CancellationTokenSource _disposalSource = new CancellationTokenSource();

        /// <summary>
        /// Set exactly once by compare-and-set in Dispose and read by LogIfDisposed without
        /// locking.
        /// </summary>
        private AtomicBoolean _disposed;

        public CallMonitoringRecorderState(
            RecorderState target,
            ICrashReporter crashReporter,
            IAsyncTimer asyncTimer)
        {
            _target = Require.NotNull(target);
            _crashReporter = Require.NotNull(crashReporter);
            _asyncTimer = Require.NotNull(asyncTimer);
            _callDurationMonitor = new CallDurationMonitor(asyncTimer, "RecorderState", _disposalSource.Token);
        }

        async Task<bool> IRecorderStateTestInterface.WaitUntilIdleAsync()
        {
            if (LogIfDisposed())
            {
                return false;
            }

            // Unlike most forwarding calls here, this one is not timed by the monitor.
            return await ((IRecorderStateTestInterface)_target).WaitUntilIdleAsync();
        }

        public SessionInvariants GetSessionInvariants()
        {
            if (LogIfDisposed())
            {
                return new SessionInvariants();
            }

            // The using block disposes the monitor even if the target throws, so the background
            // warning task always gets cancelled.
            using (_callDurationMonitor.StartMonitoring())
            {
                return _target.GetSessionInvariants();
            }
        }

        public void MergeSessionInvariants(SessionInvariants sessionInvariants)
        {
            if (LogIfDisposed())
            {
                return;
            }

            using (_callDurationMonitor.StartMonitoring())
            {
                _target.MergeSessionInvariants(sessionInvariants);
            }
        }

        public GlobalState GetGlobalState()
        {
            if (LogIfDisposed())
            {
                return new GlobalState();
            }

            using (_callDurationMonitor.StartMonitoring())
            {
                return _target.GetGlobalState();
            }
        }

        public AsyncStateChangeEnumerable<GlobalState> LatestMergedGlobalStateAsync(
            CancellationToken ct)
        {
            // Here the flag only produces a log line: the call is forwarded whether or not the
            // wrapper is disposed, and it is not timed.
            LogIfDisposed();

            return _target.LatestMergedGlobalStateAsync(ct);
        }

        public void MergeGlobalState(GlobalState globalState)
        {
            if (LogIfDisposed())
            {
                return;
            }

            using (_callDurationMonitor.StartMonitoring())
            {
                _target.MergeGlobalState(globalState);
            }
        }

        public void SetZwiebackCookie(string cookie)
        {
            if (LogIfDisposed())
            {
                return;
            }

            using (_callDurationMonitor.StartMonitoring())
            {
                _target.SetZwiebackCookie(cookie);
            }
        }

        public void SetExperimentToken(int key, byte[] experimentTokenByteArray)
        {
            if (LogIfDisposed())
            {
                return;
            }

            using (_callDurationMonitor.StartMonitoring())
            {
                _target.SetExperimentToken(key, experimentTokenByteArray);
            }
        }

        public void ClearExperimentToken(int key)
        {
            if (LogIfDisposed())
            {
                return;
            }

            using (_callDurationMonitor.StartMonitoring())
            {
                _target.ClearExperimentToken(key);
            }
        }

        public void AddTestCode(int testCode)
        {
            if (LogIfDisposed())
            {
                return;
            }

            using (_callDurationMonitor.StartMonitoring())
            {
                _target.AddTestCode(testCode);
            }
        }

        public RecorderLogger CreateRecorderLogger()
        {
            if (LogIfDisposed())
            {
                // After disposal callers still receive a logger, one that records nothing.
                return new NoOpRecorder();
            }

            using (_callDurationMonitor.StartMonitoring())
            {
                return _target.CreateRecorderLogger();
            }
        }

        /// <summary>
        /// Logs the calling member's name when disposed, so each ignored call can be traced to its
        /// entry point.
        /// </summary>
        private bool LogIfDisposed([CallerMemberName] string? callerMemberName = null)
        {
            if (!_disposed.Value)
            {
                return false;
            }

            _log.Info($"{callerMemberName} called after dispose");
            return true;
        }

        public void Dispose()
        {
            // Only the first caller flips the flag and proceeds; concurrent or repeated calls
            // return at once.
            if (!_disposed.CompareAndSet(false, true))
            {
                // We were already disposed (or at least being disposed)
                return;
            }

            // Once this deadline fires, the token stops task.Wait below and stops every running
            // call monitor.
            _disposalSource.CancelAfterAsync(_asyncTimer, TimeSpan.FromSeconds(35));
            var task = Task.Factory.StartNew(
                () =>
                {
                    // LongRunning asks the default scheduler for a dedicated thread, so a Dispose
                    // that hangs does not hold a pool thread. The name identifies that thread.
                    Thread.CurrentThread.Name = "RecorderState.Dispose";
                    // Monitor the task using the _disposalSource token which has a deadline.
                    using (_callDurationMonitor.StartMonitoring())
                    {
                        _target.Dispose();
                    }
                },
                _disposalSource.Token,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);

            try
            {
                // Wait for the task to finish, but don't rely on it. The task itself may hang, and that's why we
                // created it separately - so that we can put an upper bound on how long we're willing to wait in
                // this thread.
                task.Wait(_disposalSource.Token);
            }
            catch (OperationCanceledException e)
            {
                // The wait has ended, but the disposal task itself is not stopped and may still be
                // running.
                _crashReporter.RecordSimulatedCrash("RecorderStateDisposalTimeout", e);
            }
            finally
            {
                // Cancelling a source the deadline already cancelled has no further effect, so
                // this is the same on both paths.
                _disposalSource.Cancel();   // stop the call duration monitor
                _disposalSource.Dispose();
            }
        }

        /// <summary>
        /// Forwarded directly, with no disposed check and no monitoring.
        /// </summary>
        public List<int> GetTestCodes() => _target.GetTestCodes();
    }
}
