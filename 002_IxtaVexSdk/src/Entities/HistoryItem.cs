/*
 * Record with device, non-nullable timestamp and payload string fields.
 */
using System;

namespace IxtaVex.Sdk.Entities
{
    public record HistoryItem
    {
        public string Device { get; init; }
        public DateTimeOffset Time { get; init; }
        public string Payload { get; init; }
    }
}
