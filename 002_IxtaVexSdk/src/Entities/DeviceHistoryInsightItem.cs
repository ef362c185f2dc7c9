/*
 * Record holding a nullable timestamp, a protocol string and an integer amount.
 */
using System;

namespace IxtaVex.Sdk.Entities
{
    public record DeviceHistoryInsightItem
    {
        public DateTimeOffset? Time { get; init; }

        public string Protocol { get; init; }

        public int Amount { get; init; }
    }
}
