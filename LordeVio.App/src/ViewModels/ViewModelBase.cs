using CommunityToolkit.Mvvm.ComponentModel;

namespace LordeVio.App.ViewModels;

public abstract partial class ViewModelBase : ObservableObject
{
    /// <summary>
    /// Null means no error to show.
    /// </summary>
    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// Set while a command is running.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;
}
