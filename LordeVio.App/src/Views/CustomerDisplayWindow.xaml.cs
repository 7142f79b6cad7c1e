using System.Windows;

namespace LordeVio.App.Views;

/// <summary>
/// Secondary customer-facing display shown while the cashier works.
/// </summary>
public partial class CustomerDisplayWindow : Window
{
    /// <summary>
    /// Customer-facing window that has no code-behind logic.
    /// </summary>
    public CustomerDisplayWindow()
    {
        InitializeComponent();
    }
}
