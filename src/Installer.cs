/*
 * Installs five patch files beside the original game archives, all or nothing. Install first
 * checks every entry without writing: it finds each original archive under the chosen root,
 * compares its hash and the payload hash, and builds one Plan per episode. It then stages and
 * re-hashes every payload, swaps each into place, and on a failure undoes the applied plans in
 * reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

public class Entry{public int episodio;public string cartella,file,sha256,originale,originale_sha256;}
/// <summary>
/// Existed is captured before any write and decides whether rollback restores from Backup or
/// deletes the target; Applied marks the plans that rollback must touch.
/// </summary>
public class Plan{public Entry Entry;public string Target,Backup,Stage;public byte[] Bytes;public bool Existed,Applied;}
public static class Engine{
/// <summary>
/// Produces uppercase hex without separators; Equal compares case-insensitively, so a lowercase
/// manifest hash still matches.
/// </summary>
public static string Hash(byte[] b){using(var s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(b)).Replace("-","");}
public static string FileHash(string p){using(var x=File.OpenRead(p))using(var s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(x)).Replace("-","");}
static bool Equal(string a,string b){return string.Equals(a,b,StringComparison.OrdinalIgnoreCase);}
/// <summary>
/// Checks the folder itself and every ancestor up to the drive root, rejecting any reparse point.
/// </summary>
static void SafeDirectory(string path){for(var d=new DirectoryInfo(path);d!=null;d=d.Parent){if((d.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Verknüpfter Ordner wird nicht unterstützt: "+d.FullName);}}
/// <summary>
/// Searches dir plus up to depth further levels, skipping linked folders and both backup folder
/// prefixes. It stops once two hits exist, since the caller only tells none, one and several apart;
/// unreadable subfolders are passed over.
/// </summary>
static void Find(string dir,string name,int depth,List<string> hits){if(hits.Count>1)return;foreach(var f in Directory.GetFiles(dir,name))hits.Add(f);if(depth==0)return;foreach(var d in Directory.GetDirectories(dir))if((File.GetAttributes(d)&FileAttributes.ReparsePoint)==0&&!Path.GetFileName(d).StartsWith("Backup-Traduzioni-MIS")&&!Path.GetFileName(d).StartsWith("Backup-Patch-IT")){try{Find(d,name,depth-1,hits);}catch(UnauthorizedAccessException){}if(hits.Count>1)break;}}
public static string Install(string root,Entry[] entries,Dictionary<int,byte[]> payload,Action<string> log,int failAt){
 // The trailing separator makes the later prefix check exact: with root D:\Games\, a folder
 // D:\Games2 no longer counts as inside it.
 root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
 if(!Directory.Exists(root))throw new IOException("Der ausgewählte Ordner existiert nicht.");
 if(entries.Length!=5 || entries.Select(x=>x.episodio).Distinct().Count()!=5)throw new IOException("Unvollständiges Paket.");
 SafeDirectory(root);
 // Timestamp plus eight GUID characters keeps runs within the same second apart; the folder is
 // only created when a file gets backed up.
 var plans=new List<Plan>();var backup=Path.Combine(root,"Backup-Traduzioni-MIS",DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8));
 foreach(var e in entries){
 if(e.file!="0_MIS_italiano_beta.ttarch"||e.originale!="1_MonkeyIsland"+e.episodio+"_pc_data.ttarch")throw new IOException("Unerwarteter Dateiname im Paket.");
 var hits=new List<string>();var direct=Path.Combine(root,e.cartella,"Pack",e.originale);
 // Tries the manifest's folder/Pack location first and only falls back to searching four levels
 // below root.
 if(File.Exists(direct))hits.Add(direct);else Find(root,e.originale,4,hits);
 if(hits.Count!=1)throw new IOException("Episode "+e.episodio+": "+(hits.Count==0?"nicht gefunden":"mehrere Kopien gefunden; bitte einen genaueren Ordner auswählen")+".");
 var dir=Path.GetDirectoryName(Path.GetFullPath(hits[0]));SafeDirectory(dir);
 if(!(dir+Path.DirectorySeparatorChar).StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new IOException("Pfad liegt außerhalb des ausgewählten Ordners.");
 // Every check in this loop runs before any file is written, so a failure here leaves the folder
 // untouched.
 if(!Equal(FileHash(hits[0]),e.originale_sha256))throw new IOException("Episode "+e.episodio+": inkompatible Version; keine Dateien geändert.");
 if(!payload.ContainsKey(e.episodio)||!Equal(Hash(payload[e.episodio]),e.sha256))throw new IOException("Beschädigte Patchdaten: "+e.episodio);
 var target=Path.Combine(dir,e.file);if(File.Exists(target)&&(File.GetAttributes(target)&FileAttributes.ReparsePoint)!=0)throw new IOException("Verknüpfte Patchdatei wird nicht unterstützt.");
 plans.Add(new Plan{Entry=e,Target=target,Bytes=payload[e.episodio],Existed=File.Exists(target),Backup=Path.Combine(backup,e.episodio.ToString(),e.file),Stage=Path.Combine(dir,".MIS-"+Guid.NewGuid().ToString("N")+".tmp")});log("Überprüfte Episode "+e.episodio+" — "+e.cartella);
 }
 try{
  // Stages sit beside their targets and use CreateNew, so no existing file is overwritten; each is
  // re-hashed before any target changes.
  foreach(var p in plans){using(var s=new FileStream(p.Stage,FileMode.CreateNew,FileAccess.Write))s.Write(p.Bytes,0,p.Bytes.Length);
   if(!Equal(FileHash(p.Stage),p.Entry.sha256))throw new IOException("Überprüfung der temporären Kopie fehlgeschlagen.");}
  for(int i=0;i<plans.Count;i++){var p=plans[i];if(i==failAt)throw new IOException("Simulierter Fehler zur Überprüfung der Wiederherstellung.");
   // File.Replace moves the old patch file to its backup path and the staged file into place in
   // one call; absent targets are simply moved.
   if(p.Existed){Directory.CreateDirectory(Path.GetDirectoryName(p.Backup));File.Replace(p.Stage,p.Target,p.Backup);}else File.Move(p.Stage,p.Target);
   // Set before the final hash check so a mismatch there is still rolled back.
   p.Applied=true;
   if(!Equal(FileHash(p.Target),p.Entry.sha256))throw new IOException("Abschließende Überprüfung fehlgeschlagen.");
   log("Aktualisierte Episode "+p.Entry.episodio);}
 }catch(Exception ex){var restore=new List<string>();
  // Copies backups back rather than moving them, so they survive; each failure is collected
  // instead of stopping the rollback.
  foreach(var p in plans.AsEnumerable().Reverse())if(p.Applied)try{if(p.Existed)File.Copy(p.Backup,p.Target,true);else File.Delete(p.Target);}catch(Exception re){restore.Add(p.Target+": "+re.Message);}
  throw new IOException(ex.Message+"\r\n"+(restore.Count==0?"Vorgang abgebrochen: vorheriger Zustand wiederhergestellt.":"Wiederherstellung aus den Sicherungen noch erforderlich in "+backup+"\r\n"+string.Join("\r\n",restore)),ex);
 }finally{foreach(var p in plans){if(File.Exists(p.Stage))try{File.Delete(p.Stage);}catch{}}}
 if(plans.Any(x=>x.Existed))try{File.WriteAllLines(Path.Combine(backup,"WIEDERHERSTELLUNG.txt"),plans.Where(x=>x.Existed).Select(x=>x.Backup+" -> "+x.Target));}catch{}
 return "Deutscher Sprachpatch für alle fünf Episoden installiert.\r\nDie ursprünglichen Spielarchive wurden nicht verändert."+(plans.Any(x=>x.Existed)?"\r\nSicherung des vorherigen Patches: "+backup:"");
}
}
