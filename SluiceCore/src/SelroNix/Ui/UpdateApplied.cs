/*
 * Tells whether an update swapped files in place or started an installer.
 */
namespace SelroNix.Ui;

/// <summary>How an update was put in place.</summary>
public enum UpdateApplied
{
    Swapped,
    InstallerStarted,
}
