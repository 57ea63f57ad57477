// Does the host's part: starts the recorder module as the game service does, records through
// it before and after an account signs in, and shuts it down.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Observables;
using Google.Play.Games.CrashReport;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Recorder.Impl;
using Google.Play.Games.Service.Util;

// A fresh temporary folder, passed as the recorder's native library folder; the upload file is
// later read from it.
string dllDir = Directory.CreateTempSubdirectory("recorder").FullName;
var environment = new BattlestarEnvironment
{
    RecorderDelegateLibDllDir = dllDir,
    RecorderLogSource = 1234,
    VersionCode = "26.12.1",
    RecorderBattlestarWindowsId = "windows-id-1",
    ReleaseChannel = "stable",
    WindowsVersion = "10.0.22631",
};
var recorderModule = new RecorderModule(
    new CrashReporter(), new RecorderFactory(environment, new CultureProvider()), new AsyncTimer());
var accounts = new AccountService();
var topLevelScope = new TopLevelScope();
// Installing only adopts the modules as children; they activate after the top-level scope itself
// becomes active, and awaiting ActivateAsync waits for all of that.
topLevelScope.Install(recorderModule);
topLevelScope.Install(accounts);
await topLevelScope.ActivateAsync();

IRecorderLogger global = recorderModule.GlobalRecorderLogger;
global.LogInstantEvent(BattlestarEventCode.ServiceStarted, new RecordDetails { ["attempt"] = 1 });
global.LogDurationEvent(BattlestarEventCode.ServiceStartupDuration, 420);
// The two plain increments are counted together, and the descriptor call keeps a separate count
// for descriptor 7.
global.IncrementHighFrequencyEvent(BattlestarEventCode.ApiCalled);
global.IncrementHighFrequencyEvent(BattlestarEventCode.ApiCalled);
global.IncrementHighFrequencyEventWithDescriptor(BattlestarEventCode.ApiCalled, 7);
// A later call adds 500 to this same summarized metric.
global.IncrementSummarizedMetric(BattlestarEventCode.BytesDownloaded, 1000);
global.MergeSummarizedMetric(BattlestarEventCode.BytesDownloaded, new RecordDetails { ["files"] = 3 });

AccountController account = accounts.AddAccount("player@example.com");
// This account's records carry its token only once it is signed in, so the sign-in and the wait
// follow.
IRecorderLogger accountLogger = recorderModule.GetAccountRecorderLogger(account);
accountLogger.LogInstantEvent(BattlestarEventCode.AccountSignedIn);
account.SignIn("access-token-1");
await WaitForTokenAsync(accountLogger);

// From here the global logger records through the account's logger, so its token must be awaited
// again.
recorderModule.SetGlobalRecorderAccountPreference(account);
await WaitForTokenAsync(global);
global.LogInstantEvent(BattlestarEventCode.ApiCalled);
global.IncrementSummarizedMetric(BattlestarEventCode.BytesDownloaded, 500);
global.RecorderAuthToken.TryGetCurrentState(out string? globalToken);
Console.WriteLine($"GlobalRecorderLogger.RecorderAuthToken: {globalToken}");

// A Scoped serves its value only once active, so it is read after activation has been awaited.
IRecorderState recorderState = recorderModule.RecorderState.Value;
// Merging overwrites any Language dimension already there.
recorderState.MergeSessionInvariants(
    new SessionInvariants { [BattlestarDimensionCode.Language] = "fr" });
recorderState.AddTestCode(77);
Console.WriteLine("Session invariants: " + string.Join(", ",
    recorderState.GetSessionInvariants().Select(i => $"{i.Key}={i.Value}")));
Console.WriteLine("Test codes: " + string.Join(", ", recorderState.GetTestCodes()));

// Shutdown flushes the loggers and disposes the state before the upload file is read.
recorderModule.ShutDownRecorder(new ExampleShutDownReason());
Console.WriteLine($"Uploaded to {RecorderState.UploadFileName}:");
foreach (string line in File.ReadLines(Path.Combine(dllDir, RecorderState.UploadFileName)))
{
    Console.WriteLine(line);
}

static async Task WaitForTokenAsync(IRecorderLogger logger)
{
    // The stream yields the current token first, then each change; returning ends the enumeration
    // and disposes its subscription, and with no cancellation it waits for as long as no token
    // arrives.
    await foreach (string token in logger.RecorderAuthToken.AllChangesAsync(CancellationToken.None))
    {
        if (token != "")
        {
            return;
        }
    }
}

/// <summary>The host is exiting.</summary>
internal sealed class ExampleShutDownReason : IScopeInvalidationReason
{
}
