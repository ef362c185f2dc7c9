/*
 * Declares a service for app configuration, device records, history, telemetry and monitor
 * queries, and device requests such as authentication, output, configuration and settings
 * retrieval. Devices are identified by an ICCID string throughout, but requests can also be looked
 * up by a numeric message id. Query methods return plain sequences with optional start and end
 * bounds. Request methods return tasks, most take a timeout, and most yield a nullable integer.
 */
using IxtaVex.Sdk.Auth;
using IxtaVex.Sdk.Entities;

namespace IxtaVex.Sdk.Api;

public interface IOnceService
{
    /// <summary>
    /// The property is nullable, so callers must handle having no configuration.
    /// </summary>
    AppConf? Conf { get; }
    void LoadConf();
    void SaveConf(AppConf conf);

    void AddDevice(DeviceAuth auth, string name);
    void PutDevice(DeviceItem item);
    IEnumerable<DeviceItem> GetDevices();
    void DeleteDevice(string iccid);

    Task<DeviceInfo?> GetDeviceInfoAsync(string iccid);


    /// <summary>
    /// The task carries no result, and either progress reporter may be null.
    /// </summary>
    Task GetHistoryAsync(string iccid, IProgress<int>? progress1, IProgress<int>? progress2);
    /// <summary>
    /// Both date bounds are nullable here, whereas GetRequestResultAsync requires a start date.
    /// </summary>
    Task GetAddHistoryAsync(string iccid, DateTimeOffset? startDate, DateTimeOffset? endDate, IProgress<int>? progress1, IProgress<int>? progress2);
    Task<IEnumerable<DeviceHistoryItem>> GetRequestResultAsync(string iccid, DateTimeOffset startDate);
    Task GetSingleRequestAsync(RequestHistoryItem request, CancellationToken token = default);
    Task GetRequestAsync(string requestStatus, string iccid, CancellationToken token);

    Task CancelRequestAsync(RequestHistoryItem request);

    DeviceMessage? GetLatestDeviceMessage(string iccid);

    IEnumerable<HistoryItem> GetHistory(
        string iccid,
        DateTimeOffset? startDate,
        DateTimeOffset? endDate,
        int? messageCode);

    IEnumerable<TelemetryItem> GetTelemetry(
        string iccid,
        int ch,
        DateTimeOffset? startDate,
        DateTimeOffset? endDate);
         
    IEnumerable<MonitorItem> GetMonitor(
        string iccid,
        DateTimeOffset? startDate,
        DateTimeOffset? endDate);

    IEnumerable<HistoryItem> GetBoot(string iccid);
    IEnumerable<RequestHistoryItem> GetRequest(string iccid);
    /// <summary>
    /// This overload is keyed by a long message id rather than an ICCID.
    /// </summary>
    IEnumerable<RequestHistoryItem> GetRequest(long msgid);
    IEnumerable<RequestHistoryItem> GetActiveRequest();


    // ClientIdを使って認証する
    Task<int?> DeviceAuthAsync(
        string clientId,
        string clientSecret,
        string iccid,
        string serial,
        string key,
        int timeout = 90 * 1000);

    /// <summary>
    /// This overload takes a DeviceAuth and a cancellation token instead of separate client
    /// credentials and an ICCID.
    /// </summary>
    Task<int?> DeviceAuthAsync(
        DeviceAuth auth,
        string serial,
        string key,
        CancellationToken token,
        int timeout = 90 * 1000);

    Task<int?> DeviceOutputAsync(
        DeviceItem device,
        int index,
        int value = 1,
        int timeout = 90 * 1000);

    Task<int?> DeviceConfigureAsync(
        DeviceItem device,
        int timeout = 90 * 1000);

    Task<int?> DeviceScheduleConfigureAsync(
        DeviceItem device,
        int timeout = 90 * 1000);

    Task<int?> FreeMessageSendAsync(
        DeviceItem device,
        string fileContent,
        int timeout = 90 * 1000);

    Task<int?> RequestDesiredAsync(
        string iccid,
        string desiredJson,
        int process,
        int timeout = 90 * 1000);

    Task<int?> RequestDesiredAsync(
        string iccid,
        ActionDesired desired,
        int timeout = 90 * 1000);

    /// <summary>
    /// The default timeout here is 180 * 1000 = 180000, twice the 90 * 1000 used by the other
    /// request methods.
    /// </summary>
    Task<string?> GetSettingAsync(
        DeviceItem device,
        string requestMode,
        CancellationToken token,
        int no = 2,
        int timeout = 180 * 1000);
}
