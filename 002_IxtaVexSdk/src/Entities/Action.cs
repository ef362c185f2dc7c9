/*
 * Records that map the JSON fields of an action-setting message to properties. The "ain" and
 * "dout" channel objects are kept as raw JsonElement maps and become typed AinCh and DoutCh values
 * only when read. Each setting record stamps a message id from the clock in its constructor, and
 * deserialization then replaces it when the JSON carries "msgid".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxtaVex.Sdk.Entities;

public record ActionSetting
{
    [JsonPropertyName("msgid")]
    public long Msgid { get; set; }
    [JsonPropertyName("no")]
    public int? No { get; set; }
    [JsonPropertyName("format")]
    public int? Format { get; set; }
    [JsonPropertyName("model")]
    public string? Model { get; set; }
    [JsonPropertyName("sno")]
    public string? Serial { get; set; }
    [JsonPropertyName("key")]
    public string? Key { get; set; }
    [JsonPropertyName("notify")]
    public int? Notify { get; set; }
    [JsonPropertyName("monitor")]
    public int? Monitor { get; set; }
    [JsonPropertyName("optChkCurr")]
    public int? OptChkCurr { get; set; }
    [JsonPropertyName("sht40")]
    public int? Sht40 { get; set; }
    [JsonPropertyName("ain")]
    public Dictionary<string, JsonElement>? Ain { get; set; }
    [JsonPropertyName("dout")]
    public Dictionary<string, JsonElement>? Dout { get; set; }
    [JsonPropertyName("data")]
    public string? Data { get; set; }
    /// <summary>
    /// Builds a new dictionary on every read by deserializing each raw element into an AinCh under
    /// the same channel key. It is null when Ain is null, and a JSON null element gives a null
    /// entry.
    /// </summary>
    public Dictionary<string, AinCh>? ainChs => 
        Ain?.ToDictionary(p => p.Key, p => JsonSerializer.Deserialize<AinCh>(p.Value));
    
    public Dictionary<string, DoutCh>? doutChs => 
        Dout?.ToDictionary(p => p.Key, p => JsonSerializer.Deserialize<DoutCh>(p.Value));
    
    public ActionSetting()
    {
        // Uses the local time of day written as H, mm, ss and fff, so 9:05:07.123 gives
        // "90507123", which becomes 90507123. The largest value, 23:59:59.999, gives 235959999,
        // which fits in an int.
        Msgid = Convert.ToInt32(DateTime.Now.ToString("Hmmssfff"));
    }
}

public record DiffActionSetting
{
    [JsonPropertyName("msgid")]
    public long Msgid { get; set; }
    [JsonPropertyName("no")]
    public int? No { get; set; }
    [JsonPropertyName("ain")]
    public Dictionary<string, JsonElement>? Ain { get; set; }
    public Dictionary<string, AinCh>? ainChs => 
        Ain?.ToDictionary(p => p.Key, p => JsonSerializer.Deserialize<AinCh>(p.Value));
    public DiffActionSetting()
    {
        Msgid = Convert.ToInt32(DateTime.Now.ToString("Hmmssfff"));
    }
}

public record AinCh
{
    [JsonPropertyName("max")]
    public double Max { get; set; }
    [JsonPropertyName("min")]
    public double Min { get; set; }
    [JsonPropertyName("mode")]
    public int Mode { get; set; }
}

public record DoutCh
{
    [JsonPropertyName("cnt")]
    public int Cnt { get; set; }
    [JsonPropertyName("val")]
    public int Val { get; set; }
}
