/*
 * Runs an update dialog in three steps, one per press of the single action button: check the
 * release feed, download and hash-check the installer, then recheck the file and start it. Check,
 * Download and Verify do the network and disk work on pool threads, and RunStep changes the
 * controls on the UI thread. The release and verified fields choose the next step, and a failure
 * clears both. Closing the form cancels the shared token, which stops a download and makes late
 * results get ignored.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

sealed class Updates:Form{
const string Origin="https://releases.example";
const string Build="2026.12.16.live11";
/// <summary>
/// ShowUpdates uses active to bring the open dialog forward instead of making a second one, and
/// FormClosing cancels cancel.
/// </summary>
static Updates active; readonly CancellationTokenSource cancel=new CancellationTokenSource();
readonly Label status=new Label{Left=20,Top=22,Width=450,Height=68,Text="Checking the official release…"};
readonly ProgressBar bar=new ProgressBar{Left=20,Top=94,Width=440,Height=14};
readonly Button action=new Button{Left=215,Top=130,Width=245,Height=39,Enabled=false,Text="Checking…"};
/// <summary>
/// Once a check succeeds, release is set, and verified holds the path of an installer whose hash
/// matched; standalone also counts an equal build as an update.
/// </summary>
Package release; string verified; readonly bool standalone;
public class Package{public string version{get;set;}public string build{get;set;}public string url{get;set;}public string sha256{get;set;}public string platform{get;set;}public string channel{get;set;}public long size{get;set;}}
/// <summary>
/// Redirects are not followed, so any response other than 200 (a 3xx included) closes the response
/// and throws.
/// </summary>
static HttpWebResponse Get(string url){HttpWebRequest r=(HttpWebRequest)WebRequest.Create(url);r.AllowAutoRedirect=false;r.UserAgent="RageMate-Desktop/5.0.1.live11";r.Timeout=30000;r.ReadWriteTimeout=60000;r.CachePolicy=new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);var s=(HttpWebResponse)r.GetResponse();if(s.StatusCode!=HttpStatusCode.OK){s.Close();throw new IOException("Release server unavailable.");}return s;}
internal static Package Check(){ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
 using(var s=Get(Origin+"/downloads/latest.json")){
  // The feed must be JSON, and its declared length must be at most 65536 bytes.
  if(!s.ContentType.StartsWith("application/json")||s.ContentLength>65536)throw new InvalidDataException("Invalid release feed.");
  using(var r=new StreamReader(s.GetResponseStream())){var m=new JavaScriptSerializer{MaxJsonLength=65536}.Deserialize<Package>(r.ReadToEnd());
   // The feed must carry a version like 5.0.1.live11 and a build like 2026.12.16.live11, and \z
   // rejects anything after the end, a trailing newline included.
   if(m==null||!Regex.IsMatch(m.version??"","^\\d+\\.\\d+\\.\\d+\\.live\\d{2,3}\\z")||!Regex.IsMatch(m.build??"","^\\d{4}\\.\\d{2}\\.\\d{2}\\.live\\d{2,3}\\z"))throw new InvalidDataException("Invalid release metadata.");
   // Both live suffixes must match ("live11" on each), and the url must be exactly the installer
   // path built from the version.
   var live=m.version.Split('.')[3];if(live!=m.build.Split('.')[3]||m.platform!="windows-x64"||m.channel!="production"||m.size<1L||m.size>16000000000L||!Regex.IsMatch(m.sha256??"","^[0-9a-f]{64}\\z")||m.url!=Origin+"/downloads/RAGE-MATE-Setup-"+m.version+".exe")throw new InvalidDataException("Invalid release metadata.");return m;}}}
/// <summary>
/// "2026.12.16.live11" becomes "2026.12.16.11", so each part compares as a number and live100
/// counts as newer than live11.
/// </summary>
internal static int Compare(string a,string b){return new Version(a.Replace(".live",".")).CompareTo(new Version(b.Replace(".live",".")));}
/// <summary>
/// The hash runs only when the length matches, and it is lower-cased hex to match the feed's
/// lower-case pattern.
/// </summary>
internal static bool Verify(string path,Package m){using(var f=File.OpenRead(path))using(var h=SHA256.Create())return f.Length==m.size && BitConverter.ToString(h.ComputeHash(f)).Replace("-","").ToLowerInvariant()==m.sha256;}
/// <summary>
/// Each download goes into a new GUID folder and is written as a .part file, which is renamed only
/// after it passes the hash check.
/// </summary>
internal static string Download(Package m,string folder,Action<int,string> progress,CancellationToken token){var id=Guid.NewGuid().ToString("N");var dir=Path.Combine(folder,id);Directory.CreateDirectory(dir);var output=Path.Combine(dir,Path.GetFileName(m.url));var part=output+".part";using(var response=Get(m.url))
 {if(response.ContentLength!=m.size||!response.ContentType.StartsWith("application/octet-stream"))throw new InvalidDataException("Unexpected installer type or size.");
  // CreateNew throws if the part file already exists.
  using(var source=response.GetResponseStream())using(var file=new FileStream(part,FileMode.CreateNew,FileAccess.Write,FileShare.None)){var timer=Stopwatch.StartNew();var buffer=new byte[131072];long total=0;long lastBytes=0;long lastMs=0;double speed=0;int read;
   // Progress is reported every 300 ms and at the end, and the speed is smoothed 70/30: 30,000,000
   // bytes in 300 ms is 100 MB/s, and after a previous 50 MB/s it gives 65 MB/s. Any byte past the
   // declared size throws.
   while((read=source.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();total+=read;if(total>m.size)throw new InvalidDataException("Installer too large.");file.Write(buffer,0,read);var now=timer.ElapsedMilliseconds;if(now-lastMs>=300||total==m.size){var current=(total-lastBytes)*1000.0/Math.Max(1L,now-lastMs);speed=speed==0?current:speed*.7+current*.3;lastBytes=total;lastMs=now;var remaining=m.size-total;var seconds=(long)Math.Ceiling(remaining/Math.Max(1,speed));progress((int)(total*100/m.size),String.Format("{0:F2} / {1:F2} GB    {2:F2} MB/s\r\n{3:F2} GB remaining    ~{4}m {5}s left",total/1000000000.0,m.size/1000000000.0,speed/1000000.0,remaining/1000000000.0,seconds/60,seconds%60));}}}
 }
 // The hash is checked on the part file before it gets its final name.
 progress(100,"Verifying installer SHA-256…");token.ThrowIfCancellationRequested();if(!Verify(part,m))throw new InvalidDataException("Installer size or SHA-256 mismatch. Setup was blocked.");
 token.ThrowIfCancellationRequested();File.Move(part,output);return output;
}
/// <summary>
/// The standalone dialog runs its own message loop, and the other shares the caller's loop.
/// </summary>
internal static void ShowUpdates(bool standalone){if(active!=null&&!active.IsDisposed){active.Activate();return;}active=new Updates(standalone);if(standalone)Application.Run(active);else active.Show();}
Updates(bool standalone){this.standalone=standalone;this.Text="RageMate Live 11  |  Windows update";this.Font=new Font("Segoe UI",10);StartPosition=FormStartPosition.CenterScreen;ClientSize=new Size(480,190);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;AutoScaleMode=AutoScaleMode.Dpi;Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
 // Every way of closing the form cancels the token.
 var cancelButton=new Button{Text="Cancel",Left=20,Top=130,Width=110,Height=39};cancelButton.Click+=delegate {Close();};FormClosing+=delegate {cancel.Cancel();};
 // The first step starts when the form is shown, and each later step starts on a click.
 Controls.AddRange(new Control[]{status,bar,action,cancelButton});Shown+=async delegate {await RunStep();};action.Click+=async delegate {await RunStep();};
}
/// <summary>
/// The button stays disabled while a step runs, and an early return after cancellation leaves it
/// disabled.
/// </summary>
async Task RunStep(){action.Enabled=false;try{if(release==null){var found=await Task.Run(delegate {return Check();});if(cancel.IsCancellationRequested)return;
   // An older remote build, or an equal one when not standalone, reports up to date and leaves the
   // button disabled.
   int comparison=Compare(found.build,Build);if(comparison<0||(!standalone&&comparison==0)){status.Text="Live 11 is up to date.";action.Text="Up to date";return;}release=found;
   status.Text=String.Format("RageMate {0} is available.\r\nWindows x64   ·   {1:F2} GB",release.version,release.size/1000000000.0);action.Text="Download and verify";}
 else if(verified==null){action.Text="Downloading…";var folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RageMate","Updates");
   // Progress is posted to the UI thread with BeginInvoke, and nothing is posted once cancellation
   // has been requested.
   verified=await Task.Run(delegate {return Download(release,folder,delegate(int p,string t){if(!cancel.IsCancellationRequested)BeginInvoke(new Action(delegate {bar.Value=p;status.Text=t;}));},cancel.Token);});
   if(cancel.IsCancellationRequested)return;status.Text="SHA-256 verified. Save your work before continuing.\r\nSetup will open and the launcher will close.";action.Text="Open verified setup";
  }
 else {status.Text="Rechecking SHA-256…";using(File.Open(verified,FileMode.Open,FileAccess.Read,FileShare.Read))
   {if(!await Task.Run(delegate {return Verify(verified,release);}))throw new InvalidDataException("Installer changed. Setup was blocked.");if(cancel.IsCancellationRequested)return;Process.Start(new ProcessStartInfo(verified){UseShellExecute=true});}
  // ExitThread ends this thread's message loop, which closes the launcher.
  Application.ExitThread();return;}
 // After cancellation errors are dropped; otherwise both fields reset, so the next click starts
 // again from Check.
 action.Enabled=true;}catch(Exception e){if(!cancel.IsCancellationRequested){status.Text=e.Message;verified=null;release=null;bar.Value=0;action.Text="Check again";action.Enabled=true;}}}}
