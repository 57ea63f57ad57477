using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.Accounts;

/// <summary>An account on this machine.</summary>
public interface IAccountController
{
    string Email { get; }

    /// <summary>The scope of the account: valid while the account is on the machine.</summary>
    Scope GetEnclosingAccountScope();

    /// <summary>The scope of the latest sign-in: active while signed in.</summary>
    Scoped<IAuthenticatedAccountController> GetAuthenticatedScope();

    /// <summary>Completes when the account has a valid authenticated scope.</summary>
    Task WaitForNextAuthenticatedScopeAsync(CancellationToken ct);
}

/// <summary>A signed-in account.</summary>
public interface IAuthenticatedAccountController
{
    IStateObservable<string> ObservableAccessToken { get; }
}

/// <summary>The account was removed from the machine.</summary>
public sealed class AccountRemovedReason : IScopeInvalidationReason
{
}
