using System;

namespace Sluice.Core.Traffic;

/// <summary>A process we can show as an app: a stable key, the exe it runs from, and a name.</summary>
public sealed record AppIdentity(string Key, string ExePath, string DisplayName)
{
    /// <summary>Windows paths are case-insensitive, so the key is the lowercased path.</summary>
    public static string KeyFor(string exePath) => exePath.ToLowerInvariant();
}
