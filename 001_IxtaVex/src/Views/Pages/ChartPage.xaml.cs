using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using IxtaVex.ViewModels.Pages;
using IxtaVex.Models;
using IxtaVex.Sdk.Entities;

namespace IxtaVex.Views.Pages
{
    public partial class ChartPage : Page, INavigableView<ChartViewModel>
    {
        public ChartViewModel ViewModel
        {
            get;
        }

        public ChartPage(ChartViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = this;

            InitializeComponent();

        }

        /// <summary>
        /// On load, the toggle and the period combo take their state from
        /// ViewModel.AcquisitionMode. The period can be chosen only while the mode is on.
        /// </summary>
        void LoadAcquisitionMode(object sender, RoutedEventArgs e)
        {
            //正常処理のみ、エラー蓄積のファイルは捨てる方式の場合
            if (ViewModel.AcquisitionMode)
            {
                toggleAcquisitionMode.IsChecked = true;
                comboAcquisitionPeriod.IsEnabled = true;
            }
            else
            {
                toggleAcquisitionMode.IsChecked = false;
                comboAcquisitionPeriod.IsEnabled = false;
            }
        }

        /// <summary>
        /// IsChecked is bool?, so an indeterminate (null) toggle counts as off.
        /// </summary>
        void ChangeAcquisitionMode(object sender, RoutedEventArgs e)
        {
            //正常処理のみ、エラー蓄積のファイルは捨てる方式の場合
            if (toggleAcquisitionMode.IsChecked == true)
            {
                ViewModel.AcquisitionMode = true;
                comboAcquisitionPeriod.IsEnabled = true;
            }
            else
            {
                ViewModel.AcquisitionMode = false;
                comboAcquisitionPeriod.IsEnabled = false;
            }
        }

        /// <summary>
        /// A device picked by the user becomes the selected one. The list also follows the view
        /// model's choice, which arrives here as the device already selected and is left alone.
        /// </summary>
        void ChangeDevice(object sender, SelectionChangedEventArgs e)
        {
            if (((ComboBox)sender).SelectedItem is SelectionItem<DeviceItem> item && item.Value.Device != ViewModel.Selected?.Value.Device)
            {
                ViewModel.Selected = item;
                ViewModel.DeviceChangedCommand.Execute(null);
            }
        }

        /// <summary>
        /// The period list is filled before the view model's timer exists; a period chosen after
        /// that resets the timer and is saved.
        /// </summary>
        void ChangeAcquisitionPeriod(object sender, SelectionChangedEventArgs e)
        {
            if (ViewModel.Timer != null && ViewModel.SelectedPeriod != null)
            {
                ViewModel.ChangeAcquisitionPeriodCommand.Execute(null);
            }
        }

        /// <summary>
        /// Each chart display starts from the top of the page.
        /// </summary>
        void ShowChart(object sender, RoutedEventArgs e)
        {
            // ビューをリセット
            ChartPageScroll.ScrollToTop();
        }
    }

}
