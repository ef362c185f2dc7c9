/*
 * Wraps an ActionDesired value in a record that converts to and from JSON, using camelCase names
 * such as "desired", leaving out null members and writing non-ASCII text unescaped.
 */
namespace IxtaVex.Sdk.Entities;

using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

public record ActionMessage(ActionDesired Desired){
  private static JsonSerializerOptions _options = new JsonSerializerOptions(){
    Encoder                 = JavaScriptEncoder.Create(UnicodeRanges.All),
    PropertyNamingPolicy    = JsonNamingPolicy.CamelCase,
    DefaultIgnoreCondition  = JsonIgnoreCondition.WhenWritingNull
  };

  public string Serialize() => JsonSerializer.Serialize(this, _options);
  /// <summary>
  /// Returns null when the JSON text is the literal null.
  /// </summary>
  public static ActionMessage? Deserialize(string json) => JsonSerializer.Deserialize<ActionMessage>(json, _options);
}
