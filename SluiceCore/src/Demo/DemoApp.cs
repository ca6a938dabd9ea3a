/*
 * Declares immutable records that pair an app identity with demo traffic figures and its endpoint
 * list.
 */
using Sluice.Core.Traffic;

namespace Sluice.Core.Demo;

/// <summary>
/// One destination an app talks to.
/// </summary>
public sealed record DemoEndpoint(
    string Address,
    string HostName,
    ushort Port,
    byte Protocol,
    double Share);

public sealed record DemoApp(
    AppIdentity App,
    double DownPerSecond,
    double UpPerSecond,
    double DailyGigabytes,
    double UpShare,
    DemoPattern Pattern,
    IReadOnlyList<DemoEndpoint> Endpoints,
    string? Signer = null,
    bool Running = true)
{
    /// <summary>
    /// Uses App.Key when ExePath is null, then keeps only the last path segment, so "/opt/Foo.EXE"
    /// gives "foo.exe".
    /// </summary>
    public string ExeName => System.IO.Path.GetFileName(App.ExePath ?? App.Key).ToLowerInvariant();
}
