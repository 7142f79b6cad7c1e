using System.Windows;
using System.Windows.Controls;
using LordeVio.App.ViewModels;

namespace LordeVio.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Re-read persisted settings when this page is shown.
    /// </summary>
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
        {
            vm.Load();
        }
    }

    /// <summary>
    /// The vertical mouse wheel scrolls the tab header strip horizontally.
    /// </summary>
    private void TabHeaderScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer) { return; }

        // Wheel-down gives a negative Delta, which raises the offset and scrolls the headers to
        // the right.
        scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - e.Delta);
        // Handled so the wheel event does not also scroll any parent ScrollViewer.
        e.Handled = true;
    }
}
