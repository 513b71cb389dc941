/*
 * Keeps one contact query active and pages its results through the fetch delegate: a load replaces
 * the list with the first page, load-more appends in place, and switching queries remembers the
 * departing query's row count, scroll and selection so that returning refills to that count and
 * restores them. Every load bumps a version. An await that finds the version has moved on drops
 * its result, and the two in-flight markers hold the version they guard.
 */
namespace SalesAssistant.Core;

public sealed class ContactListController
{
    private readonly Func<ContactQuery, Task<ContactPage>> fetch;
    /// <summary>
    /// Saved views keyed by query value. Each load drops entries unseen for five minutes, then the
    /// oldest ones until at most 16 remain.
    /// </summary>
    private readonly Dictionary<ContactQuery, ViewState> views = [];
    private ContactQuery filter = new("", "", 0, 50, false, "FileNo", "", "", null);
    private int version, loadingMoreVersion = -1, refreshingVersion = -1;

    public ContactListController(Func<ContactQuery, Task<ContactPage>> query) => fetch = query;
    public ContactListState Current { get; private set; } = new();

    public async Task LoadAsync(ContactQuery next)
    {
        var now = DateTimeOffset.UtcNow;
        // Stored before filter changes. On a refresh next equals filter, so the state just saved
        // is read straight back as previous.
        views[filter] = new(Current.Items.Count, Current.ScrollOffset, Current.SelectedContactId, now);
        foreach (var stale in views.Where(p => now - p.Value.Seen > TimeSpan.FromMinutes(5)).Select(p => p.Key).ToArray())
            views.Remove(stale);
        while (views.Count > 16)
            views.Remove(views.MinBy(p => p.Value.Seen).Key);
        views.TryGetValue(next, out var previous);
        var request = ++version;
        filter = next;
        Current = new();
        var key = filter;
        var page = await fetch(key);
        // A newer load or refresh bumped version during the await, so this page belongs to an
        // abandoned request.
        if (request != version) return;
        Current = new() { Items = page.Items, HasMore = page.HasMore, TotalCount = page.TotalCount };
        if (previous is not null)
        {
            var state = Current;
            loadingMoreVersion = request;
            try
            {
                // Refills to the remembered count. With Offset 0, pages of 50 rows and 120
                // remembered, it fetches offsets 50 and 100 and ends with 150 rows. An empty page
                // ends the loop.
                while (state.HasMore && state.Items.Count < previous.Count)
                {
                    page = await fetch(key with { Offset = key.Offset + state.Items.Count });
                    if (request != version) return;
                    if (page.Items.Count == 0) { state.HasMore = false; break; }
                    state.Items.AddRange(page.Items);
                    state.HasMore = page.HasMore;
                    state.TotalCount = page.TotalCount;
                }
            }
            finally { if (loadingMoreVersion == request) loadingMoreVersion = -1; }
            state.ScrollOffset = previous.Scroll;
            state.SelectedContactId = previous.Selected;
        }
    }

    public async Task LoadMoreAsync()
    {
        // Skips while a restore or refresh owns the current version, so appended pages cannot
        // interleave with a refill.
        if (loadingMoreVersion == version || refreshingVersion == version || !Current.HasMore) return;
        var request = version;
        loadingMoreVersion = request;
        var state = Current;
        try
        {
            var page = await fetch(filter with { Offset = filter.Offset + state.Items.Count });
            if (request != version) return;
            state.Items.AddRange(page.Items);
            // An empty page clears HasMore even if the server still claims more, so repeated calls
            // stop.
            state.HasMore = page.HasMore && page.Items.Count > 0;
            state.TotalCount = page.TotalCount;
        }
        finally { if (loadingMoreVersion == request) loadingMoreVersion = -1; }
    }

    public async Task RefreshAsync()
    {
        var count = Current.Items.Count;
        var position = Current.ScrollOffset;
        var selected = Current.SelectedContactId;
        // LoadAsync will raise version to exactly this value, so this marker already covers the
        // reload it starts.
        var request = version + 1;
        refreshingVersion = request;
        try
        {
            await LoadAsync(filter);
            if (request != version) return;
            var state = Current;
            while (filter.Offset == 0 && state.HasMore && state.Items.Count < count)
            {
                var page = await fetch(filter with { Offset = state.Items.Count });
                if (request != version) return;
                state.Items.AddRange(page.Items);
                state.HasMore = page.HasMore && page.Items.Count > 0;
            }
            state.ScrollOffset = position;
            state.SelectedContactId = selected;
        }
        finally { if (refreshingVersion == request) refreshingVersion = -1; }
    }

    private sealed record ViewState(int Count, double Scroll, string? Selected, DateTimeOffset Seen);
}

public sealed class ContactListState
{
    public List<ContactSummary> Items { get; set; } = [];
    public bool HasMore { get; set; }
    public int TotalCount { get; set; }
    public double ScrollOffset { get; set; }
    public string? SelectedContactId { get; set; }
}
