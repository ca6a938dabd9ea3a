/*
 * Backs a group's flyout row over an AppGroup held by reference. A slider move changes that object
 * itself and then raises StepChanged for the owner to save. Update sums the members' rates out of
 * each sample. SetGroup adopts a replacement object and redraws. Refresh and RefreshLimit raise
 * the derived captions, which read the shared Ui.Ladder.
 */
using Sluice.Core.Limits;
using Sluice.Core.Rules;
using Sluice.Core.Traffic;

namespace Sluice.ViewModels;

/// <summary>
/// A group's row: its members share one slider and one budget. Its rates are the
/// members' combined rates. The group object lives in settings; mutations write
/// through and the owner persists.
/// </summary>
public sealed class GroupRowViewModel : FlyoutItem
{
    private AppGroup _group;

    private string _rates = "";

    public GroupRowViewModel(AppGroup group)
    {
        _group = group;
        // The key comes from FlyoutEntry.GroupKey, so MainViewModel can match this row against
        // layout entries by key.
        Key = FlyoutEntry.GroupKey(group);
    }

    public event Action<GroupRowViewModel>? StepChanged;

    public AppGroup Group => _group;

    public string Name => _group.Name;

    /// <summary>"5 apps", or "1 app".</summary>
    public string Members => _group.Apps.Count == 1 ? "1 app" : $"{_group.Apps.Count} apps";

    public string MembersToolTip => string.Join(", ", _group.Apps.Select(a => a.DisplayName));

    /// <summary>"↓ 21 MB/s   ↑ 420 KB/s": the members' combined rates.</summary>
    public string Rates
    {
        get => _rates;
        private set => Set(ref _rates, value);
    }

    /// <summary>The slider value, a step index like an app's, clamped to the
    /// valid steps.</summary>
    public double Step
    {
        get => _group.Step;
        set
        {
            // Rounded, then clamped, before the comparison: 3.6 becomes 4, and if the group
            // already holds 4, nothing is written or raised.
            var step = LimitSteps.Clamp((int)Math.Round(value));
            if (step == _group.Step)
            {
                return;
            }

            // Written straight into the group object, then the captions redraw, then the owner is
            // told.
            _group.Step = step;
            RefreshLimit();
            StepChanged?.Invoke(this);
        }
    }

    public bool IsLimited => LimitSteps.IsLimited(_group.Step);

    public string LimitText => Ui.Ladder.Label(_group.Step);

    public string LimitToolTip => IsLimited
        ? $"{Ui.Ladder.Describe(_group.Step)}, shared by the group's apps"
        : "No shared limit";

    /// <summary>The settings' group object was replaced by another one: adopt it
    /// and refresh, so the row acts on the group that is really there.</summary>
    public void SetGroup(AppGroup group)
    {
        // The test is by reference, not by value: a new object with the same contents is still
        // adopted, so later writes reach the object that settings now hold.
        if (ReferenceEquals(group, _group))
        {
            return;
        }

        _group = group;
        Refresh();
    }

    /// <summary>Takes a sample's rates: the sum of the members in the snapshot.</summary>
    public void Update(IReadOnlyList<AppRate> rates)
    {
        double down = 0, up = 0;
        foreach (var rate in rates)
        {
            // Members missing from the snapshot add nothing; an empty list gives zero both ways.
            if (_group.Contains(rate.App.Key))
            {
                down += rate.DownBytesPerSecond;
                up += rate.UpBytesPerSecond;
            }
        }

        Rates = $"↓ {RateFormat.Format(down)}   ↑ {RateFormat.Format(up)}";
    }

    /// <summary>Reads the group again (a rename, a membership change).</summary>
    public void Refresh()
    {
        Raise(nameof(Name));
        Raise(nameof(Members));
        Raise(nameof(MembersToolTip));
        Raise(nameof(Step));
        RefreshLimit();
    }

    /// <summary>The limit captions alone, for when the ladder itself changes.</summary>
    public void RefreshLimit()
    {
        Raise(nameof(IsLimited));
        Raise(nameof(LimitText));
        Raise(nameof(LimitToolTip));
    }
}
