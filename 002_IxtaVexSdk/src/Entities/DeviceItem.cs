using System;
using IxtaVex.Sdk.Auth;

namespace IxtaVex.Sdk.Entities
{
    /// <summary>
    /// A registered device. The text columns hold the JSON of Auth, Conf and Info as stored in the
    /// device table.
    /// </summary>
    public record DeviceItem
    {
        public string Device { get; set; }
        public string? Name { get; set; }
        public string? Authentication { get; set; }
        public string? Configuration { get; set; }
        public string? Information { get; set; }
        public string? Property { get; set; }

        public DateTimeOffset? CreatedAt { get; set; }
        public DateTimeOffset? UpdatedAt { get; set; }

        public DeviceAuth? Auth { get; set; }
        public DeviceConfiguration Conf { get; set; }
        public DeviceInfo? Info { get; set; }

        /// <summary>
        /// The newest telemetry message, filled in by the screens.
        /// </summary>
        public DeviceMessage? LatestMessage { get; set; }
    }
}
