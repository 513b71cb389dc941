/*
 * Finds other working copies of the current sales database in its folder by matching identity
 * records. Scan reads the current file's identity, then opens each sibling .salesdb header
 * read-only and keeps those with the same Id whose purpose isn't Backup.
 */
namespace SalesAssistant.Core;

public sealed class DatabaseCopyDiscovery:IDisposable
{
 readonly Dictionary<string,CacheEntry> cache=new(StringComparer.OrdinalIgnoreCase);
 readonly object gate=new();
 bool disposed;
 const FileAttributes RecallOnOpen=(FileAttributes)0x40000,RecallOnDataAccess=(FileAttributes)0x400000;
 sealed record CacheEntry(string Stamp,DateTimeOffset At,bool Different);
  public static IReadOnlyList<string> Scan(string currentPath,CancellationToken token)
 { token.ThrowIfCancellationRequested();
  currentPath=Path.GetFullPath(currentPath);
  // A current file without an identity has nothing to match against, so nothing is returned.
  using var current=DatabaseIdentity.OpenHeader(currentPath); DatabaseAccess.Require(current); var mine=DatabaseIdentity.Read(current); if(mine is null)return Array.Empty<string>(); var result=new List<string>();
  foreach(var candidate in Directory.EnumerateFiles(Path.GetDirectoryName(currentPath)!,"*.salesdb",SearchOption.TopDirectoryOnly))
  { token.ThrowIfCancellationRequested();if(String.Equals(candidate,currentPath,StringComparison.OrdinalIgnoreCase))continue;
   // Flagged files are skipped before opening, so the scan forces no recall; the listed exception
   // types drop just that candidate, while others propagate.
   try{if((File.GetAttributes(candidate)&(FileAttributes.Offline|RecallOnOpen|RecallOnDataAccess))!=0)continue;
   using var other=DatabaseIdentity.OpenHeader(candidate);var h=DatabaseIdentity.Read(other);
  if(h is null||h.Id!=mine.Id||h.Purpose=="Backup")continue; DatabaseAccess.Require(other); result.Add(candidate);}
   catch(Exception ex) when(ex is System.IO.IOException or System.IO.InvalidDataException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException or System.Text.Json.JsonException){}
  }
  return result;
 }
 /// <summary>
 /// Fingerprint of the file plus its -wal companion; for example, a 4096-byte file with no WAL
 /// gives "4096:&lt;ticks&gt;|missing".
 /// </summary>
 public static string Stamp(string path) => String.Join("|",new[]{path,path+"-wal"}.Select(p=>{var f=new FileInfo(p);return f.Exists?f.Length+":" +f.LastWriteTimeUtc.Ticks:"missing";}));
 /// <summary>
 /// The working copies Scan finds that hold something to bring into the current library, each with
 /// its Stamp. A copy is compared again only when its Stamp or the current library's changes.
 /// </summary>
 public IReadOnlyList<(string Path,string Stamp)> Find(ContactStore current,CancellationToken token)
 { var found=new List<(string,string)>();var mine=Stamp(current.DatabasePath);
  foreach(var path in Scan(current.DatabasePath,token))
  { token.ThrowIfCancellationRequested();var stamp=Stamp(path);CacheEntry? entry;lock(gate){if(disposed)break;cache.TryGetValue(path,out entry);}
   // A copy that can't be compared now (busy, damaged) is left out until the next check, as in Scan.
   if(entry?.Stamp!=stamp+"#"+mine){try{entry=new(stamp+"#"+mine,DateTimeOffset.Now,LibraryTransfer.Compare(current,path).Count>0);}
    catch(Exception ex) when(ex is System.IO.IOException or System.IO.InvalidDataException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException or System.Text.Json.JsonException){continue;}
    lock(gate)if(!disposed)cache[path]=entry;}
   if(entry.Different)found.Add((path,stamp));}
  return found;
 }
 public void Invalidate(){lock(gate)cache.Clear();}
 public void Dispose(){disposed=true;Invalidate();}
}
