/*
 * Plain data types for contacts, categories, journal entries and the query and paging shapes used
 * to list them, holding values and defaults with no logic beyond one field lookup.
 */
using System.Text.Json.Serialization;

namespace SalesAssistant.Core;

/// <summary>A contact record.</summary>
public sealed class Contact
{
    public string FileNo { get; set; } = "";
    public string ContactId { get; set; } = "";
    public Dictionary<string, string> Fields { get; set; } = [];
    /// <summary>
    /// System.Text.Json skips Categories, so it is not serialized with the contact.
    /// </summary>
    [JsonIgnore]
    public List<string> Categories { get; set; } = [];
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// A key absent from Fields yields an empty string rather than null.
    /// </summary>
    public string Field(string key) => Fields.GetValueOrDefault(key, "");
}

public sealed record Category(string Id, string Name);

/// <summary>A lightweight projection of a contact.</summary>
public sealed record ContactSummary(string ContactId, string Name, string Phone, string Email, string City, string FileNo = "", string Match = "");

/// <summary>
/// Defaults are Offset 0, Limit 50, ascending and SortBy FileNo; HasPendingMeeting is nullable, so
/// it can be true, false or unset.
/// </summary>
public sealed record ContactQuery(string Search = "", string CategoryId = "", int Offset = 0, int Limit = 50, bool Descending = false,
    string SortBy = "FileNo", string City = "", string Sex = "", bool? HasPendingMeeting = null);

public sealed record ContactPage(List<ContactSummary> Items, bool HasMore, int TotalCount = 0);

public sealed class JournalEntry
{
    /// <summary>
    /// Each new entry gets a fresh GUID written as 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ContactId { get; set; } = "";
    public RecordKind Kind { get; set; }
    /// <summary>
    /// OccurredAt defaults to the creation moment with the local offset.
    /// </summary>
    public DateTimeOffset OccurredAt { get; set; } = DateTimeOffset.Now;
    public string? MeetingId { get; set; }
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; }
}

public sealed record JournalSummary(string Id, string ContactId, RecordKind Kind, DateTimeOffset OccurredAt, string Subject);
