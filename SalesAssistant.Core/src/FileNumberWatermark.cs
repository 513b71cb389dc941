/*
 * Keeps one high-water mark of the trailing digits seen in File No values, with the widest digit
 * run, so Suggest can continue numbering when no sequence is recorded. Prefixes are ignored, and
 * only the numeric tail is compared. Create seeds the mark at 0 with width 5 and advances it over
 * existing contacts. Advance and AdvanceAll raise it, and Merge takes the larger value and larger
 * width of two databases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using Microsoft.Data.Sqlite;
using System.Text.RegularExpressions;
namespace SalesAssistant.Core;
internal static class FileNumberWatermark
{
 internal static void Create(SqliteConnection c,SqliteTransaction tx){Database.Execute(c,tx,@"CREATE TABLE purged_contacts(contact_id TEXT PRIMARY KEY NOT NULL,deleted_at INTEGER NOT NULL); CREATE TABLE file_number_watermark(singleton INTEGER PRIMARY KEY CHECK(singleton=1),value TEXT NOT NULL,width INTEGER NOT NULL); INSERT INTO file_number_watermark VALUES(1,'0',5);");using var cmd=Database.Command(c,tx,"SELECT json_extract(json,'$.FileNo') FROM entities WHERE kind='contact'");using var r=cmd.ExecuteReader();while(r.Read())Advance(c,tx,r.GetString(0));}
 /// <summary>
 /// Throws InvalidDataException unless the row exists, holds 1 to 64 digits and has a width from 5
 /// to 64.
 /// </summary>
 internal static (BigInteger Value,int Width) Read(SqliteConnection c,SqliteTransaction? tx){using var cmd=Database.Command(c,tx,"SELECT value,width FROM file_number_watermark WHERE singleton=1");using var r=cmd.ExecuteReader();if(!r.Read()||!Regex.IsMatch(r.GetString(0),"^[0-9]{1,64}$")||!BigInteger.TryParse(r.GetString(0),out var value)||r.GetInt32(1) is < 5 or > 64)throw new InvalidDataException("Invalid File No watermark.");return(value,r.GetInt32(1));}
 /// <summary>
 /// With the mark at (42, 5), "AB000100" gives 100 with six digits and stores (100, 6). A smaller
 /// or non-numeric tail leaves the mark unchanged.
 /// </summary>
 internal static void Advance(SqliteConnection c,SqliteTransaction tx,string number){var match=Regex.Match(number,"[0-9]+$");if(!match.Success)return;var (value,width)=Read(c,tx);var candidate=BigInteger.Parse(match.Value);if(candidate>=value)Database.Execute(c,tx,"UPDATE file_number_watermark SET value=$v,width=$w WHERE singleton=1",("$v",candidate.ToString()),("$w",Math.Max(width,match.Length)));}
 internal static void AdvanceAll(SqliteConnection c,SqliteTransaction tx,IEnumerable<string> numbers)
 {
  var original=Read(c,tx);var (value,width)=original;
  foreach(var number in numbers)
  {
   var match=Regex.Match(number,"[0-9]+$");if(!match.Success)continue;var candidate=BigInteger.Parse(match.Value);
   if(candidate>=value){value=candidate;width=Math.Max(width,match.Length);}
  }
  // Writes once, and only when the batch changed the mark.
  if(value!=original.Value||width!=original.Width)Database.Execute(c,tx,"UPDATE file_number_watermark SET value=$v,width=$w WHERE singleton=1",("$v",value.ToString()),("$w",width));
 }
 internal static void Merge(SqliteConnection source,SqliteConnection target,SqliteTransaction tx,SqliteTransaction? sourceTx=null)
 {
  // Sources below schema version 3 are skipped, which leaves the target mark unchanged.
  if(Database.Version(source,sourceTx)<3)return;
  var incoming=Read(source,sourceTx);var current=Read(target,tx);
  Database.Execute(target,tx,"UPDATE file_number_watermark SET value=$v,width=$w WHERE singleton=1",("$v",BigInteger.Max(incoming.Value,current.Value).ToString()),("$w",Math.Max(incoming.Width,current.Width)));
 }
}
