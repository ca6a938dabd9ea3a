/*
 * The app reference kept in rule settings; ExeName, the lower-case file name of ExePath or else
 * Key, is excluded from JSON.
 */
using System.Text.Json.Serialization;

namespace Sluice.Core.Rules;

/// <summary>An app a rule points at, kept by path as well as name.</summary>
public sealed class AppRef
{
    public string Key { get; set; } = "";
    public string? ExePath { get; set; }
    public string DisplayName { get; set; } = "";

    [JsonIgnore] public string ExeName => Path.GetFileName(ExePath ?? Key).ToLowerInvariant();
}
