/*
 * Supplies the window title and the two navigation collections bound to the window: four pages in
 * the main list and the settings page in the footer. Each item carries the page type it navigates
 * to.
 */
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;

using Wpf.Ui.Controls;

using IxtaVex.Views.Pages;

namespace IxtaVex.ViewModels.Windows;

/// <summary>
/// The main window's title and its navigation: the four pages, with settings in the footer.
/// </summary>
public partial class MainWindowViewModel : ObservableObject
{
    [ObservableProperty]
    private string _applicationTitle = "IxtaVex";

    [ObservableProperty]
    private ObservableCollection<object> _navigationItems = new()
    {
        new NavigationViewItem("ダッシュボード", SymbolRegular.Home24, typeof(DashboardPage)),
        new NavigationViewItem("デバイス", SymbolRegular.DeviceEq24, typeof(DevicePage)),
        new NavigationViewItem("グラフ", SymbolRegular.DataHistogram24, typeof(ChartPage)),
        new NavigationViewItem("リクエスト", SymbolRegular.Send24, typeof(RequestPage)),
    };

    [ObservableProperty]
    private ObservableCollection<object> _navigationFooter = new()
    {
        new NavigationViewItem("設定", SymbolRegular.Settings24, typeof(SettingsPage)),
    };
}
