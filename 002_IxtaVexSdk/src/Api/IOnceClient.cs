/*
 * Declares a client that fetches a device's history items within optional time bounds.
 */
using IxtaVex.Sdk.Entities;

namespace IxtaVex.Sdk.Api;

public interface IOnceClient
{
    Task<IEnumerable<DeviceHistoryItem>?> GetDeviceHistoryAsync(string deviceId, DateTimeOffset? startDateTime, DateTimeOffset? endDateTime);
}
