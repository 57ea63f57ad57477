// Stand-in for the sign-in service of the game service, which signs accounts in with Google and
// refreshes their access tokens. Here the program adds accounts, signs them in with the access
// token it gives, gives new tokens, signs them out and removes them.
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Play.Games.Observables;

namespace Google.Hpe.Service.Accounts;

/// <summary>The accounts on this machine.</summary>
public sealed class AccountService : Module<TopLevelScope>
{
    public AccountController AddAccount(string email)
    {
        var account = new AccountController(email);
        Adopt(account);
        return account;
    }
}

/// <summary>An account, and its scope: valid until the account is removed.</summary>
public sealed class AccountController : Scope, IAccountController
{
    private readonly MutableObservable<Scoped<IAuthenticatedAccountController>?>
        _authenticatedScope = new(null);

    internal AccountController(string email) : base("Account")
    {
        Email = email;
    }

    public string Email { get; }

    public Scope GetEnclosingAccountScope() => this;

    public Scoped<IAuthenticatedAccountController> GetAuthenticatedScope() =>
        _authenticatedScope.GetCurrentState()!;

    public async Task WaitForNextAuthenticatedScopeAsync(CancellationToken ct)
    {
        await foreach (var scope in _authenticatedScope.AsStateObservable.AllChangesAsync(ct))
        {
            if (scope is { IsValid: true })
            {
                return;
            }
        }
    }

    public void SignIn(string accessToken)
    {
        var account = new AuthenticatedAccount(accessToken);
        var scope = new Scoped<IAuthenticatedAccountController>("Authenticated", () => account);
        Adopt(scope);
        _authenticatedScope.Commit(scope);
    }

    /// <summary>Gives the signed-in account a new access token.</summary>
    public void SetAccessToken(string accessToken) =>
        ((AuthenticatedAccount)GetAuthenticatedScope().Value).AccessToken.Commit(accessToken);

    public void SignOut() => GetAuthenticatedScope().Invalidate(null);

    public void Remove() => Invalidate(new AccountRemovedReason());

    private sealed class AuthenticatedAccount : IAuthenticatedAccountController
    {
        public AuthenticatedAccount(string accessToken)
        {
            AccessToken = new MutableObservable<string>(accessToken);
        }

        public MutableObservable<string> AccessToken { get; }

        public IStateObservable<string> ObservableAccessToken => AccessToken.AsStateObservable;
    }
}
