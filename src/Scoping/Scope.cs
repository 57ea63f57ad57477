using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

namespace Google.Hpe.Scoping;

/// <summary>Why a scope was invalidated.</summary>
public interface IScopeInvalidationReason
{
}

/// <summary>
/// A part of the program with a lifecycle: new, activating, active, invalidated. A scope
/// becomes active once <see cref="OnActivatingAsync"/> is done, and then starts the children
/// that it adopted. Its invalidation invalidates its children and the scopes that it guards,
/// with the same reason.
/// </summary>
/// <remarks>It is thread safe.</remarks>
public class Scope
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private enum State
    {
        New,
        Activating,
        Active,
        Invalidated
    }

    private readonly object _mutex = new();
    private readonly List<Scope> _children = new();
    private readonly List<Scope> _guarded = new();
    private readonly CancellationTokenSource _invalidationSource = new();
    private readonly TaskCompletionSource _activated =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _invalidated =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private volatile State _state = State.New;
    private IScopeInvalidationReason? _invalidationReason;

    public Scope() : this(null)
    {
    }

    public Scope(string? name)
    {
        Name = name ?? GetType().Name;
    }

    public string Name { get; }

    public bool IsActive => _state == State.Active;

    /// <summary>Whether this scope became active at some time, even if it is invalidated now.
    /// </summary>
    public bool WasActive => _activated.Task.IsCompleted;

    public bool IsInvalidated => _state == State.Invalidated;

    public bool IsValid => !IsInvalidated;

    /// <summary>Cancelled when this scope is invalidated.</summary>
    public CancellationToken InvalidationToken => _invalidationSource.Token;

    /// <summary>Prepares this scope; it becomes active when this is done.</summary>
    protected virtual Task OnActivatingAsync() => Task.CompletedTask;

    /// <summary>Runs in the background once this scope is active.</summary>
    protected virtual Task OnActiveAsync() => Task.CompletedTask;

    /// <summary>Called exactly once, when this scope is invalidated.</summary>
    /// <param name="dependentInvalidationTask">Completes when the children and the guarded
    /// scopes have been invalidated.</param>
    protected virtual Task OnInvalidatedAsync(Task dependentInvalidationTask) =>
        dependentInvalidationTask;

    /// <summary>
    /// Makes <paramref name="child"/> a child of this scope: it starts when this scope becomes
    /// active, or at once if it already is, and it is invalidated with this scope.
    /// </summary>
    protected void Adopt(Scope child)
    {
        if (AddDependent(_children, child.RequireNotNull()) == State.Active)
        {
            _ = child.RunActivationAsync();
        }
    }

    /// <summary>
    /// Waits until each guardian is active; from then on, the invalidation of any of them
    /// invalidates this scope with its reason.
    /// </summary>
    /// <exception cref="OperationCanceledException">This scope or a guardian was invalidated
    /// first.</exception>
    protected async Task AddGuardiansAsync(params Scope[] guardians)
    {
        foreach (Scope guardian in guardians)
        {
            guardian.AddDependent(guardian._guarded, this);
        }

        foreach (Scope guardian in guardians)
        {
            await guardian._activated.Task.WaitAsync(InvalidationToken);
        }
    }

    /// <inheritdoc cref="AddGuardiansAsync(Scope[])"/>
    /// <returns>The value that <paramref name="guardian"/> serves.</returns>
    protected async Task<T> AddGuardiansAsync<T>(Scoped<T> guardian)
    {
        await AddGuardiansAsync(new Scope[] { guardian });
        return guardian.Value;
    }

    /// <summary>Calls something once <paramref name="guardian"/> is active.</summary>
    protected WhenActiveClause WhenActive(Scope guardian)
    {
        return new WhenActiveClause(this, guardian.RequireNotNull());
    }

    public IScopeInvalidationReason? FindInvalidationReason()
    {
        using (Lock.On(_mutex))
        {
            return _invalidationReason;
        }
    }

    /// <summary>Completes when this scope is invalidated and its
    /// <see cref="OnInvalidatedAsync"/> is done.</summary>
    public Task WaitForInvalidationAsync() => _invalidated.Task;

    /// <summary>Invalidates this scope, unless it already is.</summary>
    public void Invalidate(IScopeInvalidationReason? reason)
    {
        InvalidateAsync(reason);
    }

    private Task InvalidateAsync(IScopeInvalidationReason? reason)
    {
        Scope[] dependents;
        using (Lock.On(_mutex))
        {
            if (_state == State.Invalidated)
            {
                return _invalidated.Task;
            }

            _state = State.Invalidated;
            _invalidationReason = reason;
            dependents = _children.Concat(_guarded).ToArray();
            _children.Clear();
            _guarded.Clear();
        }

        _invalidationSource.Cancel();
        Task dependentInvalidationTask =
            Task.WhenAll(dependents.Select(dependent => dependent.InvalidateAsync(reason)));
        RunOnInvalidatedAsync(dependentInvalidationTask);
        return _invalidated.Task;
    }

    private async void RunOnInvalidatedAsync(Task dependentInvalidationTask)
    {
        try
        {
            await OnInvalidatedAsync(dependentInvalidationTask);
        }
        catch (Exception e)
        {
            _log.Error($"{Name} failed to handle its invalidation: {e}");
        }
        finally
        {
            _invalidated.TrySetResult();
        }
    }

    /// <returns>The state of this scope when <paramref name="dependent"/> was added.</returns>
    private State AddDependent(List<Scope> dependents, Scope dependent)
    {
        State state;
        IScopeInvalidationReason? reason;
        using (Lock.On(_mutex))
        {
            state = _state;
            reason = _invalidationReason;
            if (state != State.Invalidated)
            {
                dependents.RemoveAll(other => other.IsInvalidated);
                dependents.Add(dependent);
            }
        }

        if (state == State.Invalidated)
        {
            dependent.Invalidate(reason);
        }

        return state;
    }

    /// <summary>
    /// Activates this scope, then its children.
    /// </summary>
    /// <returns>A task that completes when the activation of this scope and of all of its
    /// children is over, whether they became active or not.</returns>
    private protected async Task RunActivationAsync()
    {
        using (Lock.On(_mutex))
        {
            if (_state != State.New)
            {
                return;
            }

            _state = State.Activating;
        }

        try
        {
            await OnActivatingAsync();
        }
        catch (Exception e)
        {
            if (e is not OperationCanceledException)
            {
                _log.Error($"{Name} failed to activate: {e}");
            }

            Invalidate(null);
            return;
        }

        Scope[] children;
        using (Lock.On(_mutex))
        {
            if (_state != State.Activating)
            {
                return;
            }

            _state = State.Active;
            children = _children.ToArray();
        }

        _activated.TrySetResult();
        RunOnActiveAsync();
        await Task.WhenAll(children.Select(child => child.RunActivationAsync()));
    }

    private async void RunOnActiveAsync()
    {
        try
        {
            await Task.Run(OnActiveAsync);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            _log.Error($"{Name} failed while active: {e}");
        }
    }

    /// <summary>What is called once a guardian is active.</summary>
    public sealed class WhenActiveClause
    {
        private readonly Scope _caller;
        private readonly Scope _guardian;

        internal WhenActiveClause(Scope caller, Scope guardian)
        {
            _caller = caller;
            _guardian = guardian;
        }

        /// <summary>
        /// Once the guardian, a <see cref="Scoped{T}"/>, is active, calls
        /// <paramref name="call"/> with its value and a token that is cancelled when the
        /// guardian or the caller is invalidated.
        /// </summary>
        /// <returns>The scope of the call, invalidated with the guardian or the caller.</returns>
        public Scope AsyncCall<T>(Func<T, CancellationToken, Task> call)
        {
            var callScope = new CallScope<T>((Scoped<T>)_guardian, call.RequireNotNull());
            _caller.Adopt(callScope);
            return callScope;
        }
    }

    private sealed class CallScope<T> : Scope
    {
        private readonly Scoped<T> _guardian;
        private readonly Func<T, CancellationToken, Task> _call;
        private T _value = default!;

        public CallScope(Scoped<T> guardian, Func<T, CancellationToken, Task> call)
            : base(guardian.Name + ".AsyncCall")
        {
            _guardian = guardian;
            _call = call;
        }

        protected override async Task OnActivatingAsync()
        {
            _value = await AddGuardiansAsync(_guardian);
        }

        protected override Task OnActiveAsync() => _call(_value, InvalidationToken);
    }
}
