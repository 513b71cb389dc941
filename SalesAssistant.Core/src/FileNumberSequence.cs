/*
 * Proposes the next File No for a new contact. It counts up from the last recorded number, or from
 * the watermark when none is recorded, and skips numbers that contacts already use. Record stores
 * a number as the new sequence head only on restart or when it equals the current suggestion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using System.Text.RegularExpressions;
namespace SalesAssistant.Core;
internal static class FileNumberSequence
{
 static string? Read(SqliteConnection c,SqliteTransaction tx){using var cmd=Database.Command(c,tx,"SELECT last_number FROM file_number_sequence WHERE singleton=1");return cmd.ExecuteScalar() as string;}
 internal static string Suggest(SqliteConnection c,SqliteTransaction tx)
 {
  // The lazy prefix and greedy digits split "P00042" into "P" and "00042", and the digit run's
  // length keeps the leading zeros as the width.
  var last=Read(c,tx);var match=last==null?Match.Empty:Regex.Match(last,"^(.*?)([0-9]+)$");
  var watermark=FileNumberWatermark.Read(c,tx);
  var prefix=match.Success?match.Groups[1].Value:"P";var width=match.Success?match.Groups[2].Length:watermark.Width;var number=match.Success?BigInteger.Parse(match.Groups[2].Value):watermark.Value;
  while(true)
  {
   // Each query checks up to 128 numbers. With width 5 after 42, these are P00043 to P00170, and
   // PadLeft never truncates longer numbers.
   var candidates=Enumerable.Range(1,128).Select(i=>prefix+(number+i).ToString().PadLeft(width,'0')).Where(n=>n.Length<=64).ToArray();if(candidates.Length==0)return "";
   using var cmd=Database.Command(c,tx,@"SELECT json_extract(json,'$.FileNo') FROM entities INDEXED BY ix_contact_number
WHERE kind='contact' AND json_extract(json,'$.FileNo')<>''
AND json_extract(json,'$.FileNo') COLLATE NOCASE IN (SELECT value FROM json_each($numbers))",("$numbers",JsonSerializer.Serialize(candidates)));
   var used=new HashSet<string>(StringComparer.OrdinalIgnoreCase);using var reader=cmd.ExecuteReader();while(reader.Read())used.Add(reader.GetString(0));
   foreach(var x in candidates)if(!used.Contains(x))return x;
   number+=candidates.Length;
  }
 }
 internal static void Record(SqliteConnection c,SqliteTransaction tx,string number,bool restart)
 {
  if(!Regex.IsMatch(number,"[0-9]+$"))return;
  if(!restart&&Read(c,tx)==null)return;
  // Suggest skips numbers already stored on contacts, so this only matches when it is called
  // before the contact with this number is saved.
  if(!restart&&!string.Equals(number,Suggest(c,tx),StringComparison.OrdinalIgnoreCase))return;
  Database.Execute(c,tx,"INSERT INTO file_number_sequence(singleton,last_number) VALUES(1,$n) ON CONFLICT(singleton) DO UPDATE SET last_number=excluded.last_number",("$n",number));
 }
}
