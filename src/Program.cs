/*
 * Entry point and embedded-data loader. Main picks a mode from its arguments: a self-test that
 * writes any exception to a file, an off-screen render of the form to a PNG, or the normal window;
 * Load reads the manifest and payload from resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Web.Script.Serialization;

public static class Program{
[STAThread]public static int Main(string[] args){
 // Self-test failures go into a text file inside the given folder and return exit code 1.
 if(args.Length==2&&args[0]=="--self-test"){try{SelfTest.Run(args[1]);return 0;}catch(Exception e){File.WriteAllText(Path.Combine(args[1],"ERRORE.txt"),e.ToString());return 1;}}
 Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
 // Renders the form fully transparent and out of the taskbar, then saves it as a PNG at the given
 // path.
 if(args.Length==2&&args[0]=="--preview"){using(var f=new InstallerForm()){f.Opacity=0;f.ShowInTaskbar=false;f.Show();Application.DoEvents();f.PerformLayout();using(var b=new Bitmap(f.Width,f.Height))
  {f.DrawToBitmap(b,new Rectangle(0,0,f.Width,f.Height));b.Save(args[1],ImageFormat.Png);}}return 0;}
 Application.Run(new InstallerForm());return 0;
}
public static Tuple<Entry[],Dictionary<int,byte[]>> Load(){
 var asm=Assembly.GetExecutingAssembly();Entry[] entries;using(var r=new StreamReader(asm.GetManifestResourceStream("manifest.json"))) entries=new JavaScriptSerializer().Deserialize<Entry[]>(r.ReadToEnd());
 var data=new Dictionary<int,byte[]>();
 // Each episode's bytes come from a zip entry named by its number; a repeated episode makes Add
 // throw.
 using(var s=asm.GetManifestResourceStream("payload.zip"))using(var z=new ZipArchive(s,ZipArchiveMode.Read))
  foreach(var e in entries)using(var f=z.GetEntry(e.episodio+".ttarch").Open())using(var m=new MemoryStream()){f.CopyTo(m);data.Add(e.episodio,m.ToArray());}
 return Tuple.Create(entries,data);}
}
