/*
 * Shape of one /Top/Item/ JSON entry. JsonPropertyName fixes each camelCase field name, whatever
 * naming options the serializer uses.
 */
using System.Text.Json.Serialization;

namespace Launcher;

public class TopItemDto
{
    [JsonPropertyName("type")]      public int    Type     { get; set; }
    [JsonPropertyName("enhance")]   public int    Enhance  { get; set; }
    [JsonPropertyName("typeName")]  public string TypeName { get; set; } = "";
    [JsonPropertyName("character")] public string Character{ get; set; } = "";
    [JsonPropertyName("itemName")]  public string ItemName { get; set; } = "";
}
