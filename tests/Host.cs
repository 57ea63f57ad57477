/*
 * Installs a RecorderModule and an AccountService in one TopLevelScope over a fixed environment
 * whose recorder folder is a new temp directory, and reads back the lines appended to uploads.txt
 * there. Tests may use the loggers before StartAsync activates the scope, then poll the file with
 * EventuallyAsync, because uploads can arrive after the call returns. Test parallelization is off
 * for the assembly, since CallQueueTests swaps Console.Error, which the whole process shares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.CrashReport;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Recorder.Impl;
using Google.Play.Games.Service.Util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RecorderImpl.Tests;

/// <summary>Does the host's part, as the example does, and reads the uploads.</summary>
internal sealed class Host
{
    private readonly TopLevelScope _topLevelScope = new();

    public Host()
    {
        // The tests expect these values back: WindowsId, VersionCode and ReleaseChannel as session
        // invariants, no invariant for the empty WindowsVersion, and source=42 on every upload
        // line.
        var environment = new BattlestarEnvironment
        {
            RecorderDelegateLibDllDir = Dir,
            RecorderLogSource = 42,
            VersionCode = "1.0",
            RecorderBattlestarWindowsId = "win",
            ReleaseChannel = "beta",
            WindowsVersion = "",
        };
        Module = new RecorderModule(new CrashReporter(),
            new RecorderFactory(environment, new CultureProvider()), new AsyncTimer());
        _topLevelScope.Install(Module);
        _topLevelScope.Install(Accounts);
    }

    /// <summary>
    /// Property initializers run before the constructor body, so Dir and Accounts are already set
    /// when the environment and Install read them; a new folder for each Host starts without
    /// uploads.txt.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("recorder").FullName;

    public AccountService Accounts { get; } = new();

    public RecorderModule Module { get; }

    public IRecorderLogger Global => Module.GlobalRecorderLogger;

    public Task StartAsync() => _topLevelScope.ActivateAsync();

    public static async Task<Host> StartedAsync()
    {
        var host = new Host();
        await host.StartAsync();
        return host;
    }

    public string[] Uploads()
    {
        string path = Path.Combine(Dir, RecorderState.UploadFileName);
        return File.Exists(path) ? File.ReadAllLines(path) : [];
    }

    public Task UploadedAsync(string record) =>
        EventuallyAsync(() => Uploads().Any(line => line.StartsWith(record)));

    public static async Task EventuallyAsync(Func<bool> condition)
    {
        // Tries up to 500 times, 10 ms apart, which is about five seconds; the final assert checks
        // once more, so a condition met during the last wait still passes.
        for (int i = 0; i < 500 && !condition(); i++)
        {
            await Task.Delay(10);
        }

        Assert.True(condition());
    }

    /// <summary>Waits until an account's logger has its native logger; the calls of one that
    /// is invalidated before are dropped.</summary>
    public static Task ActiveAsync(IRecorderLogger logger) =>
        EventuallyAsync(() => ((Scope)logger).IsActive);

    public static Task TokenAsync(IRecorderLogger logger, string token) =>
        EventuallyAsync(() => logger.RecorderAuthToken.TryGetCurrentState(out var t) && t == token);
}

internal sealed class ShutDownReason : IScopeInvalidationReason
{
}

/// <summary>A native logger that records the calls it takes; the event code
/// <c>Invalid</c> makes it throw, and a duration event takes as long as it says.</summary>
internal sealed class RecordingLogger : RecorderLogger
{
    /// <summary>
    /// Calls that are not overridden here go to a base logger built without a RecorderState, so
    /// they upload nothing and are not listed.
    /// </summary>
    public List<string> Calls { get; } = new();

    public override void LogInstantEvent(
        BattlestarEventCode eventCode, RecordDetails? recordDetails = null)
    {
        if (eventCode == BattlestarEventCode.Invalid)
        {
            throw new InvalidOperationException("native fault");
        }

        Calls.Add($"{eventCode}");
    }

    public override void LogDurationEvent(BattlestarEventCode eventCode, long durationMillis)
    {
        // A 3000 ms event really blocks for three seconds, which is long enough to trip the
        // queue's still-ongoing warning.
        Thread.Sleep((int)durationMillis);
        Calls.Add($"{eventCode} {durationMillis}ms");
    }

    /// <summary>
    /// Replaces the base Dispose, so its count and summary uploads never run.
    /// </summary>
    public override void Dispose() => Calls.Add("Dispose");
}

internal sealed class RecordingCrashReporter : ICrashReporter
{
    public List<string> Crashes { get; } = new();

    public void RecordSimulatedCrash(string name, Exception exception) => Crashes.Add(name);
}
