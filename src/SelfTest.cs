using System;
using System.IO;
using System.Linq;

/// <summary>
/// Checks the embedded package and the install and restore paths without a window, in a scratch
/// game folder inside the given folder, and throws at the first fault.
/// </summary>
public static class SelfTest{
public static void Run(string folder){
 var data=Program.Load();var root=Path.Combine(folder,"Selbsttest-"+Guid.NewGuid().ToString("N").Substring(0,8));
 // The game's archives are not at hand, so each original gets bytes of its own and the entries
 // carry their hash.
 var entries=data.Item1.Select(e=>{var o=Path.Combine(root,e.cartella,"Pack",e.originale);Directory.CreateDirectory(Path.GetDirectoryName(o));File.WriteAllText(o,"Selbsttest-Original "+e.episodio);
  return new Entry{episodio=e.episodio,cartella=e.cartella,file=e.file,sha256=e.sha256,originale=e.originale,originale_sha256=Engine.FileHash(o)};}).ToArray();
 Func<Entry,string> patch=e=>Path.Combine(root,e.cartella,"Pack",e.file);
 Func<Entry,string> earlier=e=>"Früherer Patch "+e.episodio;
 Action<string,Func<Entry,bool>> check=(what,ok)=>{foreach(var e in entries)if(!ok(e)||Engine.FileHash(Path.Combine(root,e.cartella,"Pack",e.originale))!=e.originale_sha256)throw new Exception("Selbsttest fehlgeschlagen: "+what+", Episode "+e.episodio+".");};
 // A failure at the last index leaves four applied entries for the restore path to undo.
 Func<int,string> install=i=>Engine.Install(root,entries,data.Item2,s=>{},i);
 Action fail=()=>{try{install(entries.Length-1);}catch(IOException){return;}throw new Exception("Selbsttest fehlgeschlagen: der simulierte Fehler hat die Installation nicht abgebrochen.");};
 Func<Entry,bool> installed=e=>string.Equals(Engine.FileHash(patch(e)),e.sha256,StringComparison.OrdinalIgnoreCase);
 fail();check("Wiederherstellung ohne vorherigen Patch",e=>!File.Exists(patch(e))&&Directory.GetFiles(Path.GetDirectoryName(patch(e)),".MIS-*.tmp").Length==0);
 install(-1);check("Installation",installed);
 foreach(var e in entries)File.WriteAllText(patch(e),earlier(e));
 fail();check("Wiederherstellung aus den Sicherungen",e=>File.ReadAllText(patch(e))==earlier(e));
 var msg=install(-1);var backup=msg.Substring(msg.LastIndexOf("Patches: ")+9);
 check("Sicherung des vorherigen Patches",e=>installed(e)&&File.ReadAllText(Path.Combine(backup,e.episodio.ToString(),e.file))==earlier(e)&&File.Exists(Path.Combine(backup,"WIEDERHERSTELLUNG.txt")));
 Directory.Delete(root,true);
}
}
