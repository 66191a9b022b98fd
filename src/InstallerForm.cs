/*
 * Builds a one-column, nine-row window with header images, texts, a folder picker, action buttons,
 * a notice and a log box, and runs the installer from it. Run refuses to start while a game
 * process is running, loads the embedded data, and runs Engine.Install on a worker thread, feeding
 * its log lines back to the window; the busy flag keeps the window from closing meanwhile.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

public class InstallerForm : Form {
TextBox path = new TextBox();
TextBox output = new TextBox();
Button browse = new Button();
Button install = new Button();
public InstallerForm(){
 Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
 Text="Tales of Monkey Island — Deutscher Sprachpatch"; ClientSize=new Size(860,800); MinimumSize=new Size(800,780); StartPosition=FormStartPosition.CenterScreen;
 Font=new Font("Segoe UI",9.5f);
 AutoScaleMode=AutoScaleMode.Dpi;
 var p=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=9,Padding=new Padding(20)};
 // Heights in order for rows 0 to 8; the 0 entry becomes a 100 percent row, so row 7, the log box,
 // takes all remaining height.
 foreach(var h in new[]{74,56,146,40,52,160,22,0,30}) p.RowStyles.Add(h==0?new RowStyle(SizeType.Percent,100):new RowStyle(SizeType.Absolute,h));

 var header=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};
 var icon=new PictureBox{SizeMode=PictureBoxSizeMode.Zoom,Size=new Size(64,64),Margin=new Padding(0,6,16,0)};
 // Copied into a new Bitmap because an image loaded with Image.FromStream needs its stream kept
 // open; the copy lets both be disposed here.
 using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("patch-icon.png")) using(var im=Image.FromStream(s)) icon.Image=new Bitmap(im);
 var logo=new PictureBox{SizeMode=PictureBoxSizeMode.Zoom,Size=new Size(260,76)};
 using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png")) using(var im=Image.FromStream(s)) logo.Image=new Bitmap(im);
 header.Controls.AddRange(new Control[]{icon,logo});p.Controls.Add(header,0,0);
 p.Controls.Add(new Label{Text="Tales of Monkey Island — Deutscher Sprachpatch\r\nInoffizielle Fanübersetzung · Fünf Episoden",Dock=DockStyle.Fill,Font=new Font("Segoe UI",11,FontStyle.Bold)},0,1);
 p.Controls.Add(new Label{Text="Eine frische Wortmannschaft für Guybrushs Abenteuer!\r\nÜbersetzung und Überarbeitung der Texte von Kombüsen-Crew.\r\nWähle den Ordner mit allen fünf Episoden aus. Vorhandene Patches werden vor dem Ersetzen gesichert. Die ursprünglichen Spielarchive bleiben unverändert.",Dock=DockStyle.Fill},0,2);

 // folder chooser
 var b=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1};b.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));b.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,165));
 // Prefilled with a default install folder only when that folder exists; otherwise the user must
 // choose one.
 path.Dock=DockStyle.Fill;path.AccessibleName="Spielordner";path.Text=Directory.Exists(@"D:\Tales of Monkey Island")?@"D:\Tales of Monkey Island":"";
 // The dialog opens at whatever folder the text box currently holds.
 browse.Text="Durchsuchen…";browse.Dock=DockStyle.Fill;browse.Click+=delegate{using(var d=new FolderBrowserDialog{Description="Ordner mit allen fünf Episoden",SelectedPath=path.Text,ShowNewFolderButton=false})if(d.ShowDialog(this)==DialogResult.OK)path.Text=d.SelectedPath;};
 b.Controls.Add(path,0,0);b.Controls.Add(browse,1,0);p.Controls.Add(b,0,3);

 // actions
 var row=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};
 install.Text="Installieren / aktualisieren";install.Size=new Size(210,46);install.Click+=Run;
 var close=new Button{Text="Schließen",Size=new Size(145,46)};close.Click+=delegate{Close();};
 row.Controls.AddRange(new Control[]{install,close});p.Controls.Add(row,0,4);
 p.Controls.Add(new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,Font=new Font("Segoe UI",9),BackColor=SystemColors.ControlLightLight,Text=@"WICHTIGER HINWEIS
Dies ist ein inoffizielles Fanprojekt, das weder mit Telltale Games oder Lucasfilm verbunden ist noch von ihnen genehmigt wurde. Originalinhalte und Marken gehören ihren jeweiligen Rechteinhabern. Der Patch wird kostenlos im vorliegenden Zustand bereitgestellt, ohne Gewähr für Kompatibilität oder Fehlerfreiheit. Sichere vor der Installation deine Spielstände. Diese Version wurde auf Dateiebene überprüft, jedoch nicht vollständig im Spiel getestet."},0,5);
 p.Controls.Add(new Label{Text="Installationsprotokoll",Dock=DockStyle.Fill},0,6);
 output.Dock=DockStyle.Fill;output.Multiline=true;output.ReadOnly=true;output.ScrollBars=ScrollBars.Vertical;p.Controls.Add(output,0,7);
 var site=new LinkLabel{Text="Kombüsen-Crew · www.kombuesencrew.example",AutoSize=true,Anchor=AnchorStyles.Left};
 // Opens the link through the shell; a failure is shown in a message box instead of propagating.
 site.LinkClicked+=delegate{try{Process.Start(new ProcessStartInfo("https://www.kombuesencrew.example/"){UseShellExecute=true});}catch(Exception e){MessageBox.Show(this,"Website konnte nicht geöffnet werden\r\n"+e.Message);}};
 p.Controls.Add(site,0,8); Controls.Add(p);
}
bool busy;
/// <summary>
/// Cancels any close request while Run is working.
/// </summary>
protected override void OnFormClosing(FormClosingEventArgs e){ if(busy)e.Cancel=true; base.OnFormClosing(e); }
async void Run(object sender,EventArgs args){
 // Disables every input and reads the path on the UI thread before work moves to the worker; the
 // finally block below undoes all of this.
 busy=true;install.Enabled=browse.Enabled=path.Enabled=false;output.Clear();var selected=path.Text;
 try{
  // Refuses to continue if any process name starts with the game's prefix; each Process object is
  // disposed as the loop moves on.
  foreach(var n in Process.GetProcesses())using(n){if(n.ProcessName.StartsWith("MonkeyIsland10",StringComparison.OrdinalIgnoreCase))throw new IOException("Schließe die Spiele, bevor du den Patch aktualisierst.");}
  var data=Program.Load();
  // Install runs on the thread pool, so its log callback marshals each line to the UI thread with
  // BeginInvoke, which does not wait. A failAt of -1 matches no plan index, so no simulated
  // failure occurs.
  string msg=await Task.Run(()=>Engine.Install(selected,data.Item1,data.Item2,s=>BeginInvoke(new Action(()=>output.AppendText(s+"\r\n"))),-1));
  // After the await the code is back on the UI thread and may touch controls.
  output.AppendText(msg);MessageBox.Show(this,msg,"Abgeschlossen",MessageBoxButtons.OK,MessageBoxIcon.Information);
 }catch(Exception e){output.AppendText(e.Message);MessageBox.Show(this,e.Message,"Installation nicht abgeschlossen",MessageBoxButtons.OK,MessageBoxIcon.Error);}finally{busy=false;install.Enabled=browse.Enabled=path.Enabled=true;}
}
}
