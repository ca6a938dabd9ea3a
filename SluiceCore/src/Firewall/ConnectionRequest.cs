using Sluice.Core.Traffic;

namespace Sluice.Core.Firewall;

/// <summary>A connection an application is making, put to the users to allow or refuse.</summary>
public sealed record ConnectionRequest(AppIdentity App, string Remote, ushort RemotePort, byte Protocol);
