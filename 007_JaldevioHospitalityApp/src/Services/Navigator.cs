using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace Jaldevio.Hospitality.App.Services;

/// <summary>Swaps which view the main window shows. Screens get dependencies through the container.</summary>
public partial class Navigator(IServiceProvider services) : ObservableObject
{
    [ObservableProperty]
    private object? _current;

    /// <summary>
    /// Each call resolves from the container, so the lifetime registered for T decides whether a
    /// view is new.
    /// </summary>
    public void Show<T>() where T : class => Current = services.GetRequiredService<T>();
}
