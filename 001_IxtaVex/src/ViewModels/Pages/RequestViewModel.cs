/*
 * Page view model that loads request history for the configured devices through the service, shows
 * it in a list and lets the user cancel a selected request. Arriving on the page hooks the
 * navigation control's Navigating event, loads the configuration and builds the device list.
 * Leaving clears the selection and unhooks the event. A fetch first refreshes each request the
 * service reports as active, then queries active and archived requests per device, and, unless
 * aborted, reads the stored results back newest first with device names filled in. InProgress
 * blocks leaving the page and drives IsReady and CanCancel, while InReceive marks a running fetch
 * for the abort command.
 */
using System.Diagnostics.CodeAnalysis;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.Hosting;

using IxtaVex.Models;

using NLog;

using IxtaVex.Sdk.Entities;
using IxtaVex.Sdk.Api;

using Wpf.Ui;
using Wpf.Ui.Controls;

namespace IxtaVex.ViewModels.Pages;

public partial class RequestViewModel(
    INavigationService navigationService,
    IContentDialogService contentDialogService,
    ISnackbarService snackbarService,
    IOnceService onceService) : ObservableObject, INavigationAware
{
    private static readonly Logger _log = LogManager.GetCurrentClassLogger();

    private readonly INavigationService _navigationService = navigationService;

    private readonly ISnackbarService _snackbarService = snackbarService;

    private readonly IOnceService _onceService = onceService;

    [ObservableProperty]
    /// <summary>
    /// リクエストID一覧
    /// </summary>
    private IEnumerable<string>? _requestIds;

    [ObservableProperty]

    /// <summary>
    /// リクエストの一覧のDataGrid
    /// </summary>
    private IEnumerable<RequestHistoryItem> _requests;

    [ObservableProperty]

    /// <summary>
    /// 選択したリクエスト
    /// </summary>
    private RequestHistoryItem _selectRequest;

    [ObservableProperty]
    /// <summary>
    /// デバイス一覧
    /// </summary>
    private IEnumerable<SelectionItem<DeviceItem>> _devices;

    [ObservableProperty]
    /// <summary>
    /// アイテム一覧
    /// </summary>
    private IEnumerable<SelectionItem<string>> _payloadItems;

    [ObservableProperty]
    /// <summary>
    /// ペイロード一覧
    /// </summary>
    private IEnumerable<string> _payloads;

    [ObservableProperty]
    /// <summary>
    /// 最終リスト更新時間
    /// </summary>
    private DateTimeOffset _lastUpdate;

    /// <summary>
    /// The commands assign the backing field directly, so replacing the source raises no property
    /// change notification.
    /// </summary>
    [ObservableProperty]
    private CancellationTokenSource? _cancellationTokenSource;

    /// <summary>
    /// キャンセルボタンの押下状態
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCancel))]
    private bool _isSelected;

    /// <summary>
    /// 処理中
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady))]
    [NotifyPropertyChangedFor(nameof(CanCancel))]
    private bool _inProgress = false;

    /// <summary>
    /// 受信処理中
    /// </summary>
    [ObservableProperty]
    private bool _inReceive;

    public void OnNavigatedTo()
    {
        // Paired with the removal in OnNavigatedFrom so repeated visits do not stack handlers.
        _navigationService.GetNavigationControl().Navigating += OnNavigating;

        Init();
    }

    public void OnNavigatedFrom()
    {
        Clear();

        _navigationService.GetNavigationControl().Navigating -= OnNavigating;
    }

    /// <summary>
    /// 画面を離れる時に受信処理中の場合は移動をキャンセルする
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="args"></param>
    private void OnNavigating(NavigationView sender, NavigatingCancelEventArgs args)
    {
        // Covers both the fetch and the cancel command, since each holds InProgress until its
        // finally block runs.
        if (InProgress)
        {
            args.Cancel = true;
        }
    }

    /// <summary>
    /// 処理中でない場合
    /// </summary>
    public bool IsReady => !InProgress;

    /// <summary>
    /// キャンセルボタン
    /// </summary>
    public bool CanCancel => IsSelected && !InProgress;

    [RelayCommand]
    /// <summary>
    /// リクエストIDのリクエストを取得します。
    /// </summary>
    /// <returns></returns>
    private async void OnGetRequests()
    {
        // A new source for each fetch; OnCancel cancels and disposes whichever one is current.
        _cancellationTokenSource = new();
        var token = _cancellationTokenSource.Token;

        _log.Info($"OnGetRequests begin");

        // 処理中
        InProgress = true;
        InReceive = true;

        try
        {
            // Each active request is refreshed on its own before the per-device queries below.
            var items = _onceService.GetActiveRequest();
            foreach (var item in items)
            {
                await _onceService.GetSingleRequestAsync(item, token);
            }

            foreach (var device in Devices.Select(d => d.Value.Device).ToList())
            {
                await _onceService.GetRequestAsync("active", device, token);
                await _onceService.GetRequestAsync("archived", device, token);
            }

            // When aborted, Requests and LastUpdate keep the values from the previous fetch.
            if (!token.IsCancellationRequested)
            {
                // 終了状態のリクエストを取得
                var requests = new List<RequestHistoryItem>();
                foreach (var device in Devices.Select(d => d.Value.Device).ToList())
                {
                    requests.AddRange(_onceService.GetRequest(device));
                }

                // 選択更新
                Requests = requests.OrderByDescending(r => r.CreatedTime);

                foreach (var Request in Requests)
                {
                    // Takes the Name of the first device whose Device matches the request. If the
                    // request's device is not in Devices, DeviceName is null.
                    Request.DeviceName = Devices.Where(d => d.Value.Device == Request.Device)
                                                .Select(d => d.Value.Name)
                                                .FirstOrDefault();
                }

                // DateTime.Now converts implicitly to a DateTimeOffset carrying the local offset.
                LastUpdate = DateTime.Now;
            }

            _log.Info($"OnGetRequests end");
        }
        catch (Exception ex)
        {
            _log.Error(ex, ex.ToString());

            // A failure that follows an abort is only logged, with no snackbar shown.
            if (!token.IsCancellationRequested)
            {
                _snackbarService.Show(
                    $"リクエストの取得に失敗しました",
                    $"{ex.Message}",
                    ControlAppearance.Danger,
                    new SymbolIcon(SymbolRegular.ErrorCircle24),
                    TimeSpan.FromSeconds(5));
            }
        }
        finally
        {
            // 処理終了
            InProgress = false;
            // Both flags are reset on success, failure and abort alike.
            InReceive = false;
        }
    }

    [RelayCommand]
    /// <summary>
    /// リクエストのキャンセル処理
    /// </summary>
    /// <returns></returns>
    private async void OnCancelRequest()
    {
        _log.Info($"OnCancelRequest begin");

        InProgress = true;

        try
        {
            // With nothing selected, the command only toggles the flags.
            if (SelectRequest != null)
            {
                await _onceService.CancelRequestAsync(SelectRequest);

                // The cancelled request is re-read after a one-second pause, and the list is then
                // rebuilt from the service.
                await Task.Delay(1000);
                await _onceService.GetSingleRequestAsync(SelectRequest);

                // 終了状態のリクエストを取得
                var requests = new List<RequestHistoryItem>();
                foreach (var device in Devices.Select(d => d.Value.Device).ToList())
                {
                    requests.AddRange(_onceService.GetRequest(device));
                }

                // Unlike the fetch, this list keeps the order the service returns, not the order
                // of creation time.
                Requests = requests;

                foreach (var Request in Requests)
                {
                    Request.DeviceName = Devices.Where(d => d.Value.Device == Request.Device)
                                                .Select(d => d.Value.Name)
                                                .FirstOrDefault();
                }
            }

            _log.Info($"OnCancelRequest end");
        }
        catch (Exception ex)
        {
            _log.Error(ex, ex.ToString());

            _snackbarService.Show(
                    $"リクエストのキャンセルに失敗しました",
                    $"{ex.Message}",
                    ControlAppearance.Danger,
                    new SymbolIcon(SymbolRegular.ErrorCircle24),
                    TimeSpan.FromSeconds(5));
        }
        finally
        {
            InProgress = false;
            // Clearing IsSelected sets CanCancel to false until the user selects a request again.
            IsSelected = false;
        }
    }

    [RelayCommand()]
    /// <summary>
    /// 取得中断
    /// </summary>
    /// <returns></returns>
    private async void OnCancel()
    {
        // Cancels the token passed to the pending service calls of the current fetch; the next
        // fetch creates a new source.
        _cancellationTokenSource.Cancel();
        _cancellationTokenSource.Dispose();

        if (InReceive)
        {
            _log.Info($"リクエスト取得を中止しました");
            // OnGetRequests also clears InReceive in its finally block; here it only gates the log
            // message.
            InReceive = false;
        }
    }

    /// <summary>
    /// 画面クリア
    /// </summary>
    private void Clear()
    {
        SelectRequest = null;
        IsSelected = false;
    }

    /// <summary>
    /// 初期化
    /// </summary>
    private async void Init()
    {
        // The configuration is loaded before the device list is read, and the devices are ordered
        // by name, with each device's Name as its label.
        Clear();

        // 設定ファイルの読込み
        _onceService.LoadConf();

        // デバイス一覧
        Devices = _onceService.GetDevices()
                              .Select(d => new SelectionItem<DeviceItem>(d.Name, d))
                              .OrderBy(d => d.Value.Name);
    }
}
