/*
 * Boot report record holding firmware version, modem and signal strength.
 */
using System.Text.Json.Serialization;

namespace IxtaVex.Sdk.Entities;

public record Boot
{
    public DateTimeOffset? Time { get; init; }
    [JsonPropertyName("fw")]
    public string? FWVersion { get; set; }
    [JsonPropertyName("mdm")]
    public string? Modem { get; set; }
    public int Rssi { get; set; }
    /// <summary>
    /// Scales Rssi down by 100, so -6550 gives -65.5; JsonIgnore keeps it out of JSON.
    /// </summary>
    [JsonIgnore]
    public double GetRssi => Rssi / 100.0;
}
