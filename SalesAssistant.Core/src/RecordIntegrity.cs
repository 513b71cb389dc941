using Microsoft.Data.Sqlite;

namespace SalesAssistant.Core;

public enum RecordKind { Note, History }
public enum MergeDecision { KeepCurrent, UseIncoming, MoveToTrash, RestoreAsNew }

internal static class DatabaseObservation
{
    // Tests need a narrow hook after checkpoint; production assignment happens only from test-only code in this assembly.
    internal static Action<SqliteConnection>? Opened;
}
