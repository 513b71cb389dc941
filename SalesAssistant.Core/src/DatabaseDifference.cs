/*
 * Records that describe differences between a current and an incoming database, the merge choice
 * made for each one, and the counts of a comparison.
 */
namespace SalesAssistant.Core;
public sealed record MergeChoice(string Id,MergeDecision Decision);
public sealed record DatabaseDifference(string Id,string Kind,string RecordId,
    string ContactId,string Change,string Label,string TargetRecordId)
{
    /// <summary>
    /// Additions default to taking the incoming record; any other change defaults to keeping the
    /// current one.
    /// </summary>
    public MergeDecision DefaultDecision=>Change=="Add"
        ? MergeDecision.UseIncoming : MergeDecision.KeepCurrent;
}
public sealed record DifferenceDetail(DatabaseDifference Difference,string Current,
    string Incoming,string CurrentDevice="",string IncomingDevice="",bool CanUseIncoming=true);

public sealed record ComparisonResult(string Path,string BackupPath,
    int Added,int Changed,int Deleted);
