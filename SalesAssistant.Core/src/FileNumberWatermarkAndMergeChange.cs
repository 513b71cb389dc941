/*
 * Keeps one stored high-water mark of contact File No digits, with its zero-padding width, so that
 * numbers issued for new contacts climb past every number already seen. Create builds the table,
 * seeds it at value 0 and width 5, and then folds in each existing contact's number through
 * Advance. Advance and AdvanceAll take the trailing digits of a number and raise the mark when
 * those digits reach it. Merge keeps the larger value and width of two libraries, and Read checks
 * the row before any of them use it. MergeChange and MergeReport hold the record of a library
 * merge.
 */
using System.Numerics;
using Microsoft.Data.Sqlite;
using SalesAssistant.Core;
namespace SalesAssistant.Core;
/// <summary>File numbers consume their whole range and are never recycled (even across deletes and restore).</summary>
internal static class FileNumberWatermark {
    internal static void Create(SqliteConnection c, SqliteTransaction tx) {
        Database.Execute(c,tx,"CREATE TABLE purged_contacts(contact_id TEXT PRIMARY KEY NOT NULL,deleted_at INTEGER NOT NULL); CREATE TABLE file_number_watermark(singleton INTEGER PRIMARY KEY CHECK(singleton=1),value TEXT NOT NULL,width INTEGER NOT NULL); INSERT INTO file_number_watermark VALUES(1,'0',5);");
        using var command=Database.Command(c,tx,"SELECT json_extract(json,'$.FileNo') FROM entities WHERE kind='contact'");using var reader=command.ExecuteReader();
        while(reader.Read())Advance(c,tx,reader.GetString(0));
    }
    /// <summary>
    /// A missing row, a value that is not 1 to 64 ASCII digits, or a width outside 5 to 64 raises
    /// InvalidDataException.
    /// </summary>
    internal static (BigInteger Value,int Width) Read(SqliteConnection c,SqliteTransaction? tx){
        using var command=Database.Command(c,tx,"SELECT value,width FROM file_number_watermark WHERE singleton=1");using var reader=command.ExecuteReader();
        var value=BigInteger.Zero;bool invalid=!reader.Read()||!System.Text.RegularExpressions.Regex.IsMatch(reader.GetString(0),"^[0-9]{1,64}$")||!BigInteger.TryParse(reader.GetString(0),out value);
        if(!invalid){int width=reader.GetInt32(1);invalid=width<5||width>64;}
        if(invalid)throw new InvalidDataException("Invalid File No watermark.");return (value,reader.GetInt32(1));
    }
    internal static void Advance(SqliteConnection c,SqliteTransaction? tx,string number){
        // Only the run of digits at the end of the number counts. For "P00042" with mark (41, 5),
        // n is 42, so the value becomes 42 and the width stays max(5, 5) = 5, while "A123456"
        // would widen it to 6. A number with no trailing digits is ignored.
        var digits=System.Text.RegularExpressions.Regex.Match(number,@"[0-9]+$");if(!digits.Success)return;var watermark=Read(c,tx);var n=BigInteger.Parse(digits.Value);
        if(n>=watermark.Value)Database.Execute(c,tx,"UPDATE file_number_watermark SET value=$v,width=$w WHERE singleton=1",("$v",n.ToString()),("$w",Math.Max(watermark.Width,digits.Length)));
    }
    internal static void AdvanceAll(SqliteConnection c,SqliteTransaction? tx,IEnumerable<string> numbers){
        // This applies the same rule as Advance, but with one read and at most one write for the
        // whole sequence.
        var watermark=Read(c,tx);var value=watermark.Value;int width=watermark.Width;
        foreach(var number in numbers){var digits=System.Text.RegularExpressions.Regex.Match(number,@"[0-9]+$");if(!digits.Success)continue;var n=BigInteger.Parse(digits.Value);if(n<value)continue;value=n;width=Math.Max(width,digits.Length);}
        if(value!=watermark.Value||width!=watermark.Width)Database.Execute(c,tx,"UPDATE file_number_watermark SET value=$v,width=$w WHERE singleton=1",("$v",value.ToString()),("$w",width));
    }
    internal static void Merge(SqliteConnection source,SqliteConnection target,SqliteTransaction tx,SqliteTransaction? sourceTx=null){
        // Source libraries below version 3 are skipped, which leaves the target's mark unchanged.
        if(Database.Version(source,sourceTx)<3)return;
        var incoming=Read(source,sourceTx);var current=Read(target,tx);
        Database.Execute(target,tx,"UPDATE file_number_watermark SET value=$v,width=$w WHERE singleton=1",("$v",BigInteger.Max(incoming.Value,current.Value).ToString()),("$w",Math.Max(incoming.Width,current.Width)));
    }
}
public sealed record MergeChange(string Kind,string Id,string ContactId,string Action,string Before,string After);
public sealed class MergeReport{
    public string Id{get;set;}=Guid.NewGuid().ToString("N");
    public string Source{get;set;}="";
    public DateTimeOffset When{get;set;}=DateTimeOffset.Now;
    public List<MergeChange> Changes{get;set;}=[];
}
