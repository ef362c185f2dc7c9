/*
 * The numbering skips 7 and 8, so BuiltInTemperature is 9, BuiltInHumidity 10 and RssiDisplay 11.
 */
namespace IxtaVex.Sdk.Entities;

public enum ChMode
{
    Disabled,
    AD,
    Current,
    Voltage,
    Contact,
    CurrentConversion,
    VoltageConversion,
    BuiltInTemperature = 9,
    BuiltInHumidity,
    RssiDisplay
}
