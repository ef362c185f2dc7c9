namespace IxtaVex.Sdk.Entities;

using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

/// <summary>
/// Positional order is payload, mode, type, port, while ActionRequestRead puts mode last, so
/// positional arguments can't be moved between the two records unchanged.
/// </summary>
public record ActionRequest(string Payload, 
                            string RequestMode      = "SEND_NOW",
                            string PayloadType      = "STRING",
                            int    Port             = 3000){
  private static JsonSerializerOptions _options = new JsonSerializerOptions(){
    Encoder                 = JavaScriptEncoder.Create(UnicodeRanges.All),
    PropertyNamingPolicy    = JsonNamingPolicy.CamelCase,
    DefaultIgnoreCondition  = JsonIgnoreCondition.WhenWritingNull
  };

  public string Serialize() => JsonSerializer.Serialize(this, _options);
  public static ActionRequest? Deserialize(string json) => JsonSerializer.Deserialize<ActionRequest>(json, _options);
}
