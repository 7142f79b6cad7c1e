using System.Windows;
using System.Windows.Controls;
using LordeVio.App.ViewModels;

namespace LordeVio.App.Views;

/// <summary>
/// Kasiyer seçimi ve PIN girişi; gösterildiğinde listeyi yükler, ayrılırken zamanlayıcıyı durdurur.
/// </summary>
public partial class CashierSelectView : UserControl
{
    public CashierSelectView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is CashierSelectViewModel vm)
        {
            await vm.LoadAsync();
        }
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is CashierSelectViewModel vm)
        {
            vm.Deactivate();
        }
    }
}
