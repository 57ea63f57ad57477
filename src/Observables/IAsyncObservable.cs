using System;
using System.Diagnostics.CodeAnalysis;

namespace Google.Play.Games.Observables;

/// <summary>A value whose changes can be observed.</summary>
public interface IAsyncObservable<out T>
{
    /// <summary>
    /// Calls <paramref name="onNext"/> with the current state, then with each change, until the
    /// returned subscription is disposed.
    /// </summary>
    IDisposable Subscribe(Action<T> onNext);
}

/// <summary>An observable that always has a current state.</summary>
public interface IStateObservable<T> : IAsyncObservable<T>
{
    bool TryGetCurrentState([MaybeNullWhen(false)] out T state);
}
