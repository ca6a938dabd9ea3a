/*
 * The update state the Updates page and the flyout show, over the engine's Updates: a check asks
 * the site (SluiceServices.Site) at most once a day, or at once when asked by hand, and keeps the
 * release it found. Changed fires when a check starts and ends, and on a skip. The download and the
 * install are the Updates page's, through Updates.DownloadVerifiedAsync and Updates.Apply.
 */
using SelroNix.Ui;

namespace Sluice.Services;

public static class SluiceUpdates
{
    public const string Slug = "sluice";

    public static event Action? Changed;

    public static bool Checking { get; private set; }

    /// <summary>A newer release, once a check has found one.</summary>
    public static UpdateRelease? Found { get; private set; }

    /// <summary>The release notes bundled with this build.</summary>
    public static IReadOnlyList<ReleaseNote> Notes { get; } = ReleaseNotes.Load();

    public static string NotesUrl => Updates.Site + "/downloads";

    /// <summary>A check by hand asks now, and offers a version that was skipped.</summary>
    public static async Task CheckAsync(bool manual)
    {
        if (Checking) return;
        Checking = true;
        Changed?.Invoke();
        try { Found = await Updates.FindDailyAsync(Slug, Updates.CurrentVersion, force: manual, site: SluiceServices.Site); }
        finally
        {
            Checking = false;
            Changed?.Invoke();
        }
    }

    /// <summary>Stops offering the found version; the next one is offered afresh.</summary>
    public static void Skip()
    {
        if (Found is null) return;
        Updates.Skip(Slug, Found);
        Found = null;
        Changed?.Invoke();
    }
}
