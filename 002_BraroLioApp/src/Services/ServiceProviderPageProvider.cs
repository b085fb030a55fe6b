using Wpf.Ui.Abstractions;

namespace BraroLio.App.Services;

/// <summary>Resolves WPF-UI navigation pages from the container, so page
/// constructor injection works.</summary>
public sealed class ServiceProviderPageProvider : INavigationViewPageProvider
{
    private readonly IServiceProvider _services;

    public ServiceProviderPageProvider(IServiceProvider services) => _services = services;

    /// <summary>
    /// GetService returns null for unregistered types, so every page must be registered in the
    /// container.
    /// </summary>
    public object? GetPage(Type pageType) => _services.GetService(pageType);
}
