using System.Collections.Generic;

namespace Google.Play.Games.Metrics;

/// <summary>Named values attached to a record.</summary>
public sealed class RecordDetails : Dictionary<string, long>
{
}

/// <summary>The values of the dimensions that hold for every record of the session.</summary>
public sealed class SessionInvariants : Dictionary<BattlestarDimensionCode, string>
{
}

/// <summary>Named values that hold for the whole program.</summary>
public sealed class GlobalState : Dictionary<string, string>
{
}
