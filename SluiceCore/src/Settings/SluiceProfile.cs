/*
 * A named set of settings for one place, bound to the networks it is used on. Capture takes the
 * firewall mode from the settings as they stand.
 */
using Sluice.Core.Firewall;

namespace Sluice.Core.Settings;

/// <summary>A location's settings (Home, Work, Travel…), switched by hand or by network name.</summary>
public sealed class SluiceProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    /// <summary>The networks whose connection switches to this profile.</summary>
    public List<string> NetworkNames { get; set; } = new();
    public FirewallMode FirewallMode { get; set; }

    public static SluiceProfile Capture(string name, SluiceSettings settings) =>
        new() { Name = name, FirewallMode = settings.FirewallMode };
}
