/*
 * Settings page view model that shows the application version and the current theme and switches
 * between the light and dark themes. The first navigation reads the theme and the assembly
 * version, and later visits reuse them. The theme command applies the chosen theme, updates
 * CurrentTheme and writes the theme's name into the service configuration before saving it. A
 * request for the theme already in use changes nothing.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

using NLog;

using IxtaVex.Sdk.Api;
using IxtaVex.Sdk.Entities;

namespace IxtaVex.ViewModels.Pages;

public partial class SettingsViewModel : ObservableObject, INavigationAware
{
    private static readonly Logger _log = LogManager.GetCurrentClassLogger();

    private readonly IOnceService _onceService;

    private bool _isInitialized = false;
    
    [ObservableProperty]
    private string _appVersion;

    [ObservableProperty]
    private ApplicationTheme _currentTheme = ApplicationTheme.Unknown;

    public SettingsViewModel(IOnceService onceService)
    {
        _onceService = onceService;
        _appVersion = string.Empty;
    }

    public void OnNavigatedTo()
    {
        if (_isInitialized == false)
            InitializeViewModel();
    }

    public void OnNavigatedFrom() { }

    private void InitializeViewModel()
    {
        CurrentTheme = ApplicationThemeManager.GetAppTheme();
        AppVersion = $"Version {GetAssemblyVersion()}";

        _isInitialized = true;
    }

    private string GetAssemblyVersion()
    {
        // With no version the label becomes just "Version ".
        return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;
    }

    [RelayCommand]
    private void OnChangeTheme(string parameter)
    {
        // Only "theme_light" selects Light; any other value, null included, falls to Dark.
        switch (parameter)
        {
            case "theme_light":
                if (CurrentTheme == ApplicationTheme.Light)
                    break;

                ApplicationThemeManager.Apply(ApplicationTheme.Light);
                CurrentTheme = ApplicationTheme.Light;
                Save();
                break;

            default:
                if (CurrentTheme == ApplicationTheme.Dark)
                    break;

                ApplicationThemeManager.Apply(ApplicationTheme.Dark);
                CurrentTheme = ApplicationTheme.Dark;
                Save();
                break;
        }
    }

    /// <summary>
    /// 設定ファイルを更新します。
    /// </summary>
    private void Save()
    {
        // Stores the enum name, for example "Dark".
        _onceService.Conf.ApplicationTheme = CurrentTheme.ToString();

        _onceService.SaveConf(_onceService.Conf);
    }
}
