/*
 * Describes one update asset. ParsedVersion re-parses Version on each read and throws if Version
 * isn't a valid version string.
 */
namespace SelroNix.Ui;

/// <summary>The asset to install, resolved and validated from a release's checksums.txt.</summary>
public sealed record UpdateRelease(string FileName, string Version, string Url, long SizeBytes, string Sha256)
{
    /// <summary>Normalized version of <see cref="Version"/> — see <see cref="Updates.Normalize"/>.</summary>
    public Version ParsedVersion => Updates.Normalize(System.Version.Parse(Version));
    /// <summary>
    /// Installers are recognised only by "Setup" in the file name, in any letter case.
    /// </summary>
    public bool IsInstaller => FileName.Contains("Setup", StringComparison.OrdinalIgnoreCase);
}
