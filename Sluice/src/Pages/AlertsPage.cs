/*
 * Shows alert settings and recent alerts: navigation fills one checkbox per AlertType, the
 * threshold and the pop-up switch from the shared alert settings, then loads the list. Each user
 * edit updates those settings and calls SettingsChanged; the filter toggle and mark-read button
 * reload the list.
 */
namespace Sluice.Pages;

using System.Linq;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

using Sluice.Core.Alerts;
using Sluice.Services;

public sealed partial class AlertsPage : Page
{
	// While the page syncs its controls to the current settings.
	private bool _loading;

	public AlertsPage()
	{
		InitializeComponent();
	}

	protected override void OnNavigatedTo(NavigationEventArgs e)
	{
		// Setting Threshold and Popups below raises their change events; this flag stops those
		// handlers writing the values back.
		_loading = true;

		var settings = SluiceServices.Settings.Alerts;

		foreach (var type in System.Enum.GetValues<AlertType>())
		{
			var box = new CheckBox
			{
				Content = AlertTypes.Label(type),
				IsChecked = settings.IsOn(type),
				Tag = type,
			};

			// Click fires only on user clicks, so no loading check is needed; a null IsChecked
			// counts as off.
			box.Click += (_, _) =>
			{
				settings.Enabled[type] = box.IsChecked ?? false;
				SluiceServices.SettingsChanged();
			};

			this.TypeToggles.Children.Add(box);
		}

		this.Threshold.Value = settings.BandwidthMegabytesPerSecond;
		this.Popups.IsOn = settings.Popups;

		_loading = false;

		this.Load();
	}

	private void Load()
	{
		var since = System.DateTime.UtcNow.AddDays(-90);

		var rows = SluiceServices.Database.Alerts(since, this.UnreadOnly.IsOn, 1000)
			.Select(a => new AlertItem(a))
			.ToList();

		this.List.ItemsSource = rows;
		this.Empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	private void OnFilterToggled(object sender, RoutedEventArgs e)
	{
		if (_loading == false)
		{
			this.Load();
		}
	}

	private void OnMarkReadClick(object sender, RoutedEventArgs e)
	{
		SluiceServices.Database.MarkAlertsRead();
		// Reloading afterwards clears the unread dots, or empties the list when Unread only is on.
		SluiceServices.ViewModel.UnreadAlerts = 0;

		this.Load();
	}

	private void OnThresholdChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
	{
		// A cleared NumberBox reports NaN, which keeps the stored threshold.
		if (_loading == false && double.IsNaN(args.NewValue) == false)
		{
			SluiceServices.Settings.Alerts.BandwidthMegabytesPerSecond = args.NewValue;
			SluiceServices.SettingsChanged();
		}
	}

	private void OnPopupsToggled(object sender, RoutedEventArgs e)
	{
		if (_loading == false)
		{
			SluiceServices.Settings.Alerts.Popups = this.Popups.IsOn;
			SluiceServices.SettingsChanged();
		}
	}
}
