using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Win32;
using BraleRa.Windows.Pages;
using BraleRa.Windows.Services;

namespace BraleRa.Windows;

/// <summary>Starts the agent, and opens the window unless started with <c>--background</c> (the Run key Setup writes).</summary>
public partial class App : Application
{
    private Window? _window;

    public App()
    {
        InitializeComponent();
        // The agent starts in the constructor, before OnLaunched, so it serves phones whether or
        // not a window opens.
        AppServices.Create().StartAgent();
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            // A resume opens the hold in Screen during which the first phone request nudges the
            // display.
            if (e.Mode == PowerModes.Resume) Screen.OnResume();
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        if (Environment.GetCommandLineArgs().Contains("--background"))
        {
            // The default mode ends the app when its last window closes; here no window ever
            // opens.
            DispatcherShutdownMode = DispatcherShutdownMode.OnExplicitShutdown;   // serve phones with no window
            return;
        }
        var frame = new Frame();
        _window = new Window { Title = "BraleRa", Content = frame };
        frame.Navigate(typeof(ThisPcPage));
        _window.Activate();
    }
}
