using System;

namespace IxtaVex.Sdk.Entities
{
    public record TelemetryItem
    {
        public string Device { get; init; }
        public int Ch { get; init; }
        public DateTimeOffset Time { get; init; }
        public double Value { get; init; }
        /// <summary>
        /// Takes the clock time as stored in Time, offset dropped, as MonitorItem does.
        /// </summary>
        public DateTime LocalTime => Time.DateTime;
    }
}
