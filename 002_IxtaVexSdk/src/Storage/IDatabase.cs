/*
 * Declares storage for config items, device records and device history. Put is overloaded for one
 * config, one device or a batch of history items.
 */
using IxtaVex.Sdk.Entities;

namespace IxtaVex.Sdk.Storage;

public interface IDatabase
{
    void Put(ConfigItem item);
    ConfigItem GetConfig(string name);
    void Put(DeviceItem deviceItem);
    IEnumerable<DeviceItem> GetDevices();
    void DeleteDevice(string iccid);
    void Put(IEnumerable<DeviceHistoryItem> items);
    IEnumerable<HistoryItem> GetHistory(
        string device,
        DateTimeOffset? start,
        DateTimeOffset? end,
        int? messageCode);
    IEnumerable<TelemetryItem> GetTelemetry(
        string device,
        int ch,
        DateTimeOffset? start,
        DateTimeOffset? end);

    /// <summary>
    /// The result is nullable, and the message code filter is optional.
    /// </summary>
    DateTimeOffset? GetLatestTime(
        string deviceId, int? messageCode);
}
