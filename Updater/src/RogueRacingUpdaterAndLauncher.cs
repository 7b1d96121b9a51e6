/*
 * Checks a signed release manifest and, when needed, installs that release into its own versions
 * folder before starting the game from it. Main either runs one of two self-check modes or shows
 * the window, whose Shown event starts UpdateGame. UpdateGame fetches the envelope, Verify checks
 * its RSA signature and every file entry, and each listed file is then kept, copied from the
 * active folder, or downloaded and hashed before being moved into place. Only after the file loop
 * finishes is active-version.txt replaced and the active field switched to the new folder. Launch
 * starts the executable from the active folder and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

class Launcher : Form
{
    /// <summary>
    /// Feed for the signed envelope; UpdateGame appends the current UTC tick count as a query
    /// value, so each check requests a distinct URL.
    /// </summary>
    private const string Feed = "https://www.zennevik.com/updates/rogueracing/stable.json";
    /// <summary>
    /// RSA public key in the XML form that FromXmlString reads; Verify checks each envelope
    /// signature against it.
    /// </summary>
    private const string PublicKey = "<RSAKeyValue><Modulus>+ZFhXCm6JBCqb7KtSVbDTS20uOjtRVowz5wLW6US0dSWJXDCGO6WwK1IgA9iAcMHRWdbtdedeUQ7GKaW6Z3bbwUyrR332gUUcOVjg33VdST9r2EFg9VkTPSMvkMVymdJjoTvHMx22HGv3Q9eJPuYq13ykTZ/zjFRMbVkrwvXwX6E+kTtkQhiTMG8KYkL7XH3q0mVxOad3ZYMkvz8fH67hYlpO1NdhvLkrC9LJTpjrOvX7QohbHagEZpyAIOUv8Q+I9Zn9m7aY/QoNQV1W6fpeWaCJ3HpzRVPtLDOhtoK5aXFay2jsAvX3TWKtAsPgF1pNoRIAyJIIEus0m1qLrLAWIjQJ0nKBURx0XuP+1lc8gzIngwqBHAP8/y+O/XkYj6oO43tGCo+46OnlBcEE7dgwdGcgLGsBiflQMiwz757PfBQ3LImiHLRvxHFAuBXzIX73b1KP+eSdqHH5i97dfM1fGSEI08/gun8NHH/ibabPx2KdoLT3t2Bs/BfZuE2h+Ll</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    private readonly string home;
    private readonly Label status;
    private readonly ProgressBar progress;
    private readonly Button play;
    private readonly Button check;
    private readonly JavaScriptSerializer json;
    /// <summary>
    /// Set while UpdateGame runs; it stops a second check from starting, cancels closing the window
    /// and makes Launch do nothing.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Folder the game runs from: the versions subfolder named in active-version.txt, or home when
    /// that file is missing, unusable or its folder lacks the executable.
    /// </summary>
    private string active;

    [STAThread]
    static void Main(string[] args) {
        // Forces TLS 1.2 for the WebClient requests made during the update.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        if (args.Contains("--self-test")) { SelfTest(); return; }
        // The "--verify-package <envelope> <folder>" mode checks a package without the network:
        // signature and manifest, each listed file's size and hash under the folder, and rejection
        // of a tampered envelope. Any failure is written to the envelope path plus ".error" and
        // sets exit code 1.
        if (args.Length == 3 && args[0] == "--verify-package") {
            try {
                using (var l = new Launcher()) {
                    var r = l.Verify(File.ReadAllText(args[1]));
                    foreach (var f in r.files) if (!l.Matches(SafePath(args[2], f.path), f)) throw new Exception("Package checksum mismatch: " + f.path);
                    var e = l.json.Deserialize<Envelope>(File.ReadAllText(args[1]));
                    // The payload is replaced but the old signature is kept, so Verify must throw;
                    // rejected stays false only if it accepted the altered data.
                    e.payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("tampered"));
                    bool rejected = false;
                    try { l.Verify(l.json.Serialize(e)); } catch { rejected = true; }
                    if (!rejected) throw new Exception("Tampered manifest accepted");
                    File.WriteAllText(Path.Combine(args[2], "Launcher-verification.txt"),
                        "PASS: signed manifest, all file checksums, tampered manifest rejected.\n");
                }
            } catch (Exception ex) { File.WriteAllText(args[1] + ".error", ex.ToString()); Environment.ExitCode = 1; }
            return;
        }
        // With --update, the first check installs without showing the offer dialog; UpdateGame
        // clears the flag afterwards, so later checks ask again.
        forceUpdate = args.Contains("--update");
        // "--wait-pid N" waits up to 15 seconds for that process to exit if it is the game, so the
        // files it holds can be replaced; lookup errors for an already-exited process are ignored.
        int pidIndex = Array.IndexOf(args, "--wait-pid");
        if (pidIndex >= 0 && pidIndex + 1 < args.Length) {
            int previousPid;
            if (int.TryParse(args[pidIndex + 1], out previousPid)) {
                try { using (var old = Process.GetProcessById(previousPid)) { if (old.ProcessName == "RogueRacing") old.WaitForExit(15000); } }
                catch {}
            }
        }
        Application.EnableVisualStyles();
        Application.Run(new Launcher());
    }

    Launcher() {
        home = AppDomain.CurrentDomain.BaseDirectory;
        status = new Label();
        progress = new ProgressBar();
        play = new Button();
        check = new Button();
        // The limit is raised to 16,000,000 characters so large manifests deserialize.
        json = new JavaScriptSerializer() { MaxJsonLength = 16000000 };
        // In test mode, environment variables pick the feed file, the dialog answer and a
        // simulated offline failure, and results go to a JSON file.
        testing = Environment.GetEnvironmentVariable("RR_LAUNCHER_TEST") == "1";
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Text = "ZenneVik · Rogue Racing";
        ClientSize = new System.Drawing.Size(620, 260);
        BackColor = System.Drawing.Color.FromArgb(15,26,34); ForeColor = System.Drawing.Color.White;
        Font = new System.Drawing.Font("Segoe UI", 11F);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(new Label { Text="ROGUE RACING", Location=new System.Drawing.Point(30,25), AutoSize=true, Font=new System.Drawing.Font("Segoe UI",23,System.Drawing.FontStyle.Bold) });
        status.SetBounds(30,88,560,60); status.Text="Checking for updates…"; Controls.Add(status);
        progress.SetBounds(30,156,560,15); Controls.Add(progress);
        play.Text="Play installed game"; play.SetBounds(30,195,270,40); play.Click += (s,e)=>Launch(); Controls.Add(play);
        check.Text="Check for updates"; check.SetBounds(320,195,270,40); check.Click += async (s,e)=>await UpdateGame(false); Controls.Add(check);
        active = ReadActive();
        // The first check runs once the window is visible and launches afterwards.
        Shown += async (s,e)=>await UpdateGame(true); FormClosing += (s,e)=>{ if(updating) e.Cancel=true; };
    }
    /// <summary>
    /// Any exception, from a missing file or from SafePath rejecting the stored text, falls back to
    /// home.
    /// </summary>
    string ReadActive(){ try{string p=File.ReadAllText(Path.Combine(home,"active-version.txt")).Trim(); string full=SafePath(home,p); if(File.Exists(Path.Combine(full,"RogueRacing.exe"))) return full;}catch{} return home; }
    /// <summary>
    /// Rejects empty, rooted, colon-bearing or ".."-segment paths, then requires the resolved path
    /// to lie inside root plus a separator; for example, root "C:\g" and "data/x.bin" give
    /// "C:\g\data\x.bin", while "a/../b" throws.
    /// </summary>
    static string SafePath(string root,string relative){ if(string.IsNullOrWhiteSpace(relative)||Path.IsPathRooted(relative)||relative.Contains(":")||relative.Split(new[]{'/','\\'}).Any(x=>x=="..")) throw new Exception("Unsafe update path"); string full=Path.GetFullPath(Path.Combine(root,relative)); if(!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new Exception("Update path escaped installation"); return full; }
    /// <summary>
    /// SHA-256 gives 32 bytes, which become 64 lowercase hex characters to compare with the
    /// manifest's sha256.
    /// </summary>
    static string Hash(string p){using (var f=File.OpenRead(p))using (var h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(f)).Replace("-","").ToLowerInvariant(); }
    /// <summary>
    /// Parses the envelope, verifies the signature over the raw payload bytes, and only then parses
    /// the payload as the release, so unsigned manifest text is never used.
    /// </summary>
    Release Verify(string text){
        var e=json.Deserialize<Envelope>(text); var payload=Convert.FromBase64String(e.payload);
        using(var rsa=new RSACryptoServiceProvider()){rsa.FromXmlString(PublicKey); if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(e.signature))) throw new Exception("Update signature was not valid");}
        // The version must be three dot-separated numbers such as 1.4.2, there must be 1 to 10000
        // files, and the executable name is fixed.
        var r=json.Deserialize<Release>(System.Text.Encoding.UTF8.GetString(payload)); if(r==null||r.files==null||r.files.Length==0||r.files.Length>10000||r.executable!="RogueRacing.exe"||!System.Text.RegularExpressions.Regex.IsMatch(r.version??"","^[0-9]+\\.[0-9]+\\.[0-9]+$")) throw new Exception("Invalid update manifest");
        var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each path must pass SafePath under home and be unique ignoring case; each URL must be
        // https on one host under one path prefix; sizes run from 0 to 2,000,000,000.
        foreach(var f in r.files){ SafePath(home,f.path); var u=new Uri(f.url); if(u.Scheme!="https"||u.Host!="www.zennevik.com"||!u.AbsolutePath.StartsWith("/updates/rogueracing/files/")) throw new Exception("Untrusted update address"); if(f.size<0||f.size>2000000000||!System.Text.RegularExpressions.Regex.IsMatch(f.sha256??"","^[a-f0-9]{64}$")||!paths.Add(f.path)) throw new Exception("Invalid update file"); }
        // The executable must be one of the listed files, so an install always includes it.
        if(!paths.Contains(r.executable)) throw new Exception("Game executable missing"); return r;
    }
    /// <summary>
    /// The size check comes first, so the file is only hashed when its length already agrees.
    /// </summary>
    bool Matches(string p, ReleaseFile f){return File.Exists(p)&&new FileInfo(p).Length==f.size&&Hash(p)==f.sha256;}
    /// <summary>
    /// Any read or parse failure returns "", which Version.TryParse rejects, sending UpdateGame to
    /// the install branch.
    /// </summary>
    string InstalledVersion(){try{return json.Deserialize<Release>(File.ReadAllText(Path.Combine(active,"FILE-MANIFEST.json"))).version??"";}catch{return "";}}
    static bool forceUpdate;
    bool testing;
    int downloadedFiles;
    /// <summary>
    /// Returns Yes to install or No to keep playing; closing the dialog another way returns Cancel.
    /// </summary>
    DialogResult OfferUpdate(string version){
        if(testing) return Environment.GetEnvironmentVariable("RR_LAUNCHER_CHOICE")=="continue"?DialogResult.No:DialogResult.Yes;
        using(var f=new Form{Text="Rogue Racing update",ClientSize=new System.Drawing.Size(560,215),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,BackColor=this.BackColor,ForeColor=this.ForeColor,Font=this.Font,Icon=this.Icon}){
            f.Controls.Add(new Label{Text="Version "+version+" is available.\nInstalled version: "+InstalledVersion()+"\n\nYou can continue playing offline on your current version.",Location=new System.Drawing.Point(22,22),Size=new System.Drawing.Size(516,110)});
            var ok=new Button{Text="Update & play",DialogResult=DialogResult.Yes,Location=new System.Drawing.Point(22,155),Size=new System.Drawing.Size(246,40)};
            var no=new Button{Text="Continue current",DialogResult=DialogResult.No,Location=new System.Drawing.Point(288,155),Size=new System.Drawing.Size(250,40)};
            f.Controls.Add(ok);f.Controls.Add(no);f.AcceptButton=ok;f.CancelButton=no;return f.ShowDialog(this);
        }
    }
    /// <summary>
    /// When launchAfter is true, the game starts after a successful check, a decline, or a failed
    /// check while an installed game is still present.
    /// </summary>
    async System.Threading.Tasks.Task UpdateGame(bool launchAfter){
        if(updating)return; updating=true;play.Enabled=check.Enabled=false;bool ok=false;bool startAfter=launchAfter;
        try {
            using(var client=new UpdateClient()){
                if(testing && Environment.GetEnvironmentVariable("RR_LAUNCHER_OFFLINE")=="1") throw new Exception("Simulated offline connection");
                client.Headers[HttpRequestHeader.UserAgent]="DalneZo/2.0";
                string feedFile=testing?Environment.GetEnvironmentVariable("RR_LAUNCHER_FEED_FILE"):null;
                // In test mode a local envelope file can stand in for the download.
                string envelope=string.IsNullOrEmpty(feedFile)?await client.DownloadStringTaskAsync(new Uri(Feed+"?check="+DateTime.UtcNow.Ticks)):File.ReadAllText(feedFile);
                string manifestText=envelope; var r=Verify(manifestText);
                string current=InstalledVersion();
                var exists=File.Exists(Path.Combine(active,"RogueRacing.exe"));
                Version installed;Version published;
                // Example: installed 1.4.2 and published 1.4.2 gives "up to date"; installed 1.5.0
                // against 1.4.2 gives "newer than published"; an unparsable or missing install
                // falls through.
                if(exists&&Version.TryParse(current,out installed)&&Version.TryParse(r.version,out published)&&installed>=published) {
                    status.Text="Ready · version "+current+(installed==published?" · up to date":" · newer than published");
                    ok=true;
                } else {
                    // Without an existing executable there is nothing to keep, so installing
                    // proceeds without asking.
                    var choice=exists&&!forceUpdate?OfferUpdate(r.version):DialogResult.Yes; forceUpdate=false;
                    // Choosing No starts the game only if this check was meant to launch; Cancel
                    // never starts it.
                    if(choice!=DialogResult.Yes){status.Text="Ready · continuing version "+current+" · offline play";ok=true;startAfter=choice==DialogResult.No&&launchAfter;}
                    else {startAfter=true; string v=SafePath(home,"versions/"+r.version);Directory.CreateDirectory(v);
                // Progress is weighted by bytes, so a large file moves the bar more than many
                // small ones.
                long total=r.files.Sum(f=>f.size),done=0;
                foreach(var f in r.files){
                    string target=SafePath(v,f.path);Directory.CreateDirectory(Path.GetDirectoryName(target));
                    status.Text="Installing "+r.version+" · "+Path.GetFileName(f.path);
                    // A file already matching in the new folder, from an earlier interrupted run,
                    // is left as is.
                    if(!Matches(target,f)){
                    string old=SafePath(active,f.path);
                    // An unchanged file is copied from the active install rather than downloaded
                    // again.
                    if(Matches(old,f))File.Copy(old,target,true);
                    else{downloadedFiles++;string part=target+".download";
                    // Downloading to a ".download" file and checking it before the move means the
                    // target never holds an unverified file; the finally deletes any leftover
                    // part.
                    try{await client.DownloadFileTaskAsync(new Uri(f.url),part);
                        if(!Matches(part,f))throw new Exception("Downloaded file failed verification: "+f.path);
                        if(File.Exists(target))File.Delete(target);File.Move(part,target);}
                    finally{if(File.Exists(part))File.Delete(part);}}
                    }
                    // Example: total 300 bytes, after a 150-byte file done*100/total is 50; total
                    // 0 sets 100.
                    done+=f.size;progress.Value=(int)Math.Min(100,total==0?100:done*100/total);
                }
                string activePath=Path.Combine(home,"active-version.txt");
                // The pointer is written to a side file first; File.Replace then swaps it in and
                // keeps the previous content as ".bak".
                string next=activePath+".new";File.WriteAllText(next,"versions/"+r.version);
                if(File.Exists(activePath))File.Replace(next,activePath,activePath+".bak");
                else File.Move(next,activePath);
                // Switching active here means Launch and the play button use the new folder only
                // after every file is in place.
                active=v;status.Text="Ready · version "+r.version;ok=true;
                }
                }
            }
        } catch(Exception e){status.Text="Update unavailable. Your installed game is still playable.\n"+e.Message;}
        finally{updating=false;play.Enabled=File.Exists(Path.Combine(active,"RogueRacing.exe"));check.Enabled=true;}
        // Test mode records the outcome, exits with 0 when the game is ready or still playable,
        // and closes without launching.
        if(testing){
            File.WriteAllText(Path.Combine(home,"Launcher-update-test.json"),
                json.Serialize(new {ready=ok,downloaded=downloadedFiles,play=play.Enabled,active=active,status=status.Text}));
            Environment.ExitCode=ok||play.Enabled?0:1;Close();return;
        }
        // After a failed check, the pause leaves the error visible before the game starts.
        if(startAfter&&play.Enabled){if(!ok)await System.Threading.Tasks.Task.Delay(1800);Launch();}
    }
    /// <summary>
    /// The game gets a flag marking the check as done and runs from its own folder; the launcher
    /// window then closes.
    /// </summary>
    void Launch(){ if(updating)return; try{string exe=Path.Combine(active,"RogueRacing.exe"); if(!File.Exists(exe))throw new Exception("Game installation not found. Check for updates first."); Process.Start(new ProcessStartInfo(exe,"--rr-update-checked"){WorkingDirectory=active,UseShellExecute=true}); Close();}catch(Exception e){status.Text=e.Message;}}
    /// <summary>
    /// Runs in a temporary folder that the finally always deletes: each listed bad path must throw,
    /// a hash must be 64 characters, and File.Replace must leave the old pointer text in the backup
    /// file.
    /// </summary>
    static void SelfTest(){string root=Path.Combine(Path.GetTempPath(),"rr-launcher-test-"+Guid.NewGuid());Directory.CreateDirectory(root);try{foreach(var bad in new[]{"../save","C:\\save","folder/../../save","a:stream","/absolute"}){bool rejected=false;try{SafePath(root,bad);}catch{rejected=true;}if(!rejected)throw new Exception("Unsafe path accepted: "+bad);}string p=SafePath(root,"RogueRacing_Data/test.bin");Directory.CreateDirectory(Path.GetDirectoryName(p));File.WriteAllText(p,"fixture");if(Hash(p).Length!=64)throw new Exception("Hash failure");File.WriteAllText(Path.Combine(root,"active-version.txt"),"old");File.WriteAllText(Path.Combine(root,"next"),"new");File.Replace(Path.Combine(root,"next"),Path.Combine(root,"active-version.txt"),Path.Combine(root,"backup"));if(File.ReadAllText(Path.Combine(root,"backup"))!="old")throw new Exception("Atomic backup failure");File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Launcher-self-test.txt"),"PASS: unsafe paths rejected, SHA256 validation, atomic activation backup.\n");}finally{Directory.Delete(root,true);}}
}
