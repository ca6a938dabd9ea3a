/*
 * The app's start. OnLaunched first lets the updater finish an elevated swap, which ends the
 * process, and carries out a request to remove Sluice's system changes. It then starts
 * SluiceServices, creates the one flyout on the shared view model and the tray icon, and opens the
 * dashboard at whichever page the flyout, the tray, the widget or a popup asks for. Exit ends the
 * services, which raise Exiting, and the windows are then closed for good. Unexpected errors are
 * written to error.log in the data folder.
 */
using Microsoft.UI.Xaml;
using Sluice.Core;
using Sluice.Native;
using Sluice.Services;
using SelroNix.Ui;

namespace Sluice;

public partial class App : Application
{
    private FlyoutWindow? _flyout;
    private DashboardWindow? _dashboard;
    private SluiceTray? _tray;

    public App()
    {
        InitializeComponent();
        UnhandledException += (_, e) =>
        {
            if (SluiceServices.DataFolder is { } folder)
                File.AppendAllText(Path.Combine(folder, "error.log"), $"{DateTime.Now:u} {e.Exception}\n");
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var arguments = Environment.GetCommandLineArgs()[1..];
        if (Updates.HandleStartup(arguments) is int code)
        {
            Environment.Exit(code);
            return;
        }
        if (arguments.Contains(SystemChanges.RemoveArgument))
        {
            SystemChanges.RemoveAll();
            Environment.Exit(0);
            return;
        }

        SluiceServices.Start();
        _flyout = new FlyoutWindow(SluiceServices.ViewModel);
        _tray = new SluiceTray(_flyout);
        _flyout.DashboardRequested += ShowDashboard;
        SluiceServices.DashboardRequested += ShowDashboard;
        _flyout.ExitRequested += SluiceServices.Exit;
        SluiceServices.Exiting += () =>
        {
            _tray.Dispose();
            _dashboard?.Close();
            _flyout.CloseForExit();
        };
    }

    private void ShowDashboard(string tag)
    {
        if (_dashboard is null)
        {
            _dashboard = new DashboardWindow();
            _dashboard.Closed += (_, _) => _dashboard = null;
        }
        _dashboard.ShowPage(tag);
        _dashboard.Activate();
    }
}
