/*
 * Drives a chart page that lets the user pick a device, fetch its history through _onceService,
 * and draw OxyPlot charts: one per enabled channel, an optional combined chart of chosen channels,
 * and a chart of the gaps between monitor reports. OnNavigatedTo hooks navigation and calls Init,
 * which loads the saved configuration, restores the last device, combo choice and acquisition
 * settings, and builds the refresh timer. Fetch commands set InProgress, which disables them and
 * blocks page navigation until they finish. Each draw rebuilds a five-slot Charts list in which
 * slots 0 to 3 hold channel charts, slot 4 holds the monitor chart, and slot 0 is taken by the
 * combo chart when one is set. The combo selection is saved per device serial in application
 * Settings, and the acquisition mode, period and last serial are saved through
 * _onceService.SaveConf.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxtaVex.Models;
using IxtaVex.Properties;
using IxtaVex.Sdk.Api;
using IxtaVex.Sdk.Entities;
using IxtaVex.Views.Controls;
using NLog;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using System;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Microsoft.Win32;


namespace IxtaVex.ViewModels.Pages
{
    public partial class ChartViewModel : ObservableObject, INavigationAware
    {
        /// <summary>
        /// One NLog logger shared by every instance; each command logs begin and end lines through
        /// it.
        /// </summary>
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
        private readonly INavigationService _navigationService;
        private readonly IContentDialogService _contentDialogService;
        private readonly ISnackbarService _snackbarService;
        private readonly IOnceService _onceService;

        /// <summary>
        /// This is a deferred Select query, so each enumeration (the foreach in Init,
        /// GetLastDevice, FirstOrDefault) creates new SelectionItem wrappers around the DeviceItems
        /// that GetDevices returned once.
        /// </summary>
        [ObservableProperty]
        private IEnumerable<SelectionItem<DeviceItem>>? _devices;

        /// <summary>
        /// Wrapper of the device the page works on; null when there are no devices or none matched
        /// the saved serial. GetCurrentInfo replaces it with a new wrapper after each refresh.
        /// </summary>
        [ObservableProperty]
        private SelectionItem<DeviceItem>? _selected;

        /// <summary>
        /// Outputs of the selected device that are both enabled and visible; Clear resets it to an
        /// empty list.
        /// </summary>
        [ObservableProperty]
        private List<OutConfiguration> _outs;

        /// <summary>
        /// Always five slots after Clear or ShowChart: indexes 0 to 3 follow channel indexes and
        /// index 4 is the monitor chart. ShowChart replaces the whole list, so the change
        /// notification fires.
        /// </summary>
        [ObservableProperty]
        private List<ChartItem> _charts;

        /// <summary>
        /// Created once in Init and kept across navigations; its Tick calls OnGetHistory, and its
        /// interval is SelectedPeriod.Value seconds.
        /// </summary>
        [ObservableProperty]
        private DispatcherTimer? _timer;

        /// <summary>
        /// When true and a device is selected, the timer refetches history periodically; the value
        /// is saved in _onceService.Conf.
        /// </summary>
        [ObservableProperty]
        private bool _acquisitionMode;

        /// <summary>
        /// Value is a period in seconds, for example 300 for the 5-minute entry.
        /// </summary>
        [ObservableProperty]
        private SelectionItem<int>? _selectedPeriod;

        /// <summary>
        /// Built once in Init: 10 s, 30 s, 1 to 59 minutes, 1 to 24 hours and 2 to 7 days, 91
        /// entries in all.
        /// </summary>
        [ObservableProperty]
        private List<SelectionItem<int>>? _acquisitionPeriods;

        /// <summary>
        /// Progress counters for a running fetch; both are reset to 0 in the fetch commands'
        /// finally blocks.
        /// </summary>
        [ObservableProperty]
        private int _alreadyAcquired;

        [ObservableProperty]
        private int _plannedAcquisition;

        /// <summary>
        /// Names of the enabled channels, filled just before the combo dialog opens so the dialog
        /// can offer them.
        /// </summary>
        [ObservableProperty]
        private List<string>? _chNames;

        /// <summary>
        /// Indexes into Conf.Chs, kept in ascending order, of the channels drawn together in the
        /// combo chart. ShowChart skips them when building individual charts, so it must be
        /// non-null before any draw.
        /// </summary>
        [ObservableProperty]
        private List<int>? _comboItemIndexes;

        /// <summary>
        /// Names matching ComboItemIndexes one-to-one after GetComboItem; the combo dialog edits
        /// this list and OnComboChartSetting maps it back to indexes.
        /// </summary>
        [ObservableProperty]
        private List<string>? _comboItemNames;

        /// <summary>
        /// Converted to DateTimeOffset before use; the implicit conversion applies the local offset
        /// to Local or Unspecified values. Init sets it to today at midnight.
        /// </summary>
        [ObservableProperty]
        private DateTime? _startDate;

        /// <summary>
        /// Left null by Init, so the range has no upper bound until the user picks a date.
        /// </summary>
        [ObservableProperty]
        private DateTime? _endDate;

        /// <summary>
        /// True once a device with a serial is chosen; it feeds CanExecute for both fetch commands.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(GetHistoryCommand))]
        [NotifyCanExecuteChangedFor(nameof(GetAddHistoryCommand))]
        [NotifyPropertyChangedFor(nameof(CanExecute))]
        private bool _isSelected;

        /// <summary>
        /// Set for the length of every fetch, draw, export or output call. While true, the fetch
        /// commands are disabled and OnNavigating cancels page changes.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(GetHistoryCommand))]
        [NotifyCanExecuteChangedFor(nameof(GetAddHistoryCommand))]
        [NotifyPropertyChangedFor(nameof(IsReady))]
        [NotifyPropertyChangedFor(nameof(CanExecute))]
        private bool _inProgress;

        public bool IsReady => !InProgress;
        public bool CanExecute => IsSelected && !InProgress;

        /// <summary>
        /// True when the last draw came from OnFilter and false when it came from a fetch; it
        /// decides whether zoom is held.
        /// </summary>
        [ObservableProperty]
        private bool _isShow;

        /// <summary>
        /// Set after the first successful fetch draws charts, and cleared by Clear.
        /// </summary>
        [ObservableProperty]
        private bool _displayedHistory;

        /// <summary>
        /// Keeps the user's zoom only for redraws that come from a fetch after history has been
        /// shown once. For example, the first fetch resets the axes (DisplayedHistory is still
        /// false), a timer refetch keeps the zoom, and OnFilter sets IsShow so the axes reset.
        /// </summary>
        public bool ZoomHold => !IsShow && DisplayedHistory;

        /// <summary>
        /// The services come from dependency injection; all page state is loaded later in Init, not
        /// here.
        /// </summary>
        public ChartViewModel(INavigationService navigationService,
            IContentDialogService contentDialogService,
            ISnackbarService snackbarService,
            IOnceService onceService)
        {
            _navigationService = navigationService;
            _contentDialogService = contentDialogService;
            _snackbarService = snackbarService;
            _onceService = onceService;
        }

        /// <summary>
        /// Subscribes before Init so that a fetch Init starts already blocks navigation away.
        /// </summary>
        public void OnNavigatedTo()
        {
            _navigationService.GetNavigationControl().Navigating += OnNavigating;
            Init();
        }

        /// <summary>
        /// Stops periodic fetching while the page is hidden; Init starts the timer again if
        /// acquisition mode is on.
        /// </summary>
        public void OnNavigatedFrom()
        {
            Clear();
            Timer.Stop();
            _navigationService.GetNavigationControl().Navigating -= OnNavigating;
        }

        /// <summary>
        /// Keeps the user on this page while InProgress is set, so a fetch or export is not cut off
        /// by navigation.
        /// </summary>
        private void OnNavigating(NavigationView sender, NavigatingCancelEventArgs args)
        {
            if (InProgress)
            {
                args.Cancel = true;
            }
        }

        /// <summary>
        /// Runs after the acquisition toggle changes. The timer starts only when a device is
        /// selected, and both the mode and the current period are saved.
        /// </summary>
        [RelayCommand]
        private void OnChangeAcquisitionMode()
        {
            _log.Info("OnChangeAcquisitionMode begin");
            if (AcquisitionMode && IsSelected)
            {
                Timer.Start();
            }
            else
            {
                Timer.Stop();
            }
            _onceService.Conf.AcquisitionMode = AcquisitionMode;
            _onceService.Conf.AcquisitionPeriod = SelectedPeriod.Value;
            _onceService.SaveConf(_onceService.Conf);
            _log.Info("OnChangeAcquisitionMode end");

        }

        /// <summary>
        /// Applies the newly chosen period to the timer and saves it; SelectedPeriod must be
        /// non-null here.
        /// </summary>
        [RelayCommand]
        private void OnChangeAcquisitionPeriod()
        {
            _log.Info("OnChangeAcquisitionPeriod begin");
            Timer.Interval = TimeSpan.FromSeconds(SelectedPeriod.Value);
            _onceService.Conf.AcquisitionPeriod = SelectedPeriod.Value;
            _onceService.SaveConf(_onceService.Conf);
            _log.Info("OnChangeAcquisitionPeriod out");
        }

        /// <summary>
        /// Resets the page for the newly selected device, reloads its outputs and combo choice,
        /// records it as the last device, and sets the timer to match AcquisitionMode.
        /// </summary>
        [RelayCommand]
        private void OnDeviceChanged()
        {
            _log.Info("OnDeviceChanged begin");
            Clear();
            // A device without an auth serial leaves the page cleared and IsSelected false, so the
            // fetch commands stay disabled.
            if (Selected?.Value.Auth?.Serial == null) return;

            Outs = Selected.Value.Conf.Outs.Where(o => o.IsEnabled && o.IsVisible).ToList();
            IsSelected = true;
            SetLastDevice();
            GetComboItem();
            if (AcquisitionMode)
            {
                Timer.Start();
            }
            else
            {
                Timer.Stop();
            }
            _log.Info("OnDeviceChanged end");
        }

        /// <summary>
        /// Refreshes the device's info and latest message, stores it with PutDevice, copies both
        /// onto the matching entry from GetDevices, and selects a new wrapper around that entry.
        /// Failures are only shown in a snackbar, so the calling fetch continues.
        /// </summary>
        private async Task GetCurrentInfo(DeviceItem current)
        {
            try
            {
                _log.Info("GetCurrentInfo begin");
                current.Info = await _onceService.GetDeviceInfoAsync(current.Device);
                current.LatestMessage = _onceService.GetLatestDeviceMessage(current.Device);
                _onceService.PutDevice(current);
                // If no entry matches current.Device, fromOnce is null, the next line throws, and
                // the catch below reports it.
                var fromOnce = _onceService.GetDevices().Where(d => d.Device == current.Device).FirstOrDefault();
                fromOnce.Info = current.Info;
                fromOnce.LatestMessage = current.LatestMessage;
                Selected = new SelectionItem<DeviceItem>(current.Name, fromOnce);
                _log.Info("GetCurrentInfo end");

            }
            catch (Exception e)
            {
                _log.Error(e, e.ToString());
                _snackbarService.Show(
                    "デバイス情報の取得に失敗しました",
                    e.Message,
                    ControlAppearance.Danger,
                    new SymbolIcon { Symbol = SymbolRegular.ErrorCircle24 },
                    TimeSpan.FromSeconds(5)
                );
            }
        }

        /// <summary>
        /// Fetches the device's full history, then redraws every chart. The timer also calls it
        /// directly, outside the command's CanExecute.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecute))]
        private async Task OnGetHistory()
        {
            _log.Info("OnGetHistory begin");
            // This check is needed because Timer.Tick calls the method directly, bypassing the
            // CanExecute gate that covers button presses.
            if (InProgress)
            {
                _log.Info("他の処理が動いてるのでデータ取得を止めます。");
                return;
            }
            var current = Selected?.Value;
            if (current == null) return;
            // The dates only filter what is drawn; GetHistoryAsync takes no range.
            DateTimeOffset? start = StartDate == null ? null : (DateTimeOffset)StartDate;
            DateTimeOffset? end = EndDate == null ? null : (DateTimeOffset)EndDate;

            InProgress = true;

            try
            {
                await GetCurrentInfo(current);
                // Progress<int> captures the UI synchronization context when it is created here,
                // so the counters update on the UI thread.
                var progressPlanned = new Progress<int>(p => PlannedAcquisition = p);
                var progressCurrent = new Progress<int>(a => AlreadyAcquired = a);
                await _onceService.GetHistoryAsync(current.Device, progressPlanned, progressCurrent);
                // Cleared before drawing so ZoomHold can keep the current zoom on refetches.
                IsShow = false;
                ShowChart(current, start, end);
                // Set only after the first draw, so the first fetch after selecting a device shows
                // the full range.
                DisplayedHistory = true;
                _log.Info("OnGetHistory end");
            }
            catch (Exception e)
            {
                _log.Error(e, e.ToString());
                _snackbarService.Show(
                    "データの取得に失敗しました",
                    e.Message,
                    ControlAppearance.Danger,
                    new SymbolIcon { Symbol = SymbolRegular.ErrorCircle24 },
                    TimeSpan.FromSeconds(5)
                );
            }
            finally
            {
                InProgress = false;
                AlreadyAcquired = 0;
                PlannedAcquisition = 0;
            }
        }

        /// <summary>
        /// Like OnGetHistory, but start and end are passed to GetAddHistoryAsync, so the fetch
        /// itself is limited to the chosen range. It has no InProgress check because only the
        /// command, gated by CanExecute, invokes it.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecute))]
        private async Task OnGetAddHistory()
        {
            _log.Info("OnGetAddHistory begin");
            var current = Selected?.Value;
            if (current == null) return;
            DateTimeOffset? start = StartDate == null ? null : (DateTimeOffset)StartDate;
            DateTimeOffset? end = EndDate == null ? null : (DateTimeOffset)EndDate;

            InProgress = true;

            try
            {
                await GetCurrentInfo(current);
                var progressPlanned = new Progress<int>(p => PlannedAcquisition = p);
                var progressCurrent = new Progress<int>(a => AlreadyAcquired = a);
                await _onceService.GetAddHistoryAsync(current.Device, start, end, progressPlanned, progressCurrent);
                IsShow = false;
                ShowChart(current, start, end);
                DisplayedHistory = true;
                _log.Info("OnGetAddHistory end");
            }
            catch (Exception e)
            {
                _log.Error(e, e.ToString());
                _snackbarService.Show(
                    "データの取得に失敗しました",
                    e.Message,
                    ControlAppearance.Danger,
                    new SymbolIcon { Symbol = SymbolRegular.ErrorCircle24 },
                    TimeSpan.FromSeconds(5)
                );
            }
            finally
            {
                InProgress = false;
                AlreadyAcquired = 0;
                PlannedAcquisition = 0;
            }
        }

        /// <summary>
        /// Redraws from data already stored by the service, with no fetch. Setting IsShow makes
        /// ZoomHold false, so every axis returns to its full range.
        /// </summary>
        [RelayCommand]
        private void OnFilter()
        {
            _log.Info("OnFilter begin");
            var current = Selected?.Value;
            if (current == null) return;
            DateTimeOffset? start = StartDate == null ? null : (DateTimeOffset)StartDate;
            DateTimeOffset? end = EndDate == null ? null : (DateTimeOffset)EndDate;

            InProgress = true;
            try
            {
                IsShow = true;
                ShowChart(current, start, end);
                _log.Info("OnFilter end");
            }
            catch (Exception e)
            {
                _log.Error(e, e.ToString());
                _snackbarService.Show(
                    "グラフの描画に失敗しました",
                    e.Message,
                    ControlAppearance.Danger,
                    new SymbolIcon { Symbol = SymbolRegular.ErrorCircle24 },
                    TimeSpan.FromSeconds(5)
                );
            }
            finally
            {
                InProgress = false;
            }
        }

        /// <summary>
        /// Opens the combo dialog with this view model as its context. On confirm it saves the
        /// chosen channels as indexes; on cancel it reloads the saved choice.
        /// </summary>
        [RelayCommand]
        private async void OnComboChartSetting()
        {
            _log.Info("OnComboChartSetting begin");
            var current = Selected?.Value;
            if (current == null) return;
            List<string> chNames = new List<string>();
            // Only enabled channels are offered; their names are what the dialog returns in
            // ComboItemNames.
            for (int i = 0; i < current.Conf.Chs.Count; i++)
            {
                var ch = current.Conf.Chs[i];
                if (ch.IsEnabled) chNames.Add(ch.Name); 
            }
            ChNames = chNames;
            var dlg = new ComboSettingDialog(_contentDialogService.GetContentPresenter(), this)
            {
                PrimaryButtonText = "設定",
                CloseButtonText = "キャンセル",
            };
            // ダイアログを表示
            var result = await dlg.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                if (ComboItemNames == null) ComboItemNames = new List<string>();
                var temp = new List<int>();
                foreach (var item in ComboItemNames)
                {
                    // The stored value is the enabled channel's index in Conf.Chs, which is how
                    // GetComboItem reads it back.
                    int index = current.Conf.Chs.FindIndex(c => c.IsEnabled && c.Name == item);
                    // Names with no enabled channel, for example a channel disabled since it was
                    // chosen, are dropped.
                    if (index != -1)
                    {
                        temp.Add(index);
                    }
                }
                // 選択順に関わらずソートを行う
                temp = temp.OrderBy(i => i).ToList();
                // For example, choosing "B" then "A", where A is index 1 and B is index 2, gives
                // [2, 1]. It is sorted to [1, 2] and stored as "1,2"; SetComboItemSetting then
                // reloads both combo lists.
                SetComboItemSetting(temp);
            }
            else
            {
                // 再表示する
                GetComboItem();
            }

            _log.Info("OnComboChartSetting end");
        }

        /// <summary>
        /// Writes two Shift-JIS CSV files for the selected range, each through its own save dialog:
        /// sensor readings from history payloads and time gaps between monitor reports.
        /// </summary>
        [RelayCommand]
        private void OnExport()
        {
            var current = Selected?.Value;
            if (current == null) return;
            DateTimeOffset? start = StartDate == null ? null : (DateTimeOffset)StartDate;
            DateTimeOffset? end = EndDate == null ? null : (DateTimeOffset)EndDate;

            InProgress = true;

            try
            {

                var historyItems = _onceService.GetHistory(current.Device, start, end, 1);
                var monitorItems = _onceService.GetMonitor(current.Device, start, end);
                // Nothing is offered when both sources are empty; the finally block still clears
                // InProgress.
                if (!historyItems.Any() && !monitorItems.Any()) return;

                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "CSV export",
                    Filter = "CSV|*.csv",
                    FileName = current.Name + "_Sensor.csv"
                };
                string path;
                var contents = new List<string>();
                // Cancelling the first dialog skips only the sensor file; the monitor file is
                // still offered.
                if (saveFileDialog.ShowDialog() == true)
                {
                    path = saveFileDialog.FileName;
                    // The camel-case policy maps JSON keys such as "ch1" onto DeviceMessage's Ch1
                    // property.
                    var options = new JsonSerializerOptions
                    {
                        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    };
                    // The header uses the names of Conf.Chs entries 1 to 3, so the list needs at
                    // least four entries; otherwise the indexer throws and the export is reported
                    // as failed.
                    var ch1 = current.Conf.Chs[1].Name;
                    var ch2 = current.Conf.Chs[2].Name;
                    var ch3 = current.Conf.Chs[3].Name;
                    contents = new List<string> { $"Time,{ch1},{ch2},{ch3},PowerSupply" };
                    foreach (var historyItem in historyItems)
                    {
                        // Empty payloads and null results are skipped. Malformed JSON throws
                        // JsonException, which aborts the whole export in the catch.
                        if (!string.IsNullOrEmpty(historyItem.Payload))
                        {
                            var item = JsonSerializer.Deserialize<DeviceMessage>(historyItem.Payload, options);
                            if (item != null)
                            {
                                contents.Add($"{historyItem.Time.DateTime},{item.Ch1},{item.Ch2},{item.Ch3},{item.PowerSupply}");
                            }
                        }
                    }
                    // Shift-JIS is not among the encodings built into .NET; registering the code
                    // pages provider makes GetEncoding find it.
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    System.IO.File.WriteAllLines(path, contents, Encoding.GetEncoding("Shift-JIS"));
                }

                var saveFileDialog2 = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "CSV export",
                    Filter = "CSV|*.csv",
                    FileName = current.Name + "_Monitor.csv"
                };
                if (saveFileDialog2.ShowDialog() == true)
                {
                    path = saveFileDialog2.FileName;
                    // This fixed date marks that no earlier report has been seen, so the first
                    // report only sets the baseline and writes no row.
                    var latestTime = new DateTime(2000, 1, 1, 1, 1, 1);
                    contents = new List<string> { "Time,TimeDifference" };
                    foreach (var monitorItem in monitorItems)
                    {
                        if (monitorItem != null)
                        {
                            if (latestTime != new DateTime(2000, 1, 1, 1, 1, 1))  // 初回はCSVを出力しない
                            {
                                // The row shows the report's Time and the absolute gap between the
                                // previous and current LocalTime in "G" format. For example,
                                // 10:00:00 then 10:05:30 gives "0:00:05:30.0000000".
                                contents.Add(monitorItem.Time.DateTime.ToString("yyyy/MM/dd HH:mm:ss:fff") + "," + latestTime.Subtract(monitorItem.LocalTime).Duration().ToString("G"));
                            }
                            latestTime = monitorItem.LocalTime;
                        }
                    }
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    System.IO.File.WriteAllLines(path, contents, Encoding.GetEncoding("Shift-JIS"));
                }
            }
            catch (Exception e)
            {
                _log.Error(e, e.ToString());
                _snackbarService.Show(
                    "CSVファイルの保存に失敗しました",
                    e.Message,
                    ControlAppearance.Danger,
                    new SymbolIcon { Symbol = SymbolRegular.ErrorCircle24 },
                    TimeSpan.FromSeconds(5)
                );
            }
            finally
            {
                InProgress = false;
            }
        }

        /// <summary>
        /// Sends value 1 to the output with timeout 0 through Output.
        /// </summary>
        [RelayCommand]
        private async Task OnOutput(OutConfiguration output)
        {
            _log.Info($"{output.Name} output once.");
            await Output(output, 1, 0);
        }

        /// <summary>
        /// Sends value 1 to the output with timeout 0 through Output.
        /// </summary>
        [RelayCommand]
        private async Task OnOn(OutConfiguration output)
        {
            _log.Info($"{output.Name} turn on.");
            await Output(output, 1, 0);
        }

        /// <summary>
        /// Sends value 0 to the output with timeout 0 through Output.
        /// </summary>
        [RelayCommand]
        private async Task OnOff(OutConfiguration output)
        {
            _log.Info($"{output.Name} turn off.");
            await Output(output, 0, 0 );
        }

        /// <summary>
        /// Sends one value to a device output through DeviceOutputAsync. A result of 0 is shown as
        /// OK in a success snackbar; any other result is shown as NG with a caution style.
        /// </summary>
        async Task Output(OutConfiguration output, int value = 1, int timeout = 90000)
        {
            var current = Selected?.Value;
            if (current == null) return;

            InProgress = true;

            try
            {
                var result = await _onceService.DeviceOutputAsync(current, output.Number, value, timeout);
                _snackbarService.Show(
                    "デジタル出力を送信しました",
                    "Result: " + (result == 0 ? "OK" : "NG"),
                    result == 0 ? ControlAppearance.Success : ControlAppearance.Caution,
                    new SymbolIcon { Symbol = SymbolRegular.Send24 },
                    TimeSpan.FromSeconds(5)
                );
            }
            catch (Exception e)
            {
                _log.Error(e, e.ToString());
                _snackbarService.Show(
                    "デジタル出力に失敗しました",
                    e.Message,
                    ControlAppearance.Danger,
                    new SymbolIcon { Symbol = SymbolRegular.ErrorCircle24 },
                    TimeSpan.FromSeconds(5)
                );
            }
            finally
            {
                InProgress = false;
            }
        }

        /// <summary>
        /// Builds a single-channel chart: a time axis at the bottom and a value axis titled with
        /// the channel name and unit. colors has four entries indexed by chIndex, so chIndex must
        /// be 0 to 3.
        /// </summary>
        PlotModel CreatePlotModel(DeviceItem device, int chIndex, DateTimeOffset? startDate, DateTimeOffset? endDate)
        {
            var ch = device.Conf.Chs[chIndex];
            var forecolor = OxyColor.FromRgb(128, 128, 128);
            var colors = new[] {
                OxyColor.FromRgb(15, 15, 15),
                OxyColor.FromRgb(64, 64, 182),
                OxyColor.FromRgb(64, 182, 64),
                OxyColor.FromRgb(182, 64, 64),
            };
            var plot = new PlotModel
            {
                Title = device.Name + " - " + ch.Name,
                TextColor = forecolor,
                PlotAreaBorderColor = forecolor
            };
            var x1Axis = new DateTimeAxis
            {
                Position = AxisPosition.Bottom,
                TicklineColor = forecolor,
                TextColor = forecolor
            };
            plot.Axes.Add(x1Axis);
            var yLeftAxis = new LinearAxis
            {
                Title = ch.Name,
                Unit = ch.Unit,
                Position = AxisPosition.Left,
                TicklineColor = forecolor,
                TextColor = forecolor
            };
            plot.Axes.Add(yLeftAxis);
            var telemetryItems = _onceService.GetTelemetry(device.Device, chIndex, startDate, endDate);

            // Other modes bind the telemetry list directly as a line with markers.
            if (ch.Mode != 4)
            {
                var lineSeries = new LineSeries
                {
                    Title = ch.Name,
                    DataFieldX = nameof(TelemetryItem.LocalTime),
                    DataFieldY = nameof(TelemetryItem.Value),
                    Color = colors[chIndex],
                    ItemsSource = telemetryItems,
                    MarkerType = MarkerType.Circle
                };
                plot.Series.Add(lineSeries);
            }
            else  // モードが１回押下の場合、ステップ型チャートにする
            {
                var stepLineSeries = new FunctionSeries
                {
                    Title = ch.Name,
                    DataFieldX = nameof(TelemetryItem.LocalTime),
                    DataFieldY = nameof(TelemetryItem.Value),
                    Color = colors[chIndex],
                    MarkerType = MarkerType.Circle
                };
                // -1 means no previous point yet. When the value changes, a point at the new time
                // with the old value is added first, giving a vertical step. For example, 0 at t1
                // then 1 at t2 gives (t1,0), (t2,0), (t2,1). A real previous value of -1 is
                // treated as no previous point.
                double bufvalue = -1;
                foreach (var item in telemetryItems)
                {
                    if (bufvalue != -1 && bufvalue != item.Value)
                    {
                        // Points are filled by hand, so times are turned into the OADate doubles
                        // that DateTimeAxis plots.
                        stepLineSeries.Points.Add(new DataPoint(item.LocalTime.ToOADate(), bufvalue));
                    }
                    stepLineSeries.Points.Add(new DataPoint(item.LocalTime.ToOADate(), item.Value));
                    bufvalue = item.Value;
                }
                plot.Series.Add(stepLineSeries);
            }
            return plot;
        }

        /// <summary>
        /// Draws every combo channel that is visible on one shared time axis, each with its own
        /// left value axis. Each series finds its axis through YAxisKey, which is the channel name.
        /// </summary>
        PlotModel CreateComboPlotModel(DeviceItem device, DateTimeOffset? startDate, DateTimeOffset? endDate)
        {
            var forecolor = OxyColor.FromRgb(128, 128, 128);
            var colors = new[] {
                OxyColor.FromRgb(15, 15, 15),
                OxyColor.FromRgb(64, 64, 182),
                OxyColor.FromRgb(64, 182, 64),
                OxyColor.FromRgb(182, 64, 64),
            };
            // A separate list of the same channel objects, indexed by ComboItemIndexes below.
            var chs = device.Conf.Chs.Select(c => c).ToList();
            var plot = new PlotModel
            {
                Title = device.Name + " - " + String.Join(',', ComboItemNames),
                TextColor = forecolor,
                PlotAreaBorderColor = forecolor
            };
            var x1Axis = new DateTimeAxis
            {
                Position = AxisPosition.Bottom,
                TicklineColor = forecolor,
                TextColor = forecolor
            };
            plot.Axes.Add(x1Axis);
            // Channels whose IsVisible is false get no axis and no series, but their names stay in
            // the title.
            foreach (var chIndex in ComboItemIndexes)
            {
                var ch = chs[chIndex];
                if (ch.IsVisible)
                {
                    var yLeftAxis = new LinearAxis
                    {
                        Title = ch.Name,
                        Unit = ch.Unit,
                        Key = ch.Name,
                        Position = AxisPosition.Left,
                        PositionTier = chIndex + 1,
                        TicklineColor = forecolor,
                        TextColor = forecolor
                    };
                    plot.Axes.Add(yLeftAxis);
                    var telemetryItems = _onceService.GetTelemetry(device.Device, chIndex, startDate, endDate);

                    if (ch.Mode != 4)
                    {
                        var lineSeries = new LineSeries
                        {
                            Title = ch.Name,
                            YAxisKey = ch.Name,
                            DataFieldX = nameof(TelemetryItem.LocalTime),
                            DataFieldY = nameof(TelemetryItem.Value),
                            Color = colors[chIndex],
                            ItemsSource = telemetryItems,
                            MarkerType = MarkerType.Circle
                        };
                        plot.Series.Add(lineSeries);
                    }
                    else  // モードが１回押下の場合、ステップ型チャートにする
                    {
                        var stepLineSeries = new FunctionSeries
                        {
                            Title = ch.Name,
                            YAxisKey = ch.Name,
                            DataFieldX = nameof(TelemetryItem.LocalTime),
                            DataFieldY = nameof(TelemetryItem.Value),
                            Color = colors[chIndex],
                            MarkerType = MarkerType.Circle
                        };
                        double bufvalue = -1;
                        foreach (var item in telemetryItems)
                        {
                            if (bufvalue != -1 && bufvalue != item.Value)
                            {
                                stepLineSeries.Points.Add(new DataPoint(item.LocalTime.ToOADate(), bufvalue));
                            }
                            stepLineSeries.Points.Add(new DataPoint(item.LocalTime.ToOADate(), item.Value));
                            bufvalue = item.Value;
                        }
                        plot.Series.Add(stepLineSeries);
                    }
                }
            }
            return plot;
        }

        /// <summary>
        /// Plots, in minutes, the gap between each monitor report and the one before it. For
        /// example, reports at 10:00, 10:15 and 10:45 give 0, 15 and 30, and the first point is a 0
        /// placeholder.
        /// </summary>
        ChartItem CreateMonitorChart(DeviceItem device, DateTimeOffset? startDate, DateTimeOffset? endDate)
        {
            var chartItem = new ChartItem();
            var forecolor = OxyColor.FromRgb(128, 128, 128);
            var colors = new[] {
                 OxyColor.FromRgb(15, 15, 15),
                 OxyColor.FromRgb(64, 64, 182),
                 OxyColor.FromRgb(64, 182, 64),
                 OxyColor.FromRgb(182, 64, 64),
                 OxyColor.FromRgb(182, 182, 182),
            };
            var plot = new PlotModel
            {
                Title = device.Name + " - 死活監視",
                TextColor = forecolor,
                PlotAreaBorderColor = forecolor
            };
            var x1Axis = new DateTimeAxis
            {
                Position = AxisPosition.Bottom,
                TicklineColor = forecolor,
                TextColor = forecolor
            };
            plot.Axes.Add(x1Axis);
            var yLeftAxis = new LinearAxis
            {
                Title = "前通知との時間差",
                Unit = "分",
                Position = AxisPosition.Left,
                TicklineColor = forecolor,
                TextColor = forecolor
            };
            plot.Axes.Add(yLeftAxis);
            var monitorItems = _onceService.GetMonitor(device.Device, startDate, endDate);
            // With no reports, the chart keeps its axes but is hidden, so slot 4 still has a
            // model.
            if (monitorItems == null || monitorItems.Count() == 0) {
                chartItem.Model = plot;
                chartItem.IsVisible = false;
                return chartItem;
            }
            var monitorSeries = new LineSeries
            {
                DataFieldX = nameof(MonitorItem.LocalTime),
                Color = colors[4],
                MarkerType = MarkerType.Circle
            };
            var latestTime = new DateTime(2000,1,1,1,1,1);
            foreach (var item in monitorItems)
            {
                if (latestTime != new DateTime(2000,1,1,1,1,1))  // 初回は時刻差分を表示しない
                {
                    // Duration makes the gap positive whichever way the reports are ordered.
                    var timeDifference = latestTime.Subtract(item.LocalTime).Duration();
                    var timeDifferenceMin = timeDifference.TotalMinutes;
                    monitorSeries.Points.Add(new DataPoint(item.LocalTime.ToOADate(), timeDifferenceMin));
                }
                else
                {
                    // 初回はダミーで表示
                    monitorSeries.Points.Add(new DataPoint(item.LocalTime.ToOADate(), 0));
                }
                latestTime = item.LocalTime; // 時刻保持
            }
            plot.Series.Add(monitorSeries);
            chartItem.Model = plot;
            chartItem.IsVisible = true;
            return chartItem;
        }

        /// <summary>
        /// Keeps the user's zoom by fixing the new chart's axes 0 and 1, the time axis and the
        /// first value axis, to the ranges shown in the current chart. An empty slot (no Model)
        /// leaves the new chart unchanged.
        /// </summary>
        ChartItem GetNewChart(ChartItem newChart, ChartItem currentChart)
        {
            if (currentChart.Model != null)
            {
                for (int i = 0; i < 2; i++)
                {
                    newChart.Model.Axes[i].Minimum = currentChart.Model.Axes[i].ActualMinimum;
                    newChart.Model.Axes[i].Maximum = currentChart.Model.Axes[i].ActualMaximum;
                }
            }
            return newChart;
        }

        /// <summary>
        /// Builds a new five-slot list. Enabled channels that are not in the combo get their own
        /// chart in the slot of their index; disabled or combo channels leave an empty ChartItem.
        /// Slot 4 gets the monitor chart, and a combo chart, if any, goes into slot 0, replacing
        /// whatever channel 0 produced.
        /// </summary>
        void ShowChart(DeviceItem current, DateTimeOffset? startDate, DateTimeOffset? endDate)
        {
            var charts = new List<ChartItem>() { new ChartItem(), new ChartItem(), new ChartItem(), new ChartItem(), new ChartItem() };
            for (int chIndex = 0; chIndex < current.Conf.Chs.Count; chIndex++)
            {
                var ch = current.Conf.Chs[chIndex];
                if (ch.IsEnabled)   // チャンネルが有効の場合表示する
                {
                    if (ComboItemIndexes.Contains(chIndex))
                    {
                        //コンボチャートに出す場合はここで実施しない。
                    }
                    else
                    {
                        var newChart = new ChartItem()
                        {
                            Model = CreatePlotModel(current, chIndex, startDate, endDate),
                            IsVisible = ch.IsVisible,
                        };
                        if (ZoomHold) // ズームリセットで表示しない場合は、ズーム状策を保持する
                        {
                            // Zoom is copied from the slot with the same index in the list now
                            // shown, which is why slot positions follow channel indexes.
                            charts[chIndex] = GetNewChart(newChart, Charts[chIndex]);
                        }
                        else // ズームリセットで表示する場合は、そのまま表示する
                        {
                            charts[chIndex] = newChart;
                        }
                    }
                }
            }
            var monitorChart = CreateMonitorChart(current, startDate, endDate);
            if (ZoomHold) // ズームリセットで表示しない場合は、ズーム状策を保持する
            {
                charts[4] = GetNewChart(monitorChart, Charts[4]);
            }
            else // ズームリセットで表示する場合は、そのまま表示する
            {
                charts[4] = monitorChart;
            }
            if (ComboItemIndexes.Count != 0)
            {
                var newChart = new ChartItem()
                {
                    Model = CreateComboPlotModel(current, startDate, endDate),
                    IsVisible = true,
                };
                if (ZoomHold) // ズームリセットで表示しない場合は、ズーム状策を保持する
                {
                    charts[0] = GetNewChart(newChart, Charts[0]);
                }
                else // ズームリセットで表示する場合は、そのまま表示する
                {
                    charts[0] = newChart;
                }

            }
            // Assigning a new list, rather than editing the old one, raises the change
            // notification for the bound charts.
            Charts = charts;
        }

        /// <summary>
        /// Returns the page to a state with no device: commands disabled, no outputs, five empty
        /// chart slots, and the next draw showing full ranges.
        /// </summary>
        void Clear()
        {
            IsSelected = false;
            Outs = new();
            Charts = new List<ChartItem>() { new ChartItem(), new ChartItem(), new ChartItem(), new ChartItem(), new ChartItem() };
            IsShow = false;
            DisplayedHistory = false;
        }

        /// <summary>
        /// Order matters: LoadConf must run before GetLastDevice reads LastSerial, a device must be
        /// selected before GetComboItem, and AcquisitionPeriods must exist before
        /// GetAcquisitionInfo searches it for the saved period.
        /// </summary>
        void Init()
        {
            Clear();

            //取得開始日だけは当日の日付を初期値としいれる
            StartDate = DateTime.Now.Date;
            
            _onceService.LoadConf();
            Devices = _onceService.GetDevices().Select(d => new SelectionItem<DeviceItem>(d.Name, d));

            foreach (var device in Devices)
            {
                device.Value.LatestMessage = _onceService.GetLatestDeviceMessage(device.Value.Device);
            }

            GetLastDevice();

            // If the saved serial matched nothing, the first device is chosen and saved as the
            // last device.
            if (Selected?.Value == null)
            {
                Selected = Devices.FirstOrDefault();
                if (Selected != null)
                {
                    SetLastDevice();
                    IsSelected = true;
                }
            }

            GetComboItem();

            var periods = new List<SelectionItem<int>>()
            {
                new SelectionItem<int>("10秒", 10),
                new SelectionItem<int>("30秒", 30),
            };
            periods.AddRange(Enumerable.Range(1, 59).Select(n => new SelectionItem<int>($"{n}分", n * 60)));
            periods.AddRange(Enumerable.Range(1, 24).Select(n => new SelectionItem<int>($"{n}時間", n * 3600)));
            // Range(2, 6) yields 2 to 7, so the longest period is 7 days, 604800 seconds.
            periods.AddRange(Enumerable.Range(2, 6).Select(n => new SelectionItem<int>($"{n}日", n * 86400)));
            // The list is kept across navigations so SelectedPeriod stays one of its items.
            if (AcquisitionPeriods == null) AcquisitionPeriods = periods;

            GetAcquisitionInfo();
            if (Timer == null)
            {
                Timer = new DispatcherTimer(DispatcherPriority.Normal);
                // SelectedPeriod must have been found by GetAcquisitionInfo for this line to
                // succeed.
                Timer.Interval = TimeSpan.FromSeconds(SelectedPeriod.Value);
                // The returned Task is discarded; OnGetHistory catches its own errors and shows
                // them.
                Timer.Tick += (s, e) => OnGetHistory();
            }

            // A DispatcherTimer first ticks only after one interval, so an immediate fetch fills
            // the page right away.
            if (AcquisitionMode && IsSelected)
            {
                OnGetHistory();
                Timer.Start();
            }
        }

        /// <summary>
        /// Reads Settings.ComboItemSetting, a JSON object that maps a device serial to a
        /// comma-separated index string such as "1,2". It loads the selected device's entry into
        /// ComboItemIndexes and the matching channel names into ComboItemNames.
        /// </summary>
        private void GetComboItem()
        {
            _log.Info("GetComboItem begin");
            string statisticsString = Settings.Default.ComboItemSetting;    // Get string type of Statistics
            Dictionary<string, string> statistics = new();                  // Prepare a dictionary type for deserialization
            // An empty setting means nothing has been saved, so the dictionary stays empty.
            if (statisticsString != "")
            {
                statistics = JsonSerializer.Deserialize<Dictionary<string, string>>(statisticsString);  // Setting object deserialization
            }
            var current = Selected?.Value;
            // With no device selected, the combo lists are left as they were.
            if (current == null) return;
            var serial = current.Auth.Serial;
            if (ComboItemNames == null) ComboItemNames = new List<string>();
            ComboItemNames.Clear();
            if (ComboItemIndexes == null) ComboItemIndexes = new List<int>();
            ComboItemIndexes.Clear();
            // Without an entry for this serial, both lists stay empty, so no combo chart is drawn.
            if (statistics.ContainsKey(serial))
            {
                string StatisticsIndexStr = statistics[serial];
                if (StatisticsIndexStr != "")
                {
                    string[] StatisticsIndexStrs = StatisticsIndexStr.Split(",");
                    // A non-numeric entry makes int.Parse throw, and an index past Conf.Chs makes
                    // the indexer below throw; neither is caught here.
                    ComboItemIndexes = Array.ConvertAll(StatisticsIndexStrs, int.Parse).ToList();
                    List<string> StatisticsName = new();
                    foreach(int  index in ComboItemIndexes) {
                        StatisticsName.Add(current.Conf.Chs[index].Name);
                    }
                    ComboItemNames = StatisticsName;
                }
            }
            _log.Info("GetComboItem end");
        }

        /// <summary>
        /// Rewrites the whole serial-to-indexes dictionary so other devices' entries are kept. For
        /// example, {"A1":"1,2"} plus serial B2 with [0, 3] becomes {"A1":"1,2","B2":"0,3"}. An
        /// empty list is stored as "", which GetComboItem treats as no combo.
        /// </summary>
        private void SetComboItemSetting(List<int> comboItemIndexes)
        {
            string statisticsString = Settings.Default.ComboItemSetting;    // Get string type of Statistics
            Dictionary<string, string> statistics = new();                  // Prepare a dictionary type for deserialization
            if (statisticsString != "")
            {
                statistics = JsonSerializer.Deserialize<Dictionary<string, string>>(statisticsString);  // Setting object deserialization
            }

            var current = Selected?.Value;
            if (current == null) return;
            var serial = current.Auth.Serial;

            string StatisticsIndexStr = string.Join(",", comboItemIndexes);
            if (statistics.ContainsKey(serial))
            {
                statistics[serial] = StatisticsIndexStr;
            }
            else
            {
                statistics.Add(serial, StatisticsIndexStr);
            }
            Settings.Default.ComboItemSetting = JsonSerializer.Serialize(statistics);
            // Save persists the setting; GetComboItem then reloads both combo lists from it.
            Settings.Default.Save();
            GetComboItem();
        }

        /// <summary>
        /// Falls back to mode off and 10 seconds when no configuration is loaded. SelectedPeriod
        /// becomes null when the saved period is not one of the offered values.
        /// </summary>
        private void GetAcquisitionInfo()
        {
            AcquisitionMode = _onceService.Conf?.AcquisitionMode ?? false;
            var acquisitionPeriod = _onceService.Conf?.AcquisitionPeriod ?? 10L;
            SelectedPeriod = AcquisitionPeriods.Where(a => a.Value == acquisitionPeriod).FirstOrDefault();
        }

        /// <summary>
        /// Selects the device whose auth serial equals the saved LastSerial and loads its outputs.
        /// With no match, Selected is null and IsSelected is left unchanged.
        /// </summary>
        private void GetLastDevice()
        {
            var lastSerial = _onceService.Conf?.LastSerial;
            Selected = Devices.Where(d => d.Value.Auth.Serial == lastSerial).FirstOrDefault();
            if (Selected != null)
            {
                IsSelected = true;
                Outs = Selected.Value.Conf.Outs.Where(o => o.IsEnabled && o.IsVisible).ToList();
            }
        }

        /// <summary>
        /// Needs a selected device and a loaded Conf; it saves that device's serial so Init can
        /// restore it next time.
        /// </summary>
        private void SetLastDevice()
        {
            _log.Info("SetLastDevice begin");
            _onceService.Conf.LastSerial = Selected.Value.Auth?.Serial;
            _onceService.SaveConf(_onceService.Conf);
            _log.Info("SetLastDevice end");
        }
    }
}
