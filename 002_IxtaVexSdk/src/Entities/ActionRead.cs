namespace IxtaVex.Sdk.Entities;

using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

public record ActionMaint {
  /// <summary>
  /// Each new instance takes the time of day as digits, so 13:45:07.123 gives 134507123; an msgid
  /// present in parsed JSON replaces it.
  /// </summary>
  public long Msgid { set; get; } = Convert.ToInt32(DateTime.Now.ToString("Hmmssfff"));
  public int No     { get; set; }
}

public record ActionRead(ActionMaint Maint){
  private static JsonSerializerOptions _options = new JsonSerializerOptions(){
    Encoder                 = JavaScriptEncoder.Create(UnicodeRanges.All),
    PropertyNamingPolicy    = JsonNamingPolicy.CamelCase,
    DefaultIgnoreCondition  = JsonIgnoreCondition.WhenWritingNull
  };

  public string Serialize() => JsonSerializer.Serialize(this, _options);
  public static ActionRead? Deserialize(string json) => JsonSerializer.Deserialize<ActionRead>(json, _options);
}
