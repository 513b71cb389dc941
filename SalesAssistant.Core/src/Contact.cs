/*
 * Stores one contact as named string fields with an update time; categories are left out of JSON.
 */
using System.Text.Json.Serialization;

namespace SalesAssistant.Core;

public sealed class Contact
{
    public string FileNo { get; set; } = "";
    public string ContactId { get; set; } = "";
    public Dictionary<string, string> Fields { get; set; } = new();
    [JsonIgnore] public List<string> Categories { get; set; } = new();
    public DateTimeOffset UpdatedAt { get; set; }
    /// <summary>
    /// Returns an empty string when the key is absent.
    /// </summary>
    public string Field(string key) => Fields.GetValueOrDefault(key, "");
}
