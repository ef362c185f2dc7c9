using System.Collections.Generic;

namespace IxtaVex.Sdk.Entities
{
    public record DeviceConfiguration
    {
        public List<ChConfiguration> Chs { get; set; } = new();
        public List<OutConfiguration> Outs { get; set; } = new();
        public List<ScheduleConfiguration> Schedules { get; set; } = new();
        public int? Notify { get; set; }
        public int? Monitor { get; set; }
        public int? Sht40 { get; set; }
    }

    /// <summary>
    /// An input channel; it is enabled and visible unless told otherwise.
    /// </summary>
    public record ChConfiguration
    {
        public int Number { get; set; }
        public string Name { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        /// <summary>
        /// A ChMode value as a number; 4 is a contact input.
        /// </summary>
        public int Mode { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public string? Unit { get; set; }
    }

    /// <summary>
    /// A digital output; it is enabled and visible unless told otherwise.
    /// </summary>
    public record OutConfiguration
    {
        public int Number { get; set; }
        public string Name { get; set; }
        public int Count { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsVisible { get; set; } = true;
    }
}
