using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxtaVex.Sdk.Entities
{
    public record DeviceInfo
    {
        public SimDataQuota? Quota { get; set; }
        public DevicePosition? Position { get; set; }
        public LastGetSettingRequest? DeviceSettingRequest { get; set; }
        public LastGetSettingRequest? ScheduleSettingRequest { get; set; }

    }

    public record SimDataQuota
    {
        public required double Volume { get; init; }
        public required double TotalVolume { get; init; }

        /// <summary>
        /// Format: yyyy-MM-dd HH:mm:ss
        /// </summary>
        public required string ExpiryDate { get; init; }
        public required int PeakThroughput { get; init; }
        public required double LastVolumeAdded { get; init; }
        public required string LastStatusChangeDate { get; init; }
        public required double ThresholdPercentage { get; init; }

        /// <summary>
        /// Throws FormatException when ExpiryDate does not match the pattern exactly, since it is
        /// parsed without a fallback. It is read in the invariant culture whatever the machine's,
        /// so "2025-03-01 14:30:00" gives a DateTime of Unspecified kind.
        /// </summary>
        public DateTime ExpiryTime => DateTime.ParseExact(ExpiryDate, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    public record DevicePosition
    {
        public List<Coordinates>? Coordinates { get; set; }
    }


    public record Coordinates
    {
        public string? DeviceId { get; set; }
        public DateTime SampleTime { get; set; }
        public List<double>? Coordinate { get; set; }
        /// <summary>
        /// Coordinate is ordered longitude first, latitude second, so [12.5, 41.9] gives Longitude
        /// 12.5 and Latitude 41.9.
        /// </summary>
        public double Longitude => Coordinate?.Count > 0 ? Coordinate[0] : 0;
        /// <summary>
        /// A missing or too short list yields 0, which cannot be told apart from a real zero
        /// coordinate.
        /// </summary>
        public double Latitude => Coordinate?.Count > 1 ? Coordinate[1] : 0;
        public string? Source { get; set; }
    }

    public record LastGetSettingRequest
    {
        public required string? RequestId { get; init; }
        public required long? MsgId { get; init; }
        public required DateTimeOffset? Time { get; init; }
        public bool Response { get; set; }
    }
}
