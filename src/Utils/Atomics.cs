using System.Threading;

namespace Google.Hpe.Utils;

/// <summary>An int that is read, written and compared-and-set atomically, in place.</summary>
public struct AtomicInteger
{
    private int _value;

    public int Value
    {
        get => Volatile.Read(ref _value);
        set => Volatile.Write(ref _value, value);
    }

    /// <summary>Sets the value to <paramref name="update"/> if it is <paramref name="expected"/>.
    /// </summary>
    /// <returns>true, if the value was set</returns>
    public bool CompareAndSet(int expected, int update)
    {
        return Interlocked.CompareExchange(ref _value, update, expected) == expected;
    }
}

/// <summary>A bool that is read, written and compared-and-set atomically, in place.</summary>
public struct AtomicBoolean
{
    private AtomicInteger _value;

    public bool Value
    {
        get => _value.Value != 0;
        set => _value.Value = value ? 1 : 0;
    }

    /// <inheritdoc cref="AtomicInteger.CompareAndSet"/>
    public bool CompareAndSet(bool expected, bool update)
    {
        return _value.CompareAndSet(expected ? 1 : 0, update ? 1 : 0);
    }
}

/// <summary>A reference that is read, written and swapped atomically, in place.</summary>
public struct AtomicReference<T> where T : class
{
    private T? _value;

    public T? Value
    {
        get => Volatile.Read(ref _value);
        set => Volatile.Write(ref _value, value);
    }

    /// <summary>Sets the value to <paramref name="update"/>.</summary>
    /// <returns>the value before</returns>
    public T? GetAndSet(T? update)
    {
        return Interlocked.Exchange(ref _value, update);
    }
}
