using System.Windows;
using System.Windows.Controls;
using LordeVio.App;
using LordeVio.App.ViewModels;

namespace LordeVio.App.Views;

/// <summary>
/// Device setup screen; loads its view model when shown.
/// </summary>
public partial class DeviceSetupView : UserControl
{
    public DeviceSetupView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Reloads each time the view is loaded, so reopening the screen shows current device settings.
    /// </summary>
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is DeviceSetupViewModel vm)
        {
            vm.Load();
        }
    }

    /// <summary>
    /// Guard the Exit button: a single accidental press must not close the program.
    /// We ask before invoking the exit command.
    /// </summary>
    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        // Without a bound view model, no confirmation dialog is shown.
        if (DataContext is not DeviceSetupViewModel vm) { return; }

        var result = AppDialog.Show("Programdan çıkmak istediğinize emin misiniz?", "LordeVio — Çıkış", AppDialogButtons.YesNo, AppDialogIcon.Question);
        // The exit command runs only on an explicit Yes and only when it can execute.
        if (result == AppDialogResult.Yes && vm.ExitCommand.CanExecute(null))
        {
            vm.ExitCommand.Execute(null);
        }
    }
}
