/*
 * Chooses a row template for the flyout list. Group rows get GroupTemplate, and any other item,
 * app rows included, gets AppTemplate; the container overload defers to the item-only one, so both
 * lookups agree.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Sluice.ViewModels;

/// <summary>
/// Picks the flyout's app-row or group-row template by the item's runtime type.
/// </summary>
public sealed class FlyoutTemplateSelector : DataTemplateSelector
{
    public DataTemplate? AppTemplate { get; set; }

    public DataTemplate? GroupTemplate { get; set; }

    protected override DataTemplate? SelectTemplateCore(object item)
        => item is GroupRowViewModel ? GroupTemplate : AppTemplate;

    protected override DataTemplate? SelectTemplateCore(object item, DependencyObject container)
        => SelectTemplateCore(item);
}
