/*
 * Main window of the application. It hands the injected page, navigation, snackbar and
 * content-dialog services the controls declared in its markup. At construction it shows a
 * data-retention notice, and names any device whose setting request has a false response. The
 * INavigationWindow members forward to RootNavigation. Closing this window shuts down the whole
 * application. The services are set after InitializeComponent because the named controls exist
 * only once the markup has loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using Wpf.Ui;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using IxtaVex.ViewModels.Windows;
using IxtaVex.Sdk.Entities;
using IxtaVex.Sdk.Api;


namespace IxtaVex.Views.Windows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : FluentWindow, INavigationWindow
    {
        public MainWindowViewModel ViewModel
        {
            get;
        }

        public MainWindow
        (
            MainWindowViewModel viewModel,
            IPageService pageService,
            INavigationService navigationService, ISnackbarService snackbarService, IContentDialogService contentDialogService)
        {
            ViewModel = viewModel;
            DataContext = this;

            // The window follows changes to the system's light or dark theme.
            SystemThemeWatcher.Watch(this);

            InitializeComponent();
            SetPageService(pageService);

            // Each service gets its presenter here. The dialog service needs RootContentDialog
            // before the ShowAsync calls below.
            snackbarService.SetSnackbarPresenter(SnackbarPresenter);
            navigationService.SetNavigationControl(RootNavigation);
            contentDialogService.SetContentPresenter(RootContentDialog);

            // デバイスに関する注意喚起
            var items = new OnceService().GetDevices().ToList();
            
            // 注意喚起が必要なデバイスリスト
            List<string> deviceList = new List<string>();

            // A device is listed only when Info and DeviceSettingRequest are both present and
            // Response is false. If either object is missing, the device is skipped.
            foreach (var device in items)
            {
                if (device.Info != null)
                {
                    if (device.Info.DeviceSettingRequest != null)
                    {
                        if(device.Info.DeviceSettingRequest.Response == false)
                            deviceList.Add(device.Name);
                    }

                }
            }

            // This stays empty when no device is listed, and only the first branch uses it.
            string deviceListString = string.Empty;
            // The retention notice appears on every start. With flagged devices, their names
            // follow it after a blank line.
            if (deviceList.Count > 0)
            {
                // Names are placed one per line, so devices A and B give "A\r\nB".
                deviceListString = string.Join("\r\n", deviceList);
                // ShowAsync is not awaited, so the constructor returns while the dialog is still
                // open.
                contentDialogService.ShowAsync(new ContentDialog
                {
                    Title = "注意",
                    Content = $"デバイスがセンシングしたデータは、\r\n" +
                              $"1NCEプラットフォームに7日間データ保持しています。\r\n" +
                              $"（8日以降は消えてしまいます）\r\n" +
                              $"期間内に本アプリで”データ取得”を実施してください。\r\n" +
                              $"\n{deviceListString}",
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    CloseButtonText = "OK",
                }, CancellationToken.None);
            }
            else
            {
                contentDialogService.ShowAsync(new ContentDialog
                {
                    Title = "注意",
                    Content = $"デバイスがセンシングしたデータは、\r\n" +
                              $"1NCEプラットフォームに7日間データ保持しています。\r\n" +
                              $"（8日以降は消えてしまいます）\r\n" +
                              $"期間内に本アプリで”データ取得”を実施してください。\r\n",
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    CloseButtonText = "OK",
                }, CancellationToken.None);
            }

        }

        public INavigationView GetNavigation() => RootNavigation;

        public bool Navigate(Type pageType) => RootNavigation.Navigate(pageType);

        public void SetPageService(IPageService pageService) => RootNavigation.SetPageService(pageService);

        public void ShowWindow() => Show();

        public void CloseWindow() => Close();

        /// <summary>
        /// Application.Current.Shutdown runs after the base close handling, so the process ends
        /// even if other windows are still open.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            // Make sure that closing this window will begin the process of closing the application.
            Application.Current.Shutdown();
        }

        public void SetServiceProvider(IServiceProvider serviceProvider) => RootNavigation.SetServiceProvider(serviceProvider);

    }
}
