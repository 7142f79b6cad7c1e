/*
 * Code-behind for the shift-close screen: once loaded, it awaits the async initialization of a
 * ShiftCloseViewModel found in DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using LordeVio.App.ViewModels;

namespace LordeVio.App.Views;

public partial class ShiftCloseView : UserControl
{
    public ShiftCloseView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // ShiftCloseViewModel'i başlat
        if (DataContext is ShiftCloseViewModel vm)
        {
            await vm.InitializeAsync();
        }
    }
}
