/*
 * Response record wrapping a sequence of device history insight items.
 */
using System.Collections.Generic;

namespace IxtaVex.Sdk.Entities
{
    public record GetDeviceHistoryInsightResponse(IEnumerable<DeviceHistoryInsightItem> Items);
}
