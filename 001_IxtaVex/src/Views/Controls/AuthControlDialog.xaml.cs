/*
 * A content dialog that opens in the ContentPresenter it is given and keeps the DeviceViewModel
 * passed in. It makes itself the DataContext, so its markup reaches the view model through
 * ViewModel.
 */
using System.ComponentModel.DataAnnotations;
using System.Windows.Controls;
using IxtaVex.ViewModels.Pages;
using IxtaVex.Sdk.Api;
using IxtaVex.Sdk.Entities;
using Wpf.Ui.Controls;

namespace IxtaVex.Views.Controls
{
    /// <summary>
    /// Interaction logic for AuthContentDialog.xaml
    /// </summary>
    public partial class AuthContentDialog : ContentDialog
    {
        public DeviceViewModel ViewModel
        {
            get;
        }

        public AuthContentDialog(ContentPresenter contentPresenter,DeviceViewModel viewModel) : base(contentPresenter)
        {
            // ViewModel
            ViewModel = viewModel;
            DataContext = this;

            // 初期化
            InitializeComponent();
            
        }

    }
}
