/*
 * Owns the flyout's row list and keeps it in step with the saved settings. Each monitor sample
 * arrives through Update, which either refreshes the rows in place or rebuilds the order from
 * FlyoutLayout.Arrange by moving, creating and removing rows. Slider moves come back through
 * OnRowStepChanged and OnGroupStepChanged, which write settings, call the settingsChanged callback
 * and raise events for the owner to enforce. ResetAll and ReloadSliders set _resetting, so the
 * per-row handler updates settings without saving or notifying for each row. Captions everywhere
 * read the static Ui.Ladder, so each change to it is followed by a refresh of every row.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml.Media;
using Sluice.Core.Limits;
using Sluice.Core.Rules;
using Sluice.Core.Settings;
using Sluice.Core.Traffic;
using Sluice.Services;

namespace Sluice.ViewModels;

/// <summary>
/// The flyout's apps, ranked by use, each with its live rates and its cap slider.
/// </summary>
public sealed class MainViewModel : Observable
{
    private readonly SluiceSettings _settings;

    /// <summary>
    /// The callback that saves settings; it runs once per user change, and not per row while
    /// _resetting is set.
    /// </summary>
    private readonly Action _settingsChanged;

    private string? _notice;

    private int _unreadAlerts;

    /// <summary>
    /// True only inside ResetAll and ReloadSliders; it makes OnRowStepChanged stop once
    /// _settings.Limits is updated.
    /// </summary>
    private bool _resetting;

    private string _totals = "↓ 0 KB/s   ↑ 0 KB/s";

    public ObservableCollection<FlyoutItem> Rows { get; } = [];

    internal MainViewModel(SluiceSettings settings, Action settingsChanged)
    {
        _settings = settings;
        _settingsChanged = settingsChanged;

        // The measured line is in place before anything is built, so the first
        // rows are priced against it.
        Ui.Ladder = settings.Ladder();
    }

    /// <summary>Both configured line speeds in Mbps; 0 where one is not known.</summary>
    public double DownloadLinkMbps => _settings.DownloadLinkMbps;

    public double UploadLinkMbps => _settings.UploadLinkMbps;

    /// <summary>A row's limit changed by UI (a slider), so the owner can pass it on.</summary>
    internal event Action<AppRowViewModel>? RowLimitChanged;

    internal event Action<string>? SettingChanged;

    /// <summary>
    /// Sets the measured line speeds in Mbps: 0 forgets one (the sliders go back
    /// to the fixed ladders).
    /// </summary>
    public void SetLinkSpeed(double downloadMbps, double uploadMbps)
    {
        // Non-positive inputs are stored as 0, so (-5, 20) stores 0 down and 20 up.
        _settings.DownloadLinkMbps = downloadMbps > 0 ? downloadMbps : 0;
        _settings.UploadLinkMbps = uploadMbps > 0 ? uploadMbps : 0;
        // The ladder is rebuilt from settings before the refreshes below, so every raised caption
        // reads the new steps.
        Ui.Ladder = _settings.Ladder();

        // Every caption names steps, and what a step means has just changed.
        foreach (var row in AppRows)
        {
            row.RefreshLimitLabels();
        }

        foreach (var row in GroupRows)
        {
            row.RefreshLimit();
        }

        // Raises the all-apps captions and StatusText, whose line figures have just changed.
        RaiseAllApps();
        _settingsChanged();
        // The message shows the stored values, so a direction that was cleared shows as 0.
        SettingChanged?.Invoke(Ui.Ladder.HasLink
            ? $"Link speed set to {_settings.DownloadLinkMbps:0.#} Mbps down, {_settings.UploadLinkMbps:0.#} Mbps up."
            : "Link speed cleared; sliders use fixed steps.");
    }

    /// <summary>
    /// Typed views over Rows; each use enumerates the live collection again.
    /// </summary>
    private IEnumerable<AppRowViewModel> AppRows => Rows.OfType<AppRowViewModel>();

    internal int AppRowCount => AppRows.Count();

    private IEnumerable<GroupRowViewModel> GroupRows => Rows.OfType<GroupRowViewModel>();

    /// <summary>A group's limit changed by UI (its shared slider), so the owner can
    /// push the group's new step on.</summary>
    internal event Action<GroupRowViewModel>? GroupLimitChanged;

    /// <summary>
    /// Whether the rows must hold still: the pointer is pressed, on the list or
    /// a menu is open, or it moved too recently.
    /// </summary>
    public bool IsInteracting => ReorderHold.Holds(
        PointerPressed, MenuOpen, PointerOnList, LastPointerMoveUtc, DateTime.UtcNow);

    /// <summary>The pointer is over the rows.</summary>
    public bool PointerOnList { get; set; }

    /// <summary>The pointer is pressed over the flyout; moving a row out from
    /// under a grab would land it on another row's slider.</summary>
    public bool PointerPressed { get; set; }

    /// <summary>A right-click menu on a row is open.</summary>
    public bool MenuOpen { get; set; }

    /// <summary>When the pointer last moved over the flyout; DateTime.MinValue until then.</summary>
    public DateTime LastPointerMoveUtc { get; set; }

    /// <summary>
    /// Clears the pointer and menu flags, so a missed exit cannot hold a fresh
    /// presentation still.
    /// </summary>
    internal void ResetPointer()
    {
        // LastPointerMoveUtc is left alone, so a recent move still counts toward IsInteracting.
        PointerPressed = PointerOnList = MenuOpen = false;
    }

    /// <summary>The number of apps the user has hidden from the flyout.</summary>
    public int HiddenAppCount => _settings.HiddenApps.Count;

    public bool HasHiddenApps => HiddenAppCount > 0;

    public string HiddenAppsText => $"{HiddenAppCount} hidden";

    internal void RaiseHiddenApps()
    {
        Raise(nameof(HiddenAppCount));
        Raise(nameof(HasHiddenApps));
        Raise(nameof(HiddenAppsText));
    }

    /// <summary>
    /// The master limits switch. On keeps every saved cap (and fires the change
    /// so the enforcement policy reinstalls); off clears the policy but keeps the
    /// sliders and rules, so switching back restores the caps exactly.
    /// </summary>
    public bool LimitsEnabled
    {
        get => _settings.LimitsEnabled;
        set
        {
            // A repeated write returns early, with no save and no message.
            if (_settings.LimitsEnabled == value)
            {
                return;
            }

            _settings.LimitsEnabled = value;
            Raise(nameof(LimitsEnabled));
            Raise(nameof(StatusText));
            _settingsChanged();
            SettingChanged?.Invoke(value ? "Limits switched on." : "Limits paused (sliders and rules kept).");
        }
    }

    /// <summary>Raised when the all-apps slider changes by UI.</summary>
    internal event Action? AllAppsChanged;

    /// <summary>The value of the "All apps" slider: one cap on every app.</summary>
    public double AllAppsStep
    {
        get => _settings.AllAppsStep;
        set
        {
            // Math.Round rounds halves to even, so 6.5 gives 6 and 7.5 gives 8; the result is then
            // clamped to the valid steps.
            var step = LimitSteps.Clamp((int)Math.Round(value));
            if (step == _settings.AllAppsStep)
            {
                return;
            }

            // The setting is written before RaiseAllApps so the raised captions read the new step;
            // AllAppsChanged fires last, after the save.
            _settings.AllAppsStep = step;
            RaiseAllApps();
            _settingsChanged();
            AllAppsChanged?.Invoke();
        }
    }

    /// <summary>
    /// The same arrow rule as an app row's LimitText: "↓ " only when the step has a separate upload
    /// label, and " each" because the cap applies to every app.
    /// </summary>
    public string AllAppsText => LimitSteps.IsLimited(_settings.AllAppsStep)
        ? (Ui.Ladder.UpLabel(_settings.AllAppsStep) is null ? "" : "↓ ") + Ui.Ladder.Label(_settings.AllAppsStep) + " each"
        : "Unlimited";

    private void RaiseAllApps()
    {
        Raise(nameof(AllAppsStep));
        Raise(nameof(AllAppsText));
        Raise(nameof(StatusText));
    }

    /// <summary>Alerts that have fired but not been looked at.</summary>
    public int UnreadAlerts
    {
        get => _unreadAlerts;
        set
        {
            if (Set(ref _unreadAlerts, value))
            {
                Raise(nameof(HasUnreadAlerts));
            }
        }
    }

    public bool HasUnreadAlerts => _unreadAlerts > 0;

    /// <summary>"↓ 1.4 MB/s   ↑ 190 KB/s" for the header.</summary>
    public string Totals
    {
        get => _totals;
        set => Set(ref _totals, value);
    }

    public string? Notice
    {
        get => _notice;
        set
        {
            if (Set(ref _notice, value))
            {
                Raise(nameof(HasNotice));
            }
        }
    }

    public bool HasNotice => !string.IsNullOrEmpty(_notice);

    public bool IsEmpty => Rows.Count == 0;

    public string StatusText
    {
        get
        {
            // Counts the saved per-app caps that are limited, whether or not their rows are shown.
            var limited = _settings.Limits.Count(l => LimitSteps.IsLimited(l.Step));
            // With all apps capped, "paused" wins over every count; without it, having no per-app
            // caps gives the drag hint even while paused. For example, all apps capped, limits on
            // and 2 limited gives "Every app capped, 2 tighter".
            var head = LimitSteps.IsLimited(_settings.AllAppsStep)
                ? !LimitsEnabled
                    ? "Limits paused"
                    : limited == 0
                        ? "Every app capped"
                        : $"Every app capped, {limited} tighter"
                : limited == 0
                    ? "Drag a slider to limit an app"
                    : !LimitsEnabled
                        ? "Limits paused"
                        : limited == 1
                            ? "1 app limited"
                            : $"{limited} apps limited";
            return Ui.Ladder.HasLink
                ? $"{head} · Line {_settings.DownloadLinkMbps:0.#}/{_settings.UploadLinkMbps:0.#} Mbps"
                : head;
        }
    }

    /// <summary>
    /// Applies the ranking the monitor settled on.
    /// </summary>
    /// <remarks>
    /// Without a reorder, only the rows' rates and rule notes are re-read, so
    /// every slider is left exactly as it is. With one, the rows are moved,
    /// created or removed to match the new arrangement, but rows that held their
    /// place are left alone.
    /// </remarks>
    internal void Update(IReadOnlyList<AppRate> top, bool reorder,
        IReadOnlyDictionary<string, RuleLimit> ruleLimits,
        IReadOnlyList<AppRate> allRates, IReadOnlyList<AppGroup> groups)
    {
        // The largest total among the top apps scales the usage bars when no line is known; an
        // empty list gives 0. Whichever list byKey is built from must hold each key once, since
        // ToDictionary throws on a repeat.
        var busiest = top.Count == 0 ? 0 : top.Max(r => r.TotalBytesPerSecond);

        // Rates are looked up in the whole snapshot when there is one, in the
        // top apps otherwise.
        var byKey = allRates.Count > 0
            ? allRates.ToDictionary(r => r.App.Key)
            : top.ToDictionary(r => r.App.Key);

        // Without a reorder, no row is added, moved or removed. App rows missing from byKey keep
        // their last rates, but their rule note is still refreshed. Group rows sum from allRates,
        // so they show zero when it is empty.
        if (!reorder)
        {
            foreach (var item in Rows)
            {
                switch (item)
                {
                    case AppRowViewModel row:
                        if (byKey.TryGetValue(row.Key, out var rate))
                        {
                            row.Update(rate, busiest, Ui.Ladder);
                        }

                        row.SetRule(ruleLimits.GetValueOrDefault(row.Key));
                        break;
                    case GroupRowViewModel row:
                        row.Update(allRates);
                        break;
                }
            }

            return;
        }

        // Arrange returns the wanted entries in order, judging priority through settings; existing
        // maps each current row by its key, so app and group keys must not collide.
        var entries = FlyoutLayout.Arrange(top, groups, _settings.IsPriority);
        var existing = Rows.ToDictionary(r => r.Key);
        var diverged = false;

        // Walk the wanted order left to right: a row that is already there moves
        // to its place; a new entry is created and inserted in its final position.
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];

            if (existing.TryGetValue(entry.Key, out var row))
            {
                // With unique keys, rows before i already match entries 0 to i-1, so a matching
                // row sits at i or later and Move only pulls it forward. For example, rows A, B, C
                // and entries C, A, D: C moves from 2 to 0, A stays at 1, D is inserted at 2
                // giving C, A, D, B, and the tail loop drops B.
                var from = Rows.IndexOf(row);
                if (from != i)
                {
                    Rows.Move(from, i);
                    diverged = true;
                }
            }
            else
            {
                // An entry with no group makes an app row, otherwise a group row; both are hooked
                // to their step handler as they are created.
                row = entry.Group is null
                    ? CreateRow(entry.App!.App)
                    : CreateGroupRow(entry.Group);
                Rows.Insert(i, row);
                diverged = true;
            }

            // Every placed row, whether moved, kept or new, takes the entry's current data: group
            // rows adopt the settings object again and re-sum their rates, and app rows take their
            // indent, rates and rule note.
            if (row is GroupRowViewModel groupRow)
            {
                groupRow.SetGroup(entry.Group!);
                groupRow.Update(allRates);
            }
            else if (row is AppRowViewModel appRow)
            {
                appRow.UnderGroup = entry.InGroup;
                appRow.Update(entry.App!, busiest, Ui.Ladder);
                appRow.SetRule(ruleLimits.GetValueOrDefault(appRow.Key));
            }
        }

        // Rows past the wanted count are ones the layout dropped; each is unhooked before removal
        // so its slider can no longer write settings.
        while (Rows.Count > entries.Count)
        {
            if (Rows[^1] is AppRowViewModel last)
            {
                last.StepChanged -= OnRowStepChanged;
            }
            else if (Rows[^1] is GroupRowViewModel lastGroup)
            {
                lastGroup.StepChanged -= OnGroupStepChanged;
            }

            Rows.RemoveAt(Rows.Count - 1);
            diverged = true;
        }

        Raise(nameof(IsEmpty));

        // Tell the flyout the rows were rearranged.
        if (diverged)
        {
            RowsReordered?.Invoke();
        }
    }

    /// <summary>A group row, hooked up so its shared slider is saved.</summary>
    private GroupRowViewModel CreateGroupRow(AppGroup group)
    {
        var row = new GroupRowViewModel(group);
        row.StepChanged += OnGroupStepChanged;
        return row;
    }

    private void OnGroupStepChanged(GroupRowViewModel row)
    {
        // The step is already written into the shared group object, so only the save and the
        // owner's event remain.
        _settingsChanged();
        GroupLimitChanged?.Invoke(row);
    }

    /// <summary>Raised after a ranking change has rearranged the rows.</summary>
    public event Action? RowsReordered;

    /// <summary>
    /// Draws the display settings as they currently stand, for when they were
    /// just switched: the compact-rows setting and every limit caption.
    /// </summary>
    internal void RefreshDisplay()
    {
        foreach (var row in AppRows)
        {
            // The setting is applied on every call; a row already matching it raises nothing.
            row.Compact = _settings.CompactRows;
            row.RefreshLimitLabels();
        }

        foreach (var row in GroupRows)
        {
            row.RefreshLimit();
        }

        RaiseAllApps();
    }

    /// <summary>
    /// Drops a row whose app is no longer worth showing. Its saved cap stays -
    /// the app may come back.
    /// </summary>
    internal void RemoveRow(AppRowViewModel row)
    {
        // Unhooked first, so a late slider event from the detached row cannot write settings.
        row.StepChanged -= OnRowStepChanged;
        Rows.Remove(row);
        Raise(nameof(IsEmpty));
    }

    /// <summary>
    /// Sets every slider back to Unlimited and clears the saved caps. Writes go
    /// through <c>_resetting</c> so the per-row save-and-reinstall is skipped for
    /// each slider; one save and one reinstall happen at the end instead.
    /// </summary>
    public void ResetAll()
    {
        _resetting = true;
        try
        {
            // Limits are cleared before the sliders move; a row already at step 10 fires no
            // StepChanged at all, because Set sees no change.
            _settings.Limits.Clear();
            _settings.AllAppsStep = LimitSteps.Unlimited;

            foreach (var row in AppRows)
            {
                row.Step = LimitSteps.Unlimited;
            }
        }
        finally
        {
            // The finally block clears the flag even if a handler throws, so later slider moves
            // save normally.
            _resetting = false;
        }

        // One redraw, one save and one message cover the whole reset.
        RaiseAllApps();
        _settingsChanged();
        SettingChanged?.Invoke("All sliders, All apps included, reset to Unlimited (rules are unchanged).");
    }

    /// <summary>
    /// Re-reads the priority register onto every row and refreshes the group rows.
    /// </summary>
    internal void RefreshPriority()
    {
        foreach (var row in AppRows)
        {
            row.RefreshFirewall();
        }

        foreach (var row in GroupRows)
        {
            row.Refresh();
        }
    }

    /// <summary>
    /// Draws the saved limits back onto the rows, for when an import or a
    /// restore just rewrote them under the open flyout. The rows are kept
    /// (and so is their place), only their slider positions follow: a row whose
    /// app has no saved limit any more goes back to Unlimited. Writes go through
    /// <c>_resetting</c> so the per-row save-and-reinstall is not run for each.
    /// </summary>
    internal void ReloadSliders()
    {
        _resetting = true;
        try
        {
            foreach (var row in AppRows)
            {
                // A row with no saved limit goes to step 10, the same default that a new row
                // without one gets.
                row.Step = _settings.Limits.FirstOrDefault(l => l.Key == row.Key)?.Step
                           ?? LimitSteps.Unlimited;

                // Priority and incognito can have been imported too.
                row.RefreshFirewall();
            }
        }
        finally
        {
            _resetting = false;
        }

        Raise(nameof(StatusText));
    }

    private AppRowViewModel CreateRow(AppIdentity app)
    {
        // A saved cap for the key sets the row's starting step; without one, the row starts at
        // step 10.
        var existing = _settings.Limits.FirstOrDefault(l => l.Key == app.Key);
        var row = new AppRowViewModel(app, existing?.Step ?? LimitSteps.Unlimited)
        {
            Compact = _settings.CompactRows,
        };
        row.StepChanged += OnRowStepChanged;

        // The icon loads in the background; the row shows its initials until then.
        if (app.ExePath is { } path)
        {
            // The task is discarded; the await resumes on the calling context, so for a row
            // created on the UI thread the Icon is set there.
            _ = LoadIconAsync(row, path);
        }

        return row;
    }

    private static async Task LoadIconAsync(AppRowViewModel row, string exePath)
        => row.Icon = await AppIconCache.GetAsync(exePath);

    private void OnRowStepChanged(AppRowViewModel row)
    {
        // Settings hold an entry for a row only while the row is limited: an unlimited step
        // removes the entry, and a limited step creates it if needed and then writes the step.
        var existing = _settings.Limits.FirstOrDefault(l => l.Key == row.Key);
        if (!row.IsLimited)
        {
            if (existing is not null)
            {
                _settings.Limits.Remove(existing);
            }
        }
        else
        {
            if (existing is null)
            {
                existing = new AppLimitSetting { Key = row.Key, ExePath = row.ExePath, DisplayName = row.DisplayName };
                _settings.Limits.Add(existing);
            }

            // Only the step is updated on an existing entry; its name and path stay as first
            // saved.
            existing.Step = row.StepIndex;
        }

        // During a bulk write the settings entry is still kept current, but the status, save and
        // event are left to the caller.
        if (_resetting)
        {
            return;
        }

        Raise(nameof(StatusText));
        _settingsChanged();
        RowLimitChanged?.Invoke(row);
    }
}
