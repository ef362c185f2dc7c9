/*
 * Lists the registered devices and drives two commands: registering a device from an encrypted
 * auth file entered in a dialog, and deleting the selected device. Register decrypts the file with
 * the passphrase and has the service check the device. Only after that check does it store the
 * device and save the account's client id and secret, and each outcome is reported in a snackbar.
 * InProgress disables both commands while a registration runs, and every successful change calls
 * Refresh.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using NLog;

using IxtaVex.Sdk.Api;
using IxtaVex.Sdk.Auth;
using IxtaVex.Sdk.Entities;
using IxtaVex.Views.Controls;

using Wpf.Ui;
using Wpf.Ui.Controls;

namespace IxtaVex.ViewModels.Pages;

/// <summary>
/// The registered devices: registers one from its auth file, deletes the selected one.
/// </summary>
public partial class DeviceViewModel(
    IContentDialogService contentDialogService,
    ISnackbarService snackbarService,
    IOnceService onceService) : ObservableObject, INavigationAware
{
    private static readonly Logger _log = LogManager.GetCurrentClassLogger();

    private readonly IContentDialogService _contentDialogService = contentDialogService;

    private readonly ISnackbarService _snackbarService = snackbarService;

    private readonly IOnceService _onceService = onceService;

    [ObservableProperty]
    private List<DeviceItem> _devices = new();

    /// <summary>
    /// A change of selection re-evaluates DeleteCommand, which needs a selection.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    private DeviceItem? _selected;

    /// <summary>
    /// 認証ファイル、パスフレーズ、表示名 (登録ダイアログの入力)
    /// </summary>
    [ObservableProperty]
    private string _authFilePath = string.Empty;

    [ObservableProperty]
    private string _passphrase = string.Empty;

    [ObservableProperty]
    private string _deviceName = string.Empty;

    /// <summary>
    /// Set while a registration runs; it also raises IsReady, which RegisterCommand's CanExecute
    /// reads.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady))]
    [NotifyCanExecuteChangedFor(nameof(RegisterCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    private bool _inProgress;

    public bool IsReady => !InProgress;

    public void OnNavigatedTo()
    {
        Refresh();
    }

    public void OnNavigatedFrom() { }

    private void Refresh()
    {
        Devices = _onceService.GetDevices().ToList();
        // Clearing the selection after each reload leaves Delete disabled until a device is picked
        // again.
        Selected = null;
    }

    [RelayCommand]
    private void OnBrowseAuthFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "認証ファイル", Filter = "認証ファイル|*.*" };
        if (dialog.ShowDialog() == true)
        {
            AuthFilePath = dialog.FileName;
        }
    }

    /// <summary>
    /// Asks for the auth file, its passphrase and a name; the device is stored with its account's
    /// credentials only when it answers the check with OK.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsReady))]
    private async Task OnRegister()
    {
        // Emptied so an earlier or cancelled registration leaves nothing in the next dialog, which
        // is given this view model.
        AuthFilePath = string.Empty;
        Passphrase = string.Empty;
        DeviceName = string.Empty;

        var dialog = new AuthContentDialog(_contentDialogService.GetDialogHost()!, this)
        {
            PrimaryButtonText = "登録",
            CloseButtonText = "キャンセル",
        };
        // Cancelling returns before anything is read or stored.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        InProgress = true;
        try
        {
            // An empty path, left when no file was chosen, makes File.ReadAllBytes throw an
            // ArgumentException, which the last catch reports.
            var auth = DeviceAuth.Decrypt(File.ReadAllBytes(AuthFilePath), Passphrase);
            var result = await _onceService.DeviceAuthAsync(auth, auth.Serial, auth.Key, CancellationToken.None);
            // A null result also counts as a failure and shows as "-".
            if (result != (int)ActionResult.OK)
            {
                Show("デバイスの認証に失敗しました", $"Result: {result?.ToString() ?? "-"}", ControlAppearance.Caution);
                return;
            }

            // Stored only after the check passes, so a failed check registers nothing.
            _onceService.AddDevice(auth, DeviceName);
            // With no configuration yet a new one is made, and the auth file's credentials replace
            // any saved before.
            var conf = _onceService.Conf ?? new AppConf();
            conf.ClientId = auth.ClientId;
            conf.ClientSecret = auth.ClientSecret;
            _onceService.SaveConf(conf);

            Show("デバイスを登録しました", string.IsNullOrEmpty(DeviceName) ? auth.Iccid : DeviceName, ControlAppearance.Success);
            Refresh();
        }
        catch (Exception e) when (e is CryptographicException or JsonException)
        {
            _log.Error(e, e.ToString());
            Show("認証ファイルを読めません", "パスフレーズが違うか、ファイルが壊れています", ControlAppearance.Danger);
        }
        catch (OnceTimeoutException e)
        {
            _log.Error(e, e.ToString());
            Show("デバイスの認証に失敗しました", "デバイスから応答がありません", ControlAppearance.Danger);
        }
        catch (Exception e)
        {
            _log.Error(e, e.ToString());
            Show("デバイスの認証に失敗しました", e.Message, ControlAppearance.Danger);
        }
        finally
        {
            // Reset in finally, so every path, the early return included, re-enables the commands.
            InProgress = false;
        }
    }

    private bool CanDelete() => Selected != null && !InProgress;

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private void OnDelete()
    {
        // CanDelete enables the command only with a selection, which the ! relies on.
        _onceService.DeleteDevice(Selected!.Device);
        Refresh();
    }

    private void Show(string title, string message, ControlAppearance appearance)
    {
        // All messages share the info icon and a five-second display; only the appearance differs.
        _snackbarService.Show(title, message, appearance, new SymbolIcon { Symbol = SymbolRegular.Info24 }, TimeSpan.FromSeconds(5));
    }
}
