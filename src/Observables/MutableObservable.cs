using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Google.Hpe.Utils;

namespace Google.Play.Games.Observables;

/// <summary>
/// A state that its owner commits and others observe through <see cref="AsStateObservable"/>.
/// </summary>
/// <remarks>It is thread safe; observers are called under <see cref="SyncRoot"/>, in the order
/// of the commits.</remarks>
public sealed class MutableObservable<T>
{
    private readonly List<Action<T>> _observers = new();
    private T _state;

    public MutableObservable(T initialState, object? syncRoot = null)
    {
        _state = initialState;
        SyncRoot = syncRoot ?? new object();
        AsStateObservable = new ReadOnlyView(this);
    }

    /// <summary>The lock that guards the state.</summary>
    public object SyncRoot { get; }

    /// <summary>A read-only view of this state.</summary>
    public IStateObservable<T> AsStateObservable { get; }

    public T GetCurrentState()
    {
        using (Lock.On(SyncRoot))
        {
            return _state;
        }
    }

    /// <summary>Makes <paramref name="state"/> the current state and tells the observers, if it
    /// differs from the current one.</summary>
    public void Commit(T state)
    {
        using (Lock.On(SyncRoot))
        {
            if (EqualityComparer<T>.Default.Equals(_state, state))
            {
                return;
            }

            _state = state;
            foreach (Action<T> observer in _observers.ToArray())
            {
                observer(state);
            }
        }
    }

    private sealed class ReadOnlyView : IStateObservable<T>
    {
        private readonly MutableObservable<T> _owner;

        public ReadOnlyView(MutableObservable<T> owner)
        {
            _owner = owner;
        }

        public bool TryGetCurrentState([MaybeNullWhen(false)] out T state)
        {
            state = _owner.GetCurrentState();
            return true;
        }

        public IDisposable Subscribe(Action<T> onNext)
        {
            using (Lock.On(_owner.SyncRoot))
            {
                onNext(_owner._state);
                _owner._observers.Add(onNext);
            }

            return new Subscription(() =>
            {
                using (Lock.On(_owner.SyncRoot))
                {
                    _owner._observers.Remove(onNext);
                }
            });
        }
    }

    private sealed class Subscription(Action unsubscribe) : IDisposable
    {
        public void Dispose() => unsubscribe();
    }
}
