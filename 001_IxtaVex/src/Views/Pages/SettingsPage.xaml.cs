/*
 * Settings page that stores the injected SettingsViewModel and makes itself the DataContext, so
 * the markup binds through ViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using IxtaVex.ViewModels.Pages;

using IxtaVex.Sdk.Api;

namespace IxtaVex.Views.Pages
{
    public partial class SettingsPage : Page, INavigableView<SettingsViewModel>
    {
        public SettingsViewModel ViewModel
        {
            get;
        }

        public SettingsPage(SettingsViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = this;

            InitializeComponent();
        }
    }

}
