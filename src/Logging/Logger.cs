using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Google.Play.Games.Logging;

/// <summary>
/// Writes log lines to standard error, one a call: level, tag, message.
/// </summary>
public sealed class Logger
{
    private readonly string _tag;

    private Logger(string tag)
    {
        _tag = tag;
    }

    /// <summary>A logger tagged with the name of the type whose member calls this.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Logger ForEnclosingType()
    {
        return ForTag(new StackFrame(1).GetMethod()?.DeclaringType?.Name ?? "?");
    }

    public static Logger ForTag(string tag) => new Logger(tag);

    public void Debug(string message) => Write("D", message);

    public void Info(string message) => Write("I", message);

    public void Warn(params string[] messageParts) => Write("W", string.Join(" ", messageParts));

    public void Error(string message) => Write("E", message);

    private void Write(string level, string message)
    {
        Console.Error.WriteLine($"{level} {_tag}: {message}");
    }
}
