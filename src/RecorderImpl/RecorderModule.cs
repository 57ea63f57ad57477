using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Utils.Timing;
using Google.Hpe.Utils;
using Google.Play.Games.CrashReport;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Recorder.API;

namespace Google.Play.Games.Service.Recorder.Impl;

/// <summary>
/// This module has the responsibility of representing the "general" recorder instance
/// (which is used to log events which aren't tied to any particular logged-in account
/// because, e.g., they occur before any account is chosen, or pertain to non-signed-in
/// use cases), and also "account-specific" recorder instances. Generally, account-specific
/// recorder instances are passed down through the code as part of whichever context to
/// which they pertain, and there's no need for conceptual "input validation" as to
/// whether a given instance was passed into a given use case when long as it's the
/// type that use case expects; but we do maintain a means of getting an account-specific
/// recorder instance for a given account if we already have one for that account.
/// </summary>
/// <remarks>
/// This design allows both for preservation of the general recorder instance
/// regardless of what happens to any particular account instance -- thus
/// facilitating start-up recorder calls -- and for efficient lifespan control of
/// recorder components. If we ran a general recorder alongside each account-specific
/// recorder we would waste the steady-state resources of running two recorders for
/// a full session, even though for most users most of the session is spent in the
/// post-sign-in state.
/// </remarks>
public sealed class RecorderModule : Module<TopLevelScope>, IRecorderModule
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly RecorderStateScope _recorderStateScope;
    private readonly GlobalRecorderLogger _globalLogger;
    /// <summary>
    /// Keyed by email. Holds at most one logger per account, and invalid entries are replaced on
    /// the next request.
    /// </summary>
    private readonly Dictionary<string, AccountRecorderLogger> _accountLoggers = new();
    private readonly Object _mutex = new();
    private readonly IAsyncTimer _asyncTimer;
    private readonly ICrashReporter _crashReporter;

    public RecorderModule(
        ICrashReporter crashReporter, IRecorderFactory recorderFactory, IAsyncTimer asyncTimer)
    {
        _recorderStateScope = new RecorderStateScope(crashReporter, recorderFactory, asyncTimer);
        Adopt(_recorderStateScope);

        _globalLogger = new GlobalRecorderLogger(
            _recorderStateScope.RecorderLoggerCreatorScope, crashReporter, asyncTimer);
        Adopt(_globalLogger);

        _crashReporter = crashReporter.RequireNotNull();
        _asyncTimer = asyncTimer.RequireNotNull();
    }

    public Scoped<IRecorderState> RecorderState => _recorderStateScope.RecorderState;

    public IRecorderLogger GlobalRecorderLogger => _globalLogger;

    public IRecorderLogger GetAccountRecorderLogger(IAccountController account)
    {
        account.RequireNotNull();

        // An invalidated account gets a no-op recorder that is neither cached nor adopted.
        if (account.GetEnclosingAccountScope().IsInvalidated)
        {
            _log.Warn(
                $"Account-specific recorder requested when account scope is invalidated;",
                $"returning no-op recorder");
            return new NoOpRecorder();
        }

        string email = account.Email.RequireNotEmpty();
        AccountRecorderLogger accountLogger;
        using (Lock.On(_mutex))
        {
            // A cached logger is reused only while valid. Otherwise a new one overwrites the
            // entry.
            if (_accountLoggers.TryGetValue(email, out AccountRecorderLogger? accountRecorderLogger)
                && accountRecorderLogger.IsValid)
            {
                return accountRecorderLogger;
            }

            accountLogger = new AccountRecorderLogger(
                _recorderStateScope.RecorderLoggerCreatorScope, account, _crashReporter,
                _asyncTimer);
            _accountLoggers[email] = accountLogger;
        }

        // Adoption and the invalidation watcher start outside the lock, once the entry is
        // published.
        Adopt(accountLogger);
        RemoveWhenInvalidatedAsync(email, accountLogger);
        return accountLogger;
    }

    private async Task RemoveWhenInvalidatedAsync(string email, AccountRecorderLogger accountLogger)
    {
        await accountLogger.WaitForInvalidationAsync();

        using (Lock.On(_mutex))
        {
            // Removes only if the entry is still this instance, so a newer logger for the same
            // email survives.
            if (_accountLoggers.TryGetValue(email, out AccountRecorderLogger? otherLogger)
                && otherLogger == accountLogger)
            {
                _accountLoggers.Remove(email);
            }
        }
    }

    public void SetGlobalRecorderAccountPreference(IAccountController? account)
    {
        // Requires an account with a non-empty email. If no logger exists yet for it, the global
        // logger falls back to unauthenticated dispatch.
        string email = (account?.Email).RequireNotEmpty();
        AccountRecorderLogger? accountLogger;
        using (Lock.On(_mutex))
        {
            _accountLoggers.TryGetValue(email, out accountLogger);
        }

        _globalLogger.StartDispatchingCallsTo(accountLogger);
    }

    public void ShutDownRecorder(IScopeInvalidationReason reason)
    {
        IAsyncDisposable[] disposables;
        using (Lock.On(_mutex))
        {
            // Snapshot taken under the lock. The global logger is placed after every account
            // logger.
            disposables = _accountLoggers.Values.Append<IAsyncDisposable>(_globalLogger).ToArray();
        }

        _recorderStateScope.ShutDownRecorderState(reason, disposables);
    }
}
