using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Xunit;
using static Google.Play.Games.Metrics.BattlestarDimensionCode;
using static Google.Play.Games.Metrics.BattlestarEventCode;

namespace RecorderImpl.Tests;

public class RecorderModuleTests
{
    [Fact]
    public async Task StartCreatesTheRecorderStateFromTheEnvironmentAndTheCulture()
    {
        // The expected Language "fr" and Region "CA" come from this culture.
        CultureInfo.CurrentCulture = new CultureInfo("fr-CA");
        Host host = await Host.StartedAsync();

        Assert.True(host.Module.RecorderState.IsActive);
        Assert.Equal(
            new SessionInvariants
            {
                [WindowsId] = "win", [VersionCode] = "1.0", [ReleaseChannel] = "beta",
                [Language] = "fr", [Region] = "CA"
            },
            host.Module.RecorderState.Value.GetSessionInvariants());
        host.Global.LogInstantEvent(ServiceStarted);
        await host.UploadedAsync("instant ServiceStarted {} token=<none> client=PgsWindowsApp/1.0 source=42");
    }

    [Fact]
    public async Task GlobalCallsMadeBeforeStartArriveInOrderWithoutToken()
    {
        var host = new Host();
        // All five calls happen before the scope is active; the expected lines show they are kept
        // in call order and go out without a token, since no account is preferred.
        host.Global.LogInstantEvent(ServiceStarted, new RecordDetails { ["attempt"] = 2 });
        host.Global.LogDurationEvent(ServiceStartupDuration, 300);
        host.Global.IncrementHighFrequencyEvent(ApiCalled);
        host.Global.IncrementHighFrequencyEventWithDescriptor(ApiCalled, 5);
        host.Global.IncrementSummarizedMetric(BytesDownloaded, 10, new RecordDetails { ["files"] = 1 });
        await host.StartAsync();
        // Merged details add up per name: files is 1 from the call before start, then 1 + 2 = 3,
        // while sum=10 comes from IncrementSummarizedMetric alone; true means the logger is not
        // yet disposed.
        Assert.True(host.Global.MergeSummarizedMetric(BytesDownloaded, new RecordDetails { ["files"] = 2 }));

        // Counts and summaries are uploaded only when the RecorderLogger is disposed, and the
        // expected lines show that shutdown does this after the instant and duration events.
        host.Module.ShutDownRecorder(new ShutDownReason());

        Assert.Equal(
            new[]
            {
                "instant ServiceStarted {attempt=2}", "duration ServiceStartupDuration 300ms",
                "count ApiCalled 1", "count ApiCalled descriptor=5 1",
                "summarized BytesDownloaded sum=10 {files=3}"
            },
            host.Uploads().Select(line => line.Substring(0, line.IndexOf(" token=<none>"))));
    }

    [Fact]
    public async Task AccountCallsWaitForSignInAndGoWithTheLatestToken()
    {
        Host host = await Host.StartedAsync();
        var account = host.Accounts.AddAccount("player@example.com");
        IRecorderLogger logger = host.Module.GetAccountRecorderLogger(account);
        Assert.Same(logger, host.Module.GetAccountRecorderLogger(account));

        logger.LogInstantEvent(ServiceStarted);
        // Before sign-in the call is held, so nothing is uploaded 200 ms later; the sign-in
        // releases it with token-1.
        await Task.Delay(200);
        Assert.Empty(host.Uploads());
        account.SignIn("token-1");
        await host.UploadedAsync("instant ServiceStarted {} token=token-1 ");

        account.SetAccessToken("token-2");
        // Waits until the logger shows token-2, so the next call cannot go out with token-1.
        await Host.TokenAsync(logger, "token-2");
        logger.LogInstantEvent(ApiCalled);
        await host.UploadedAsync("instant ApiCalled {} token=token-2 ");
    }

    [Fact]
    public async Task RemovedOrNamelessAccountsGetNoLogger()
    {
        Host host = await Host.StartedAsync();
        var removed = host.Accounts.AddAccount("gone@example.com");
        removed.Remove();

        Assert.IsType<NoOpRecorder>(host.Module.GetAccountRecorderLogger(removed));
        // The empty email is refused by GetAccountRecorderLogger, because AddAccount here takes
        // any string; ThrowsAny also accepts subclasses such as ArgumentNullException.
        Assert.ThrowsAny<ArgumentException>(
            () => host.Module.GetAccountRecorderLogger(host.Accounts.AddAccount("")));
    }

    [Fact]
    public async Task GlobalCallsFollowThePreferredAccountUntilItIsRemoved()
    {
        Host host = await Host.StartedAsync();
        var account = host.Accounts.AddAccount("player@example.com");
        IRecorderLogger accountLogger = host.Module.GetAccountRecorderLogger(account);
        account.SignIn("token-1");
        await Host.TokenAsync(accountLogger, "token-1");

        host.Module.SetGlobalRecorderAccountPreference(account);
        await Host.TokenAsync(host.Global, "token-1");
        host.Global.LogInstantEvent(ApiCalled);
        await host.UploadedAsync("instant ApiCalled {} token=token-1 ");
        account.SetAccessToken("token-2");
        await Host.TokenAsync(host.Global, "token-2");

        account.Remove();
        await Host.TokenAsync(host.Global, "");
        host.Global.LogInstantEvent(ServiceStarted);
        await host.UploadedAsync("instant ServiceStarted {} token=<none> ");
    }

    [Fact]
    public async Task RemovalFlushesTheAccountQueueWithoutTokenAndDropsTheLogger()
    {
        Host host = await Host.StartedAsync();
        var account = host.Accounts.AddAccount("player@example.com");
        IRecorderLogger logger = host.Module.GetAccountRecorderLogger(account);
        logger.LogInstantEvent(ServiceStarted);
        // The account never signs in; once the logger is active, removal is expected to upload the
        // held call without a token.
        await Host.ActiveAsync(logger);

        account.Remove();

        await host.UploadedAsync("instant ServiceStarted {} token=<none> ");
        // A false result from MergeSummarizedMetric shows that the removed account's logger is
        // disposed; a new account with the same email then gets a different logger.
        await Host.EventuallyAsync(
            () => !logger.MergeSummarizedMetric(BytesDownloaded, new RecordDetails()));
        Assert.NotSame(logger, host.Module.GetAccountRecorderLogger(
            host.Accounts.AddAccount("player@example.com")));
    }

    [Fact]
    public async Task RecorderStateIsSharedUntilShutdown()
    {
        Host host = await Host.StartedAsync();
        IRecorderState state = host.Module.RecorderState.Value;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // The enumerator is opened before the merges, so its first item is the starting state and
        // then each later commit follows.
        await using var merges = state.LatestMergedGlobalStateAsync(cts.Token).GetAsyncEnumerator();

        // Merging replaces only the given dimensions: WindowsId becomes "other" and VersionCode
        // stays "1.0".
        state.MergeSessionInvariants(new SessionInvariants { [WindowsId] = "other" });
        Assert.Equal("other", state.GetSessionInvariants()[WindowsId]);
        Assert.Equal("1.0", state.GetSessionInvariants()[VersionCode]);
        Assert.True(await merges.MoveNextAsync());
        state.MergeGlobalState(new GlobalState { ["a"] = "1" });
        state.MergeGlobalState(new GlobalState { ["b"] = "2" });
        Assert.True(await merges.MoveNextAsync() && await merges.MoveNextAsync());
        // Each merge keeps earlier names, so after {a=1} and then {b=2} the latest state holds
        // both.
        Assert.Equal(new GlobalState { ["a"] = "1", ["b"] = "2" }, merges.Current);
        state.SetExperimentToken(7, [1, 2, 3]);
        host.Global.LogInstantEvent(ServiceStarted);
        await host.UploadedAsync("instant ServiceStarted");
        state.ClearExperimentToken(7);
        host.Global.LogInstantEvent(ApiCalled);
        await host.UploadedAsync("instant ApiCalled");
        state.AddTestCode(5);
        Assert.Equal([5], state.GetTestCodes());
        Assert.True(await ((IRecorderStateTestInterface)state).WaitUntilIdleAsync());

        host.Module.ShutDownRecorder(new ShutDownReason());

        // Token 7 was set for the first upload and cleared before the second; the bytes 1, 2, 3
        // are AQID in Base64.
        Assert.EndsWith("experiments={7=AQID}", host.Uploads()[0]);
        Assert.EndsWith("experiments={}", host.Uploads()[1]);
        // After shutdown the same state object is expected to answer empty, to hand out a
        // NoOpRecorder and to report that it is not idle.
        Assert.Empty(state.GetSessionInvariants());
        Assert.Empty(state.GetGlobalState());
        Assert.IsType<NoOpRecorder>(state.CreateRecorderLogger());
        Assert.False(await ((IRecorderStateTestInterface)state).WaitUntilIdleAsync());
    }

    [Fact]
    public async Task ShutdownFlushesEveryQueueBeforeItReturnsAndIgnoresLaterCalls()
    {
        Host host = await Host.StartedAsync();
        IRecorderLogger accountLogger =
            host.Module.GetAccountRecorderLogger(host.Accounts.AddAccount("player@example.com"));
        accountLogger.LogInstantEvent(ServiceStarted);
        accountLogger.IncrementHighFrequencyEvent(ApiCalled);
        host.Global.IncrementSummarizedMetric(BytesDownloaded, 7);
        await Host.ActiveAsync(accountLogger);

        // Uploads are read at once, without polling, so shutdown must have flushed every queue
        // before it returned; the flushed account lines carry no token.
        host.Module.ShutDownRecorder(new ShutDownReason());

        string[] uploads = host.Uploads();
        Assert.Contains(uploads, line => line.StartsWith("instant ServiceStarted {} token=<none>"));
        Assert.Contains(uploads, line => line.StartsWith("count ApiCalled 1 token=<none>"));
        Assert.Contains(uploads, line => line.StartsWith("summarized BytesDownloaded sum=7 {} token=<none>"));
        host.Global.LogInstantEvent(ApiCalled);
        accountLogger.LogInstantEvent(ApiCalled);
        Assert.False(host.Global.MergeSummarizedMetric(BytesDownloaded, new RecordDetails()));
        // The wait gives any late upload time to appear, and the file must still be unchanged.
        await Task.Delay(100);
        Assert.Equal(uploads, host.Uploads());
    }
}
