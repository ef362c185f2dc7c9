/*
 * Dashboard page for the DashboardViewModel, with itself as the DataContext. Its one handler
 * copies a clicked text block's text to the clipboard. It then opens a tooltip below that block,
 * and a DispatcherTimer closes the tooltip after two seconds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using IxtaVex.ViewModels.Pages;
using Wpf.Ui.Controls;

namespace IxtaVex.Views.Pages
{
    public partial class DashboardPage : Page, INavigableView<DashboardViewModel>
    {
        public DashboardViewModel ViewModel
        {
            get;
        }

        public DashboardPage(DashboardViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = this;
            InitializeComponent();

        }

        /// <summary>
        /// If the sender is not a Wpf.Ui TextBlock, nothing is copied, but the event is still
        /// marked handled.
        /// </summary>
        private void GetPosition(object sender, MouseButtonEventArgs e)
        {
            Wpf.Ui.Controls.TextBlock textBlock = sender as Wpf.Ui.Controls.TextBlock;
            if (textBlock != null)
            {
                // テキストをクリップボードにコピー
                Clipboard.SetText(textBlock.Text);

                // トースト表示
                var tempToolTip = new ToolTip
                {
                    Content = "クリップボードにコピーしました！",
                    PlacementTarget = textBlock,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                    IsOpen = true
                };

                // 一定時間後に自動でToolTipを消す
                DispatcherTimer timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromSeconds(2);
                // The lambda captures both the tooltip and the timer. The first tick closes the
                // tooltip and stops the timer, so it fires only once.
                timer.Tick += (s, args) =>
                {
                    tempToolTip.IsOpen = false;
                    tempToolTip = null;
                    timer.Stop();
                };
                timer.Start();
            }
            e.Handled = true; // マウスの右クリックをハンドルしてコンテキストメニューをキャンセル
        }

    }
}
