/*
 * Decides once, when the class is first used, whether demo mode is on, from an environment
 * variable or a command-line argument. It also names the temporary folder that holds demo data.
 */
namespace Sluice.Core.Demo;

/// <summary>
/// Demo / showcase mode — synthetic apps, traffic, alerts, and remote PC for video demos.
/// Enable with environment variable <c>SELRONIX_DEMO=1</c> or command-line <c>--demo</c>.
/// Uses an isolated working folder and a separate single-instance marker (does not replace a real running instance).
/// </summary>
public static class DemoMode
{
    public const string EnvironmentVariable = "SELRONIX_DEMO";
    public const string Argument = "--demo";

    /// <summary>Separate mutex marker — Demo can run even when another Sluice instance is open.</summary>
    public const string MarkerName = @"Local\SelroNix.Sluice.Demo";

    /// <summary>
    /// Read once at type initialisation, so setting the variable after startup has no effect.
    /// </summary>
    public static bool IsOn { get; } = Detect(Environment.GetEnvironmentVariable(EnvironmentVariable), Environment.GetCommandLineArgs());

    /// <summary>Working copy of settings, database, and logs — never touches the real install.</summary>
    public static string Folder { get; } = Path.Combine(Path.GetTempPath(), "Sluice-demo");

    public static bool Detect(string? variable, IEnumerable<string> arguments)
    {
        var v = variable?.Trim();
        // After trimming, only 1 or three casings of true count. Anything else, such as yes, falls
        // through to the argument check, which ignores case.
        if (v is "1" or "true" or "TRUE" or "True") return true;
        return arguments.Any(a => string.Equals(a, Argument, StringComparison.OrdinalIgnoreCase));
    }
}
