/*
 * Device page that stores the injected DeviceViewModel and makes itself the DataContext, so the
 * markup binds through ViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui;
using Wpf.Ui.Controls;
using IxtaVex.ViewModels.Pages;
using IxtaVex.Views.Controls;

namespace IxtaVex.Views.Pages
{
    public partial class DevicePage : Page, INavigableView<DeviceViewModel>
    {
        public DeviceViewModel ViewModel
        {
            get;
        }

        public DevicePage(DeviceViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = this;

            InitializeComponent();

        }


    }
}
