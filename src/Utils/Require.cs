using System;

namespace Google.Hpe.Utils;

/// <summary>
/// Argument checks that return the checked argument, so that they can be used inline.
/// </summary>
public static class Require
{
    /// <summary>Returns <paramref name="value"/>; throws when it is null.</summary>
    public static T NotNull<T>(T? value) where T : class
    {
        return value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>Returns <paramref name="value"/>; throws when it is null or empty.</summary>
    public static string NotEmpty(string? value)
    {
        return string.IsNullOrEmpty(value)
            ? throw new ArgumentException("Value must not be null or empty", nameof(value))
            : value;
    }

    /// <inheritdoc cref="NotNull{T}"/>
    public static T RequireNotNull<T>(this T? value) where T : class => NotNull(value);

    /// <inheritdoc cref="NotEmpty"/>
    public static string RequireNotEmpty(this string? value) => NotEmpty(value);
}
