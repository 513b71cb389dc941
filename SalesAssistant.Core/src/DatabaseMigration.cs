using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace SalesAssistant.Core;
internal static class DatabaseMigration{
 /// <summary>
 /// The backup name combines the path, target version, a local timestamp and eight hex characters
 /// of a new GUID, so runs within the same second still get distinct files.
 /// </summary>
 internal static void UpgradeToV4(SqliteConnection source,string path){var back=path+".before-v4-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")[..8]+".salesdb";var csb=new SqliteConnectionStringBuilder{DataSource=back,Pooling=false};
  using(var dest=new SqliteConnection(csb.ToString())){dest.Open();source.BackupDatabase(dest);Database.Validate(dest,null);}
  // If anything below throws, the transaction is disposed without commit and the source rolls
  // back, while the backup stays.
  using var tx=source.BeginTransaction();
  Database.Execute(source,tx,"DROP INDEX IF EXISTS ix_contact_number; PRAGMA user_version=4");
  Database.EnsureNumberIndex(source,tx);
  Database.Validate(source,tx);
  tx.Commit();
 }
 internal static void UpgradeToV3(SqliteConnection source,string path){var back=path+".before-v3-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")[..8]+".salesdb";var csb=new SqliteConnectionStringBuilder{DataSource=back,Pooling=false};
  using(var dest=new SqliteConnection(csb.ToString())){dest.Open();source.BackupDatabase(dest);Database.Validate(dest,null);}
  using var tx=source.BeginTransaction();FileNumberWatermark.Create(source,tx);Database.Execute(source,tx,"PRAGMA user_version=3");Database.Validate(source,tx);tx.Commit();
 }
 internal static void Upgrade(SqliteConnection source,string path){var back=path+".before-v2-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")[..8]+".salesdb";
  var csb=new SqliteConnectionStringBuilder{DataSource=back,Pooling=false};
  using(var dest=new SqliteConnection(csb.ToString())){dest.Open();source.BackupDatabase(dest);Database.Validate(dest,null);}
  using var tx=source.BeginTransaction();
  var rows=new List<Entity>();
  using(var q=Database.Command(source,tx,"SELECT kind,id,file_no,modified,deleted,json FROM entities"))using(var r=q.ExecuteReader()){
   while(r.Read())rows.Add(Database.Row(r));
  }
  // Maps each old contact id to a new 32-hex-character id; a duplicate contact id makes
  // ToDictionary throw.
  var identities=rows.Where(e=>e.Kind=="contact").ToDictionary(e=>e.Id,_=>Guid.NewGuid().ToString("N"));
  Database.Execute(source,tx,"DELETE FROM entities");
  // A row whose ContactId has no matching contact throws KeyNotFoundException and aborts the whole
  // upgrade.
  foreach(var row in rows){var e=row; if(e.Kind=="contact"){var o=JsonNode.Parse(e.Json)!.AsObject();o["ContactId"]=identities[e.Id];e=e with{Id=identities[e.Id],ContactId=identities[e.Id],Json=o.ToJsonString()};}
   else if(e.Kind is "note" or "history" or "meeting"){var o=JsonNode.Parse(e.Json)!.AsObject();o.Remove("FileNo");o["ContactId"]=identities[e.ContactId];e=e with{ContactId=identities[e.ContactId],Json=o.ToJsonString()};}
   else if(e.Kind=="membership"){e=e with{ContactId=identities[e.ContactId],Id=identities[e.ContactId]+"|"+Database.Unpack<string>(e)};}
   else if(e.Kind=="report"){var report=Database.Unpack<MergeReport>(e);report.Changes=report.Changes.Select(c=>identities.TryGetValue(c.ContactId,out var id)?c with{ContactId=id,Id=c.Kind=="contact"?id:c.Id}:c).ToList();e=e with{Json=JsonSerializer.Serialize(report)};}
   Database.Put(source,tx,e);
  }
  Database.Execute(source,tx,"PRAGMA user_version=2");
  // Equal counts confirm that every row read was written back once.
  using(var check=Database.Command(source,tx,"SELECT COUNT(*) FROM entities"))if(Convert.ToInt32(check.ExecuteScalar())!=rows.Count)throw new InvalidDataException("Migration record count mismatch.");
  Database.Validate(source,tx);
  tx.Commit();
 }
}
