/*
 * Holds what the dashboard shows for one device, all read from stored data through the once
 * service. Each visit to the page reloads the configuration and the device list and picks a
 * device. Setting Selected then runs the generated OnSelectedChanged hook, which refills quota,
 * position, latest message and boot record.
 */
using System.Text.Json;

using CommunityToolkit.Mvvm.ComponentModel;

using NLog;

using IxtaVex.Models;
using IxtaVex.Sdk.Api;
using IxtaVex.Sdk.Entities;

using Wpf.Ui.Controls;

namespace IxtaVex.ViewModels.Pages;

/// <summary>
/// Shows what is stored for a device: SIM quota and position, the latest message and the boot
/// record. Nothing is fetched here; the chart page syncs them.
/// </summary>
public partial class DashboardViewModel(IOnceService onceService) : ObservableObject, INavigationAware
{
    private static readonly Logger _log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Web defaults read the boot payload with camelCase names and case-insensitive matching.
    /// </summary>
    private static readonly JsonSerializerOptions _options = new(JsonSerializerDefaults.Web);

    private readonly IOnceService _onceService = onceService;

    [ObservableProperty]
    private List<SelectionItem<DeviceItem>> _devices = new();

    [ObservableProperty]
    private SelectionItem<DeviceItem>? _selected;

    [ObservableProperty]
    private SimDataQuota? _quota;

    [ObservableProperty]
    private Coordinates? _position;

    [ObservableProperty]
    private DeviceMessage? _latest;

    [ObservableProperty]
    private Boot? _boot;

    public void OnNavigatedTo()
    {
        _onceService.LoadConf();
        // A device without a name is listed under its Device id.
        Devices = _onceService.GetDevices()
                              .Select(d => new SelectionItem<DeviceItem>(d.Name ?? d.Device, d))
                              .ToList();

        // The device last used on the chart page, else the first one.
        var lastSerial = _onceService.Conf?.LastSerial;
        Selected = Devices.FirstOrDefault(d => d.Value.Auth?.Serial == lastSerial) ?? Devices.FirstOrDefault();
    }

    public void OnNavigatedFrom() { }

    partial void OnSelectedChanged(SelectionItem<DeviceItem>? value)
    {
        var device = value?.Value;
        Quota = device?.Info?.Quota;
        Position = device?.Info?.Position?.Coordinates?.FirstOrDefault();
        Latest = device is null ? null : _onceService.GetLatestDeviceMessage(device.Device);
        // Cleared first, so a device with no boot record, or with a payload that fails to parse,
        // shows none instead of the previous device's.
        Boot = null;

        // Only the first stored boot record is used, so GetBoot's order decides which one is
        // shown.
        var boot = device is null ? null : _onceService.GetBoot(device.Device).FirstOrDefault();
        if (!string.IsNullOrEmpty(boot?.Payload))
        {
            try
            {
                // The stored record's Time replaces whatever time the parsed payload carried.
                Boot = JsonSerializer.Deserialize<Boot>(boot.Payload, _options)! with { Time = boot.Time };
            }
            catch (JsonException e)
            {
                _log.Error(e, e.ToString());
            }
        }
    }
}
