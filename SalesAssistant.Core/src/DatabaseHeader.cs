/*
 * Reads and writes the one-row identity record stored inside each sales database. OpenHeader gives
 * a read-only connection checked by application id. Read returns null when the table is absent and
 * throws on a damaged or invalid record. EnableCopies stamps a new Working identity only after a
 * safety backup.
 */
using System.Data.Common;using System.Text.Json;using Microsoft.Data.Sqlite;
namespace SalesAssistant.Core;
public sealed record DatabaseHeader(string Id,string Purpose,string? Proof=null,string? Signature=null,string? Certificate=null);public static class DatabaseIdentity
{
 internal static DatabaseHeader? Read(SqliteConnection c,SqliteTransaction? tx=null)
 {using var t=Database.Command(c,tx,"SELECT 1 FROM sqlite_master WHERE type='table' AND name='database_identity'");if(t.ExecuteScalar()is null)return null;
 // Text over 24000 characters comes back as NULL, so an oversized record fails just like a missing
 // row.
 using var cmd=Database.Command(c,tx,"SELECT CASE WHEN length(json)<=24000 THEN json ELSE NULL END FROM database_identity WHERE slot=1");
 var value=cmd.ExecuteScalar() as string??throw new InvalidDataException("Database identity is missing or damaged.");
 var header=JsonSerializer.Deserialize<DatabaseHeader>(value)??throw new InvalidDataException("Database identity is invalid.");
 return OwnerLicense.Id(header.Id)&&header.Purpose is "Working"or"Backup"?header:throw new InvalidDataException("Database identity is invalid.");}
 public static DatabaseHeader? ReadHeader(string path){using var c=OpenHeader(path);return Read(c);}
 internal static SqliteConnection OpenHeader(string path)
 {var builder=new SqliteConnectionStringBuilder{DataSource=Path.GetFullPath(path),Mode=SqliteOpenMode.ReadOnly,Pooling=false,DefaultTimeout=1};var c=new SqliteConnection(builder.ToString());
 try{c.Open();DatabaseObservation.Opened?.Invoke(c);using var cmd=c.CreateCommand();cmd.CommandText="PRAGMA application_id";if(Convert.ToInt32(cmd.ExecuteScalar())!=Database.ApplicationId)throw new InvalidDataException("Not a CRM database.");return c;}
 catch{c.Dispose();throw;}}
 internal static void Write(SqliteConnection c,SqliteTransaction? tx,DatabaseHeader header)
 {Database.Execute(c,tx,"CREATE TABLE IF NOT EXISTS database_identity(slot INTEGER PRIMARY KEY CHECK(slot=1),json TEXT NOT NULL)");Database.Execute(c,tx,"INSERT INTO database_identity(slot,json) VALUES(1,$j) ON CONFLICT(slot) DO UPDATE SET json=excluded.json",("$j",JsonSerializer.Serialize(header)));
  RecordProvenance.Create(c,tx);}
 public static void EnableCopies(string path)
 {var db=new Database(path);
  using(var check=db.Open()){if(Read(check)!=null)return;}
  SafetyBackup(path,"before-copy-check");
  // Re-reading inside the transaction keeps an identity written since the first check instead of
  // overwriting it.
  using var c=db.Open();using var tx=c.BeginTransaction();if(Read(c,tx)==null)Write(c,tx,new DatabaseHeader(Guid.NewGuid().ToString("N"),"Working"));tx.Commit();}
 /// <summary>
 /// For example, Sales.salesdb gives CRM
 /// Backups/Sales-before-copy-check-&lt;yyyyMMdd-HHmmss&gt;-&lt;8 hex&gt;.salesdb in local time;
 /// the Guid part keeps backups made in the same second apart.
 /// </summary>
 internal static string SafetyBackup(string path,string purpose){var directory=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,"CRM Backups");Directory.CreateDirectory(directory);var file=Path.Combine(directory,Path.GetFileNameWithoutExtension(path)+"-"+purpose+"-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")[..8]+".salesdb");LibraryTransfer.Backup(path,file);return file;}
 internal static void Purpose(SqliteConnection c,string purpose){var header=Read(c);if(header!=null)Write(c,null,header with{Purpose=purpose});}
}
