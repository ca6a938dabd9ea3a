/*
 * Gives the fixed category text for log entries. Two values differ from their member names: Cap is
 * "Data cap" and App is "Sluice".
 */
namespace Sluice.Core.Storage;

/// <summary>The categories a log entry can be filed under.</summary>
public static class LogKind
{
    public const string Limit = "Limit";
    public const string Rule = "Rule";
    public const string Cap = "Data cap";
    public const string Settings = "Settings";
    public const string Licence = "Licence";
    public const string Error = "Error";
    public const string Firewall = "Firewall";
    public const string Alert = "Alert";
    public const string App = "Sluice";
}
