using Microsoft.Extensions.DependencyInjection;

namespace LordeVio.App.Navigation;

public sealed class NavigationService : INavigationService
{
    private readonly IServiceProvider serviceProvider;

    public NavigationService(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
    }

    public object? CurrentViewModel { get; private set; }
    public event EventHandler? CurrentViewModelChanged;

    public void NavigateTo<TViewModel>()
    {
        // Each call resolves from the container, so whether a screen is reused or recreated
        // depends on its registration; an unregistered type throws.
        CurrentViewModel = serviceProvider.GetRequiredService<TViewModel>();
        CurrentViewModelChanged?.Invoke(this, EventArgs.Empty);
    }
}
