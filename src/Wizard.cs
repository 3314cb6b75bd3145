/*
 * Shows a Windows Forms wizard in which each page method clears one scrolling panel and refills it
 * with labels and buttons, and the buttons call other page methods. Install copies the running
 * executable to a file named by its hash, checks the copy's hash and adds two Start-menu shortcuts
 * through the WScript.Shell COM object, then opens source selection. Chosen folders and files
 * collect in a shared list that Recovery.Snapshot receives on a background task, and
 * Recovery.Restore runs the same way. Main handles open, snapshot and restore arguments without a
 * window and otherwise runs the form.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace FenbeNia {
  public class Wizard:Form {
    private const string SetupSite="https://fenbenia.example/admin/migration/setup";
    private readonly FlowLayoutPanel body=new FlowLayoutPanel();
    /// <summary>
    /// Holds the chosen folders and files in the order they were picked, with no two equal strings,
    /// and keeps them across page rebuilds; "Remove last folder" drops the newest entry.
    /// </summary>
    private readonly System.Collections.Generic.List<string> roots=new System.Collections.Generic.List<string>();
    /// <summary>
    /// Result path of the last successful Run, read later by the "Show files" button.
    /// </summary>
    private string folder;
    /// <summary>
    /// True while Run's work is in progress; the FormClosing handler cancels closing during that
    /// time.
    /// </summary>
    private bool working;
    /// <summary>
    /// The constructor ends by drawing the home page. Controls that a page clears from the panel are
    /// disposed, with a heading's own font.
    /// </summary>
    public Wizard(){Text="FenbeNia | Company setup";Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);Font=new Font("Segoe UI",10);Size=new Size(710,670);MinimumSize=new Size(650,600);StartPosition=FormStartPosition.CenterScreen;var title=new Label{Dock=DockStyle.Top,Height=66,BackColor=Color.FromArgb(23,43,42),ForeColor=Color.White,Font=new Font("Segoe UI Semibold",18),Padding=new Padding(24,11,0,0),Text="FenbeNia"};body.Dock=DockStyle.Fill;body.FlowDirection=FlowDirection.TopDown;body.WrapContents=false;body.AutoScroll=true;body.Padding=new Padding(24,16,16,12);body.ControlRemoved+=(s,e)=>{if(e.Control is Label&&e.Control.Font!=Font)e.Control.Font.Dispose();e.Control.Dispose();};Controls.Add(body);Controls.Add(title);FormClosing+=(s,e)=>{if(working)e.Cancel=true;};Home();}
    /// <summary>
    /// A maximum width of 565 with a maximum height of 0 makes the label wrap at that width and
    /// grow downward.
    /// </summary>
    private void Words(string message,bool heading=false){body.Controls.Add(new Label{Text=message,AutoSize=true,MaximumSize=new Size(565,0),Font=heading?new Font("Segoe UI Semibold",16):Font,Margin=new Padding(0,6,0,9)});}
    /// <summary>
    /// Any exception from an action is shown in a message box, so a failed step such as Install's
    /// hash check leaves the user on the current page instead of ending the program.
    /// </summary>
    private void Button(string text,Action action){var b=new Button{Text=text,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Padding=new Padding(10,5,10,5),Margin=new Padding(0,4,0,4)};b.Click+=(s,e)=>{try{action();}catch(Exception ex){MessageBox.Show(this,ex.Message,Text);}};body.Controls.Add(b);}
    /// <summary>
    /// Returns null when the dialog is cancelled, and every caller checks for that.
    /// </summary>
    private string Pick(string title){using(var d=new FolderBrowserDialog{Description=title,ShowNewFolderButton=true})return d.ShowDialog(this)==DialogResult.OK?d.SelectedPath:null;}
    /// <summary>
    /// Restore asks for the source first and then the destination, and cancelling either stops it;
    /// onboarding is false, so no import guidance is shown afterward.
    /// </summary>
    private void Home(){body.Controls.Clear();Words("Set up your company",true);Words("Install a personal Start menu shortcut, then choose the folders your company uses for exports, client lists and job records. Keep your old system available during the review.");Button("Install FenbeNia for this user",Install);Button("Find business exports",Sources);Button("Restore a previous snapshot",()=>{var src=Pick("Choose a FenbeNia recovery folder");if(src==null)return;var dest=Pick("Choose a separate destination with room for a full restored copy");if(dest!=null)Run(()=>Recovery.Restore(src,dest,p=>{}),false);});Button("Open FenbeNia",()=>Process.Start("https://fenbenia.example"));}
    /// <summary>
    /// The name uses the first 12 characters of the hash, so an existing file with that name is
    /// reused and not overwritten, and the second hash check rejects one whose content differs. The
    /// "open" argument makes Main open the website, and the Setup shortcut has no arguments, so it
    /// opens this wizard.
    /// </summary>
    private void Install(){var folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"FenbeNia","Setup");Directory.CreateDirectory(folder);var hash=Recovery.HashFile(Application.ExecutablePath);var target=Path.Combine(folder,"FenbeNia-"+hash.Substring(0,12)+".exe");if(!File.Exists(target))File.Copy(Application.ExecutablePath,target,false);if(Recovery.HashFile(target)!=hash)throw new IOException("Installed copy did not verify.");var programs=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"FenbeNia");Directory.CreateDirectory(programs);dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));dynamic link=shell.CreateShortcut(Path.Combine(programs,"FenbeNia.lnk"));link.TargetPath=target;link.Arguments="open";link.IconLocation=target+",0";link.Save();dynamic setup=shell.CreateShortcut(Path.Combine(programs,"FenbeNia Setup.lnk"));setup.TargetPath=target;setup.IconLocation=target+",0";setup.Save();Sources();}
    /// <summary>
    /// The page rebuilds itself after every change so the list on screen stays current, and both
    /// pickers skip exact duplicates. The snapshot button appears only once the list has an entry
    /// and receives a copy made with ToArray.
    /// </summary>
    private void Sources(){body.Controls.Clear();Words("Where are your business files?",true);Words("Choose dedicated export folders. For Buildertrend or another cloud system, first use its export feature. CSV, plain-value Excel sheets and flat JSON tables can be mapped, including exports inside ZIPs. Other files stay in recovery. Hidden folders, links and sensitive locations are excluded.");foreach(string item in roots)Words(item);Button("Choose export folder",()=>{var path=Pick("Choose a business export folder you are authorized to copy");if(path!=null&&!roots.Contains(path))roots.Add(path);Sources();});Button("Choose files or ZIP exports",()=>{using(var dialog=new OpenFileDialog{Title="Choose authorized client lists, exports or attachments",Multiselect=true,Filter="All files|*.*"})if(dialog.ShowDialog(this)==DialogResult.OK)foreach(string path in dialog.FileNames)if(!roots.Contains(path))roots.Add(path);Sources();});if(roots.Count>0){Button("Remove last folder",()=>{roots.RemoveAt(roots.Count-1);Sources();});Button("Choose recovery location and verify",()=>{var dest=Pick("Choose a separate location with space for two full copies. Business data stays readable there; use company-controlled storage.");if(dest!=null)Run(()=>Recovery.Snapshot(roots.ToArray(),dest,p=>{}),true);});}Button("Back",Home);}
    /// <summary>
    /// Task.Run moves the copying off the UI thread, and after the await the page is rebuilt on the
    /// UI thread. Exceptions are caught here because async void has no caller to receive them, and
    /// finally clears working so the form can close after success or failure.
    /// </summary>
    private async void Run(Func<string> work,bool onboarding){working=true;body.Controls.Clear();Words("Verifying recovery",true);Words("Copying approved files and checking their SHA-256 hashes. Keep the source export closed until verification finishes.");try{folder=await Task.Run(work);body.Controls.Clear();Words(onboarding?"Your recovery copy is verified":"Restore verified",true);Words(folder);Button("Show files",()=>Process.Start("explorer.exe","\""+folder+"\""));if(onboarding){Words("Sign in to FenbeNia and select FenbeNia transfer.json and restore-receipt.json together from this folder. Review the suggested mappings before importing.");Button("Open the import wizard",()=>Process.Start(SetupSite));}Button("Return to setup",Home);} catch(Exception ex){body.Controls.Clear();Words("Recovery incomplete",true);Words(ex.Message);Words("Keep the original export. A partial recovery folder can remain after an interrupted run.");Button("Return to setup",Home);} finally{working=false;}}
    /// <summary>
    /// Only one exact "open" argument, or three arguments starting with snapshot or restore, skip
    /// the form; snapshot takes a single root. Any exception gives exit code 1 and writes its
    /// message to standard error.
    /// </summary>
    [STAThread]public static int Main(string[] args){try{if(args.Length==1&&args[0]=="open"){Process.Start("https://fenbenia.example");return 0;}if(args.Length==3&&args[0]=="snapshot"){Recovery.Snapshot(new[]{args[1]},args[2],p=>{});return 0;}if(args.Length==3&&args[0]=="restore"){Recovery.Restore(args[1],args[2],p=>{});return 0;}
        Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new Wizard());return 0;}catch(Exception ex){Console.Error.WriteLine(ex.Message);return 1;}}}
}
