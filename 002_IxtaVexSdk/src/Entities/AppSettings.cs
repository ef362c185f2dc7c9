/*
 * Holds application configuration: client credentials plus optional theme, acquisition mode and
 * period, and the last serial used, all reached through Conf.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace IxtaVex.Sdk.Entities;

public class AppSettings
{
    private JsonSerializerOptions _options = new()
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };
    
    public AppSettings()
    {
        Init();
    }

    public AppConf Conf { get; set; } = default!;
    
    private void Init()
    {
    }
}

public class AppConf
{
    public string ClientId { get; set; } = default!;
    public string ClientSecret { get; set; } = default!;
    public string? ApplicationTheme { get; set; }
    public bool? AcquisitionMode { get; set; }
    public long? AcquisitionPeriod { get; set; }
    public string? LastSerial { get; set; }
}
