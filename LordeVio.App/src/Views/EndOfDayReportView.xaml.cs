using System.Windows;
using System.Windows.Controls;
using LordeVio.App.ViewModels;

namespace LordeVio.App.Views;

/// <summary>
/// End-of-day ("Günü Kapat") report; loads its data when shown.
/// </summary>
public partial class EndOfDayReportView : UserControl
{
    public EndOfDayReportView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// async void event handler: an exception thrown by LoadAsync is raised on the dispatcher
    /// rather than returned to a caller.
    /// </summary>
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is EndOfDayReportViewModel vm)
        {
            await vm.LoadAsync();
        }
    }
}
