using System;

namespace Google.Hpe.Utils;

/// <summary>
/// State checks: they throw <see cref="InvalidOperationException"/> when the program is not
/// in the state that the caller relies on.
/// </summary>
public static class Check
{
    /// <summary>Throws when <paramref name="condition"/> is false.</summary>
    public static void True(bool condition)
    {
        if (!condition)
        {
            throw new InvalidOperationException("Check failed");
        }
    }
}

public static class CheckExtensions
{
    /// <summary>Returns <paramref name="value"/>; throws when it is null.</summary>
    public static T Check<T>(this T? value) where T : class
    {
        return value ?? throw new InvalidOperationException($"{typeof(T).Name} is not set");
    }
}
