/*
 * Describes the client that sends the records as a build version and a client type.
 */
namespace Google.Hpe.Shared.V1;

/// <summary>Which client sends the records.</summary>
public sealed class BattlestarClientInfo
{
    public string BuildVersion { get; set; } = "";

    public Types.BattlestarClientType BattlestarClientType { get; set; }

    /// <summary>
    /// For example, PgsWindowsApp with build "26.12.1" prints "PgsWindowsApp/26.12.1".
    /// </summary>
    public override string ToString() => $"{BattlestarClientType}/{BuildVersion}";

    public static class Types
    {
        public enum BattlestarClientType
        {
            Unknown = 0,
            PgsWindowsApp = 1
        }
    }
}
