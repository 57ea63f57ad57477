namespace Google.Hpe.Scoping;

/// <summary>A part of the program that a <typeparamref name="TScope"/> installs.</summary>
public abstract class Module<TScope> : Scope where TScope : Scope
{
}
