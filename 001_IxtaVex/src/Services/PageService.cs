/*
 * Resolves page types from the host's service provider for navigation; a page that was never
 * registered gives null.
 */
using System.Windows;

using Wpf.Ui;

namespace IxtaVex.Services;

/// <summary>
/// Gives the navigation the pages registered with the host.
/// </summary>
public class PageService(IServiceProvider serviceProvider) : IPageService
{
    private readonly IServiceProvider _serviceProvider = serviceProvider;

    public T? GetPage<T>() where T : class
    {
        return GetPage(typeof(T)) as T;
    }

    public FrameworkElement? GetPage(Type pageType)
    {
        // A type that is not a FrameworkElement throws before the container is asked.
        if (!typeof(FrameworkElement).IsAssignableFrom(pageType))
        {
            throw new InvalidOperationException("The page should be a WPF control.");
        }

        return _serviceProvider.GetService(pageType) as FrameworkElement;
    }
}
