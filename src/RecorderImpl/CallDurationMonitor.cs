/*
 * Warns about long-running calls, typically P/Invokes, by watching each one from a separate
 * background task. StartMonitoring records the method name, thread id and a started timer. It
 * launches an unawaited task that logs at doubling intervals and returns an OngoingMonitor. The
 * caller disposes that monitor when the call returns, which cancels the task. Each call's token is
 * linked to the owner's disposal token, so disposing the owner also stops the task. The final log
 * line tells a call cut off by disposal apart from one that was merely slow.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using JetBrains.Annotations;

namespace Google.Play.Games.Service.Recorder.Impl
{
    internal class CallDurationMonitor
    {
        private static readonly Logger _log = Logger.ForTag("!!RECORDER!!");

        private readonly IAsyncTimer _asyncTimer;
        private readonly string _ownerName;
        /// <summary>
        /// Parent of every per-call token. When it is cancelled, all running monitors stop and
        /// report their calls as unfinished at disposal.
        /// </summary>
        private readonly CancellationToken _disposalToken;

        public CallDurationMonitor(
            IAsyncTimer asyncTimer,
            [NotNull] string ownerName,
            CancellationToken disposalToken)
        {
            _asyncTimer = Require.NotNull(asyncTimer);
            _ownerName = Require.NotEmpty(ownerName);
            _disposalToken = disposalToken;
        }

        public OngoingMonitor StartMonitoring(
            string? methodName = null,
            [CallerMemberName] string callerMemberName = null)
        {
            // This linked source is cancelled either by OngoingMonitor.Dispose when the call
            // returns or by the owner's disposal token.
            var callReturnedTokenSource =
                _disposalToken.CreateLinkedCancellationTokenSource();

            // The name falls back from the explicit methodName to the compiler-supplied caller
            // name, then to a placeholder.
            var monitoredCallInfo = new MonitoredCallInfo(
                methodName ?? callerMemberName ?? "<unknown method>",
                Thread.CurrentThread.ManagedThreadId,
                _asyncTimer.StartTimer(),
                callReturnedTokenSource.Token);

            // Run this separately in a Task so that it keeps running even when a P/Invoke call has
            // hung the current thread. The task is not awaited.
            Task.Run(
                () => NagForLengthyCallAsync(monitoredCallInfo),
                callReturnedTokenSource.Token);

            // Task.Run was given the call's own token, so a monitor disposed before the task
            // starts means the task never runs and nothing is logged.
            return new OngoingMonitor(callReturnedTokenSource);
        }

        private async Task NagForLengthyCallAsync(MonitoredCallInfo monitoredCallInfo)
        {
            var callReturnedToken = monitoredCallInfo.CallReturnedToken;
            // Cumulative wake times are 2 s, 6 s, 14 s, 30 s and so on (2+4+8+16), plus any time
            // spent logging.
            var exponentialDelay = TimeSpan.FromSeconds(2);
            var callerDataForLog = $"{_ownerName}.{monitoredCallInfo.MethodName}" +
                $" P/Invoke on TID {monitoredCallInfo.ThreadId}";

            try
            {
                while (!callReturnedToken.IsCancellationRequested)
                {
                    await _asyncTimer.Delay(exponentialDelay, callReturnedToken);

                    _log.Warn(
                        $"{callerDataForLog} still ongoing after {monitoredCallInfo.ElapsedMilliseconds()}ms");

                    exponentialDelay += exponentialDelay;
                }
            }
            catch (OperationCanceledException)
            {
                // ignore exception when the cancellation token is cancelled. This is normal when P/Invoke finishes.
            }

            var totalElapsedMillis = monitoredCallInfo.ElapsedMilliseconds();

            // Disposal cancels the loop the same way a returning call does, so the parent token is
            // checked to tell the two apart. A call that finishes at 2500 ms logs "still ongoing"
            // near 2000 ms, then "took a total of 2500ms".
            if (_disposalToken.IsCancellationRequested)
            {
                _log.Warn(
                    $"{callerDataForLog} did not complete after {totalElapsedMillis}ms before {_ownerName} disposal!");
            }
            else if (totalElapsedMillis >= 2000)
            {
                _log.Warn($"{callerDataForLog} took a total of {totalElapsedMillis}ms!");
            }
        }

        internal record MonitoredCallInfo(
            string MethodName,
            int ThreadId,
            RunningTimer CallStartTimer,
            CancellationToken CallReturnedToken)
        {
            public int ElapsedMilliseconds() => CallStartTimer.ElapsedMilliseconds();
        }

        /// <summary>
        /// As a ref struct it cannot be stored in fields or captured, so it only lives on the
        /// stack. using statements accept it through its public Dispose method, which C# allows for
        /// ref structs.
        /// </summary>
        internal readonly ref struct OngoingMonitor
        {
            private readonly CancellationTokenSource _callReturnedTokenSource;

            internal OngoingMonitor(CancellationTokenSource callReturnedTokenSource)
            {
                _callReturnedTokenSource = Require.NotNull(callReturnedTokenSource);
            }

            public void Dispose()
            {
                // Cancelling wakes the background task out of its Delay before the source is
                // released.
                _callReturnedTokenSource.Cancel();
                _callReturnedTokenSource.Dispose();
            }
        }
    }
}
