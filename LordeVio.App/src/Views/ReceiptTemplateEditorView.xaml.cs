using System.Windows;
using System.Windows.Controls;
using LordeVio.App.ViewModels;

namespace LordeVio.App.Views;

/// <summary>
/// Receipt template editor. Loads the persisted layout whenever it is shown
/// so the cashier always sees the active template, not stale defaults.
/// </summary>
public partial class ReceiptTemplateEditorView : UserControl
{
    public ReceiptTemplateEditorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Reloads on every Loaded so the editor shows the stored template rather than earlier edits
    /// held in the view model.
    /// </summary>
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ReceiptTemplateEditorViewModel vm)
        {
            await vm.LoadAsync();
        }
    }
}
