#nullable enable
namespace IxtaVex.Sdk.Entities;

/// <summary>
/// Represents a SIM.
/// </summary>
public record Sim
{
    /// <summary>
    /// Integrated Circuit Card Identification Number.
    /// </summary>
    public string? Iccid { get; set; }

    /// <summary>
    /// Data credits remaining on the SIM.
    /// </summary>
    public SimDataQuota? Quota { get; set; }
}
