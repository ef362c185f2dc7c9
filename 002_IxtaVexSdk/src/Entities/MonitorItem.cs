/*
 * Record of a device's integer status at a timestamp.
 */
using System;

namespace IxtaVex.Sdk.Entities
{
    public record MonitorItem
    {
        public string Device { get; init; }
        public DateTimeOffset Time { get; init; }
        public int Status { get; init; }
        /// <summary>
        /// Returns the clock time as stored and drops the offset; no conversion to local time
        /// happens.
        /// </summary>
        public DateTime LocalTime => Time.DateTime;
    }
}
