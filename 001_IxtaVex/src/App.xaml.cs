/*
 * Builds one generic host when the class loads and registers all services, pages and view models
 * in it as singletons, so each page and its view model are made once and keep their state between
 * visits. On startup the host is started and the navigation window is taken from it. The theme
 * saved in the configuration is applied when it names a known theme, and the window is then shown
 * and sent to the dashboard. On exit the host is stopped and disposed.
 */
using System.Windows;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using Wpf.Ui;
using Wpf.Ui.Appearance;

using IxtaVex.Sdk.Api;
using IxtaVex.Services;
using IxtaVex.ViewModels.Pages;
using IxtaVex.ViewModels.Windows;
using IxtaVex.Views.Pages;
using IxtaVex.Views.Windows;

namespace IxtaVex;

/// <summary>
/// Starts the generic host with the app's services, pages and view models, then the main window.
/// </summary>
public partial class App : Application
{
    private static readonly IHost _host = Host.CreateDefaultBuilder()
        .ConfigureServices(services =>
        {
            services.AddSingleton<IPageService, PageService>();
            services.AddSingleton<INavigationService, NavigationService>();
            services.AddSingleton<ISnackbarService, SnackbarService>();
            services.AddSingleton<IContentDialogService, ContentDialogService>();
            // Made by a factory instead of by the container, so OnceService is built with its
            // parameterless constructor.
            services.AddSingleton<IOnceService>(_ => new OnceService());

            // The main window is registered under INavigationWindow, the type OnStartup asks for.
            services.AddSingleton<INavigationWindow, MainWindow>();
            services.AddSingleton<MainWindowViewModel>();

            services.AddSingleton<DashboardPage>();
            services.AddSingleton<DashboardViewModel>();
            services.AddSingleton<DevicePage>();
            services.AddSingleton<DeviceViewModel>();
            services.AddSingleton<ChartPage>();
            services.AddSingleton<ChartViewModel>();
            services.AddSingleton<RequestPage>();
            services.AddSingleton<RequestViewModel>();
            services.AddSingleton<SettingsPage>();
            services.AddSingleton<SettingsViewModel>();
        })
        .Build();

    private async void OnStartup(object sender, StartupEventArgs e)
    {
        await _host.StartAsync();

        var window = _host.Services.GetRequiredService<INavigationWindow>();

        // The main window follows the system theme when it is made; the theme chosen on the
        // settings page wins over it.
        var conf = _host.Services.GetRequiredService<IOnceService>().Conf;
        // TryParse fails on a null name, so a missing configuration or no saved theme leaves the
        // theme untouched; a name that parses to Unknown is skipped as well.
        if (Enum.TryParse(conf?.ApplicationTheme, out ApplicationTheme theme) && theme != ApplicationTheme.Unknown)
        {
            ApplicationThemeManager.Apply(theme);
        }

        window.ShowWindow();
        window.Navigate(typeof(DashboardPage));
    }

    private async void OnExit(object sender, ExitEventArgs e)
    {
        await _host.StopAsync();
        // Disposed only after StopAsync has finished, so the services stop before the host is torn
        // down.
        _host.Dispose();
    }
}
