using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Install, refusal, preview and self-test through the program's own code.
/// </summary>
public class Tests{
static readonly StringComparer Hex=StringComparer.OrdinalIgnoreCase;
static string Scratch(){return Path.Combine(Path.GetTempPath(),"mis-test-"+Guid.NewGuid().ToString("N"));}
/// <summary>
/// A fresh copy of the stand-in game folder stubs/game/.
/// </summary>
static string Game(){var dst=Scratch();var src=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"../../../../stubs/game"));
 foreach(var f in Directory.GetFiles(src,"*",SearchOption.AllDirectories)){var t=dst+f.Substring(src.Length);Directory.CreateDirectory(Path.GetDirectoryName(t));File.Copy(f,t);}return dst;}
static string Install(string game,Tuple<Entry[],Dictionary<int,byte[]>> data){return Engine.Install(game,data.Item1,data.Item2,s=>{},-1);}
[Fact]public void InstallPatchesEveryEpisodeAndBacksUpTheEarlierPatch(){
 var game=Game();var data=Program.Load();Install(game,data);
 foreach(var e in data.Item1){var pack=Path.Combine(game,e.cartella,"Pack");Assert.Equal(e.sha256,Engine.FileHash(Path.Combine(pack,e.file)),Hex);Assert.Equal(e.originale_sha256,Engine.FileHash(Path.Combine(pack,e.originale)),Hex);}
 var msg=Install(game,data);var backup=Directory.GetDirectories(Path.Combine(game,"Backup-Traduzioni-MIS")).Single();
 Assert.Contains(backup,msg);Assert.True(File.Exists(Path.Combine(backup,"WIEDERHERSTELLUNG.txt")));
 foreach(var e in data.Item1)Assert.Equal(e.sha256,Engine.FileHash(Path.Combine(backup,e.episodio.ToString(),e.file)),Hex);
 // An archive that lies in the selected folder itself is inside it.
 game=Game();var first=data.Item1[0];File.Move(Path.Combine(game,first.cartella,"Pack",first.originale),Path.Combine(game,first.originale));Install(game,data);
 Assert.Equal(first.sha256,Engine.FileHash(Path.Combine(game,first.file)),Hex);
}
[Fact]public void InstallRefusesAChangedOriginalOrASecondCopyAndWritesNothing(){
 var data=Program.Load();var e=data.Item1[2];
 var game=Game();File.AppendAllText(Path.Combine(game,e.cartella,"Pack",e.originale),"x");
 Assert.Contains("inkompatible Version",Assert.Throws<IOException>(()=>Install(game,data)).Message);Assert.Equal(5,Directory.GetFiles(game,"*",SearchOption.AllDirectories).Length);
 game=Game();var o=Path.Combine(game,e.cartella,"Pack",e.originale);
 foreach(var d in new[]{"A","B"}){Directory.CreateDirectory(Path.Combine(game,d));File.Copy(o,Path.Combine(game,d,e.originale));}File.Delete(o);
 Assert.Contains("mehrere Kopien",Assert.Throws<IOException>(()=>Install(game,data)).Message);Assert.Equal(6,Directory.GetFiles(game,"*",SearchOption.AllDirectories).Length);
}
[Fact]public void PreviewWritesAPngOfTheWindow(){
 var file=Scratch()+".png";Assert.Equal(0,Program.Main(new[]{"--preview",file}));
 using(var im=Image.FromFile(file))using(var f=new InstallerForm())Assert.Equal(f.Size,im.Size);
}
[Fact]public void SelfTestPasses(){
 var dir=Directory.CreateDirectory(Scratch()).FullName;Assert.Equal(0,Program.Main(new[]{"--self-test",dir}));Assert.False(File.Exists(Path.Combine(dir,"ERRORE.txt")));
}
}
