/*
 * Keeps a maximized customer-facing window on a monitor other than the main window's. Refresh runs
 * once at Initialize, every five seconds from a watchdog timer, and after display changes or a
 * resume from sleep. It closes the window when the display is disabled, the display type is not
 * Monitor, or only one screen exists. Otherwise it moves the window only if it is not already
 * maximized on the target screen.
 */
using LordeVio.App.Views;
using LordeVio.Core.Abstractions;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace LordeVio.App;

public sealed class CustomerDisplayManager : IDisposable
{
    private readonly ISettingsStore _settingsStore;
    private readonly CustomerDisplayState _state;
    private Window? _mainWindow;
    private CustomerDisplayWindow? _displayWindow;
    private DispatcherTimer? _watchdog;

    public CustomerDisplayManager(ISettingsStore settingsStore, CustomerDisplayState state)
    {
        _settingsStore = settingsStore;
        _state = state;
    }

    public void Initialize(Window mainWindow)
    {
        _mainWindow = mainWindow;
        Refresh();

        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;

        _watchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _watchdog.Tick += (_, _) => Refresh();
        _watchdog.Start();
    }

    /// <summary>
    /// SystemEvents can raise events on a thread other than the UI thread, so the refresh is queued
    /// onto the main window's dispatcher instead of running here.
    /// </summary>
    private void OnDisplaySettingsChanged(object? sender, EventArgs e) => ScheduleRefresh();

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume)
            ScheduleRefresh();
    }

    private void ScheduleRefresh() =>
        _mainWindow?.Dispatcher.BeginInvoke(new Action(Refresh));

    public void Refresh()
    {
        if (_mainWindow is null)
            return;

        var settings = _settingsStore.Load();
        var screens = System.Windows.Forms.Screen.AllScreens;

        if (!settings.ShowCustomerDisplay ||
            settings.CustomerDisplayType != CustomerDisplayType.Monitor ||
            screens.Length < 2)
        {
            _displayWindow?.Close();
            _displayWindow = null;
            return;
        }

        // Picks the screen after the main window's one, wrapping at the end. With three screens
        // and the main window on index 2, the display goes to (2 + 1) % 3 = 0. If the main screen
        // is not found in the list, index 0 is assumed.
        var mainScreen = System.Windows.Forms.Screen.FromHandle(
            new WindowInteropHelper(_mainWindow).Handle);
        var mainIndex = Array.IndexOf(screens, mainScreen);
        if (mainIndex < 0)
            mainIndex = 0;
        var displayScreen = screens[(mainIndex + 1) % screens.Length];

        if (_displayWindow is null)
        {
            _displayWindow = new CustomerDisplayWindow
            {
                DataContext = _state
            };
            // A window closed by the user or the system cannot be shown again, so the next refresh
            // makes a new one.
            _displayWindow.Closed += (_, _) => _displayWindow = null;
        }

        // Leaving a window that is already maximized on the right screen untouched keeps the
        // five-second watchdog from re-laying it out and flickering on every tick.
        if (_displayWindow.IsVisible &&
            _displayWindow.WindowState == WindowState.Maximized)
        {
            var handle = new WindowInteropHelper(_displayWindow).Handle;
            if (handle != nint.Zero &&
                System.Windows.Forms.Screen.FromHandle(handle).DeviceName == displayScreen.DeviceName)
            {
                return;
            }
        }

        PositionOnScreen(_displayWindow, displayScreen);
    }

    private static void PositionOnScreen(Window window, System.Windows.Forms.Screen screen)
    {
        // Maximizing fills the monitor that holds the window, so it is first restored to Normal,
        // given a small size inside the target bounds and shown there, and only then maximized.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = screen.Bounds.Left + 10;
        window.Top = screen.Bounds.Top + 10;
        window.Width = 300;
        window.Height = 200;
        window.WindowState = WindowState.Normal;

        if (!window.IsVisible)
            window.Show();

        window.WindowState = WindowState.Maximized;
    }

    public void Dispose()
    {
        // SystemEvents events are static and keep their subscribers alive, so they are unhooked
        // here. The customer window itself is not closed.
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        _watchdog?.Stop();
    }
}
