/*
 * Holds one broker record read from JSON. Each property is bound to a camel-case key by
 * JsonPropertyName, and keys missing from the payload leave the defaults below in place.
 */
using System.Text.Json.Serialization;

namespace MT4Platform.Mobile.ViewModels;

public class BrokerEntry
{
    [JsonPropertyName("id")]         public int    Id          { get; set; }
    [JsonPropertyName("name")]       public string Name        { get; set; } = "";
    [JsonPropertyName("slug")]       public string Slug        { get; set; } = "";
    [JsonPropertyName("description")]public string Description { get; set; } = "";
    [JsonPropertyName("country")]    public string Country     { get; set; } = "";
    [JsonPropertyName("logoUrl")]    public string LogoUrl     { get; set; } = "";
    /// <summary>
    /// A payload without primaryColor keeps this blue hex value rather than an empty string.
    /// </summary>
    [JsonPropertyName("primaryColor")]public string PrimaryColor { get; set; } = "#0a84ff";
    [JsonPropertyName("serverName")] public string ServerName  { get; set; } = "";
    [JsonPropertyName("serverUrl")]  public string ServerUrl   { get; set; } = "";
}
