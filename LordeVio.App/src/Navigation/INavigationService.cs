namespace LordeVio.App.Navigation;

public interface INavigationService
{
    /// <summary>
    /// Replaces the current screen and raises CurrentViewModelChanged.
    /// </summary>
    void NavigateTo<TViewModel>();
    object? CurrentViewModel { get; }
    event EventHandler? CurrentViewModelChanged;
}
