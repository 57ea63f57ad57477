using System;
using System.Threading.Tasks;
using Google.Hpe.Utils;

namespace Google.Hpe.Scoping;

/// <summary>
/// A scope that serves a value to the scopes that it guards. The value is made when the scope
/// activates, that is, after its parent's activation.
/// </summary>
public class Scoped<T> : Scope
{
    private readonly Func<T> _valueFactory;

    public Scoped(string name, Func<T> valueFactory) : base(name)
    {
        _valueFactory = Require.NotNull(valueFactory);
    }

    /// <summary>The value served, once this scope is active.</summary>
    public T Value { get; private set; } = default!;

    protected override Task OnActivatingAsync()
    {
        Value = _valueFactory();
        return Task.CompletedTask;
    }
}
