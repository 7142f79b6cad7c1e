/*
 * Code-behind that only loads the XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;
using LordeVio.App.ViewModels;

namespace LordeVio.App.Views;

public partial class ShiftOpenView : UserControl
{
  public ShiftOpenView()
  {
    InitializeComponent();
  }
}
