namespace IxtaVex.Sdk.Entities;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

/// <summary>
/// Positional order is payload, type, port, mode, so new ActionRequestRead("x", "SEND_NOW") sets
/// PayloadType, not RequestMode.
/// </summary>
public record ActionRequestRead(string Payload, 
                                string PayloadType      = "STRING",
                                int    Port             = 3000,
                                string RequestMode      = "SEND_WHEN_ACTIVE"){
  private static JsonSerializerOptions _options = new JsonSerializerOptions(){
    Encoder                 = JavaScriptEncoder.Create(UnicodeRanges.All),
    PropertyNamingPolicy    = JsonNamingPolicy.CamelCase,
    DefaultIgnoreCondition  = JsonIgnoreCondition.WhenWritingNull
  };

  public string Serialize() => JsonSerializer.Serialize(this, _options);
  public static ActionRequestRead? Deserialize(string json) => JsonSerializer.Deserialize<ActionRequestRead>(json, _options);
}
