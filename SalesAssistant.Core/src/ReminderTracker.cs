/*
 * Hands out due meetings for reminders, each once per id and start time, and passes the keys
 * already shown to the query.
 */
namespace SalesAssistant.Core;

public sealed class ReminderTracker {
    private readonly Func<DateTimeOffset> clock;
    private readonly Func<DateTimeOffset, IReadOnlyCollection<string>, List<Meeting>> due;
    /// <summary>
    /// This form ignores the shown keys.
    /// </summary>
    public ReminderTracker(Func<DateTimeOffset> clock, Func<DateTimeOffset, List<Meeting>> due): this(clock, (time, _) => due(time)) { }

    public ReminderTracker(Func<DateTimeOffset> clock, Func<DateTimeOffset, IReadOnlyCollection<string>, List<Meeting>> due) {
        this.clock = clock;
        this.due = due;
    }

    private readonly HashSet<string> shown = new();

    /// <summary>
    /// Moving a meeting's start time gives it a new key, so it is shown again.
    /// </summary>
    public List<Meeting> CheckDue() => due(clock(), shown).Where(m => shown.Add($"{m.Id}:{m.StartsAt?.UtcTicks}")).ToList();
}
