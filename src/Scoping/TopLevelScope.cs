using System.Threading.Tasks;

namespace Google.Hpe.Scoping;

/// <summary>The root scope, which the program creates at start.</summary>
public sealed class TopLevelScope : Scope
{
    public void Install(Module<TopLevelScope> module)
    {
        Adopt(module);
    }

    /// <summary>Activates this scope and the modules installed in it.</summary>
    /// <returns>A task that completes when the activation of all that it holds is over.
    /// </returns>
    public Task ActivateAsync() => RunActivationAsync();
}
