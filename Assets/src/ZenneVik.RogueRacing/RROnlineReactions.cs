/*
 * Defines short-lived reaction signals with icons drawn in code, a loopback HTTP server for the
 * local online test, and a driver that screenshots the UI. Icon turns a reaction index into
 * line-segment strokes, rasterizes them by distance into a 96x96 texture and caches the result per
 * index. On the server, the accept thread hands each socket to a thread-pool Serve call, which
 * parses one POST /online request and enqueues a Job. Update on the main thread drains jobs
 * through the hub and signals each one, and the waiting Serve call then writes the reply. The jobs
 * queue and the connections counter are shared across these threads.
 */
namespace ZenneVik.RogueRacing{using System;using System.Collections.Generic;using System.Linq;using UnityEngine;[Serializable]public class OnlineReaction{public string sender;public string kind;public long at;public long expires;}
// Short-lived social signals.
public static class RROnlineReactions{public const long CooldownMs=8000;public const long DisplayMs=5000;public const long ResultsWindowMs=30000;
public static readonly string[] Kinds={"wave","thumbs-up","clap","close-one","flag"};
public static readonly string[] Labels={"HELLO","NICE ONE","WELL PLAYED","CLOSE ONE","GOOD RACE"};
static readonly Dictionary<int,Texture2D> icons=new Dictionary<int,Texture2D>();
/// <summary>
/// Returns -1 for an unlisted kind. Icon sends every index other than 0 to 3 to its final branch,
/// so such a kind is drawn like index 4.
/// </summary>
public static int Index(string kind){return Array.IndexOf(Kinds,kind);}
public static Texture2D Icon(int kind){
 // Textures are built once per index and kept in the static cache for the rest of the process.
 if(icons.TryGetValue(kind,out var cached)) return cached;
 var strokes=new List<Vector4>();
 // Each stroke is one segment stored as (x1, y1, x2, y2) in a 96-unit drawing space.
 void Line(float x,float y,float a,float r){strokes.Add(new Vector4(x,y,a,r));}
 // Joins consecutive coordinate pairs into segments, so {0,0,10,0,10,10} gives two segments. An
 // outline closes by repeating its first pair at the end.
 void Path(float[] xy){for(int i=2;i<xy.Length;i+=2)Line(xy[i-2],xy[i-1],xy[i],xy[i+1]);}
 if(kind==0){Path(new float[]{25,58,20,44,25,40,36,50,31,24,36,20,44,43,43,15,49,14,53,43,57,20,63,22,62,47,68,31,74,34,70,63,60,77,41,77,25,58});Line(16,20,12,29);Line(76,16,82,24);}
 else if(kind==1){Path(new float[]{29,43,41,39,49,22,50,12,58,14,62,23,57,39,76,39,80,45,74,73,67,78,29,76,29,43});Path(new float[]{16,44,27,44,27,78,16,78,16,44});}
 else if(kind==2){Path(new float[]{24,75,17,59,21,53,31,60,40,29,46,29,43,53,53,25,59,28,53,54,63,35,69,39,59,67,44,81,24,75});Path(new float[]{58,72,73,66,82,43,77,39});Line(24,21,28,29);Line(46,10,47,19);Line(75,18,69,25);}
 else if(kind==3){for(int i=0;i<40;i++){float a=i*Mathf.PI*2/40,b=(i+1)*Mathf.PI*2/40;Line(45+29*Mathf.Cos(a),49+29*Mathf.Sin(a),45+29*Mathf.Cos(b),49+29*Mathf.Sin(b));}Line(31,42,33,42);Line(55,42,57,42);Path(new float[]{30,55,36,62,45,65,54,62,60,55});Path(new float[]{77,12,69,27,72,33,80,33,84,27,77,12});}
 else{Line(23,15,23,82);Path(new float[]{25,18,75,18,75,53,25,53});}
 // Row-major pixel buffer: index y*96+x.
 var pixels=new Color[96*96];
 // Each pixel's distance to the nearest stroke comes from projecting it onto each segment, clamped
 // to the segment's ends. Max(.001) keeps a zero-length segment from dividing by zero. Alpha is
 // Clamp01(2.3-d): opaque within 1.3 units and gone at 2.3. Because Unity stores row 0 at the
 // bottom, p.y=95-y makes stroke y grow downward.
 for(int y=0;y<96;y++)for(int x=0;x<96;x++){ var p=new Vector2(x,95-y); float d=1000; foreach(var s in strokes){var a=new Vector2(s.x,s.y);var b=new Vector2(s.z-s.x,s.w-s.y);var t=Mathf.Clamp01(Vector2.Dot(p-a,b)/Mathf.Max(.001f,b.sqrMagnitude));d=Mathf.Min(d,Vector2.Distance(p,a+b*t));} float alpha=Mathf.Clamp01(2.3f-d);var c=kind==3?new Color(1,.78f,.23f):new Color(.6f,.95f,1);c.a=alpha;
  // Flag fill: cells are 10 wide and 9 tall, and a cell is white where the cell sums are even. For
  // example, (37,30) gives 1+1=2, which is white. Color.white also forces alpha to 1.
  if(kind==4&&p.x>=25&&p.x<=74&&p.y>=19&&p.y<=52&&(((int)((p.x-25)/10)+(int)((p.y-19)/9))%2==0))c=Color.white;pixels[y*96+x]=c;}
 // No mipmaps. Clamp keeps bilinear sampling from bleeding across opposite edges.
 var result=new Texture2D(96,96,TextureFormat.RGBA32,false){filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp};
 result.SetPixels(pixels);result.Apply();icons[kind]=result;return result;
}}
// Headless account service for the local online test.
public partial class RROnlineServer:MonoBehaviour{public const int Port=8879;static readonly long clockEpoch=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();static readonly System.Diagnostics.Stopwatch clock=System.Diagnostics.Stopwatch.StartNew();
/// <summary>
/// Serve creates the job and Update fills in the response. The signal wakes the connection thread
/// that is waiting on it.
/// </summary>
class Job{public string account,name,json,response;public System.Threading.ManualResetEventSlim signal=new System.Threading.ManualResetEventSlim();}
System.Net.Sockets.TcpListener listener;System.Threading.Thread acceptThread;volatile bool running;int connections;readonly System.Collections.Concurrent.ConcurrentQueue<Job> jobs=new System.Collections.Concurrent.ConcurrentQueue<Job>();public RROnlineHub hub;readonly HashSet<string> blocked=new HashSet<string>();RRHomeServerSecurity homeSecurity;
public static bool IsServer=>Environment.GetCommandLineArgs().Contains("--rr-online-server");
public static bool IsTestClient=>Environment.GetCommandLineArgs().Contains("--rr-online-client");
public static bool IsHomeServer=>IsServer&&Environment.GetEnvironmentVariable("RR_HOME_SERVER")=="1";
/// <summary>
/// Wall-clock time captured once at load, advanced by a monotonic stopwatch, so Now does not jump
/// if the system clock changes mid-run.
/// </summary>
public static long Now{get{return clockEpoch+clock.ElapsedMilliseconds;}}
/// <summary>
/// Lowercase hex SHA-256. Serve uses it to turn a bearer secret into the account key.
/// </summary>
public static string Hash(string text){using(var alg=System.Security.Cryptography.SHA256.Create())return string.Concat(alg.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text)).Select(b=>b.ToString("x2")));}
/// <summary>
/// 32 random bytes, giving 64 hex characters.
/// </summary>
public static string Secret(){var b=new byte[32];using(var r=System.Security.Cryptography.RandomNumberGenerator.Create())r.GetBytes(b);return string.Concat(b.Select(x=>x.ToString("x2")));}
/// <summary>
/// Runs before the first scene, and only with the server or client flag. The profile folder comes
/// from RR_ONLINE_PROFILE, or else a folder beside the data path. Only the server creates the
/// persistent server object.
/// </summary>
[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]static void Bootstrap(){if(!IsServer&&!IsTestClient)return;var path=Environment.GetEnvironmentVariable("RR_ONLINE_PROFILE");if(string.IsNullOrWhiteSpace(path))path=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.dataPath),"Online-Test-Data",IsServer?"server":"driver");System.IO.Directory.CreateDirectory(path);Store.OverridePath=path;RRReports.SuppressNetwork=true;if(IsServer){var go=new GameObject("Local online test server");DontDestroyOnLoad(go);go.AddComponent<RROnlineServer>();}}
/// <summary>
/// In home-server mode, a missing or rejected host key stops the process with exit code 1.
/// </summary>
void Awake(){if(IsHomeServer){try{homeSecurity=new RRHomeServerSecurity(Environment.GetEnvironmentVariable("RR_ONLINE_HOST_KEY"));}catch{Debug.LogError("Home server has no valid private gateway key. Refusing to start.");Application.Quit(1);return;}}
Application.runInBackground=true;Application.targetFrameRate=60;Catalog.Load();
// The persistence callback turns a failed write into an IOException carrying Store.Error.
hub=new RROnlineHub(Store.Read<OnlineDatabase>("online-accounts.json"),db=>{if(!Store.Write("online-accounts.json",db))throw new System.IO.IOException(Store.Error);});
// Binds to loopback only. The accept thread is a background thread, so it does not keep the
// process alive.
try{listener=new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback,Port);listener.Start();running=true;acceptThread=new System.Threading.Thread(Accept){IsBackground=true};acceptThread.Start();Debug.Log("RR_ONLINE_SERVER_READY loopback-only "+Port);}
catch(Exception e){Debug.LogError("Online test server could not start: "+e.Message);Application.Quit(1);}}
/// <summary>
/// Caps concurrent connections at 32. It increments first, then undoes the increment and closes the
/// socket when over. An exception after OnDestroy stops the listener ends the loop because running
/// is false.
/// </summary>
void Accept(){while(running){try{var socket=listener.AcceptTcpClient();if(System.Threading.Interlocked.Increment(ref connections)>32){System.Threading.Interlocked.Decrement(ref connections);socket.Close();continue;}System.Threading.ThreadPool.QueueUserWorkItem(_=>Serve(socket));}catch{if(!running)break;}}}
/// <summary>
/// Every reply closes the connection, so each connection carries exactly one request. The status
/// text is only OK or Error.
/// </summary>
static void Respond(System.IO.Stream stream,string json,int status){var body=System.Text.Encoding.UTF8.GetBytes(json);var head=System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 "+status+" "+(status==200?"OK":"Error")+"\r\nContent-Type: application/json; charset=utf-8\r\nCache-Control: no-store\r\nConnection: close\r\nContent-Length: "+body.Length+"\r\n\r\n");stream.Write(head,0,head.Length);stream.Write(body,0,body.Length);}
/// <summary>
/// Handles at most 64 jobs a frame. A build mismatch is answered without touching the hub. The
/// continue statements still pass through finally, so the signal is always set.
/// </summary>
void Update(){int done=0;while(done++<64&&jobs.TryDequeue(out var job)){try{var request=JsonUtility.FromJson<OnlineRequest>(job.json);if(request==null)throw new InvalidOperationException("Invalid request.");if(request.build!=Application.version){job.response=JsonUtility.ToJson(new OnlineReply{ok=false,error="Update required. This server accepts only "+Application.version+"."});continue;}
 // The host message replaces the whole block list with at most 1000 hex entries and deactivates
 // each account. It is rejected unless home-server security is set.
 if(request.op=="_host_access"){if(homeSecurity==null)throw new InvalidOperationException("Host authentication required.");var access=JsonUtility.FromJson<HostAccess>(job.json);if(access.blocked==null||access.blocked.Length>1000||access.blocked.Any(x=>!RRHomeServerSecurity.Hex(x)))throw new InvalidOperationException("Invalid account list.");blocked.Clear();foreach(var x in access.blocked){blocked.Add(x);hub.Deactivate(x,Now);}job.response="{\"ok\":true}";continue;}
 // The block list is keyed by the hashed secret, the same value Serve puts in job.account.
 if(blocked.Contains(job.account)){job.response=JsonUtility.ToJson(new OnlineReply{ok=false,error="Online access for this account is deactivated."});continue;}
 // Registers or renames the account before handling the request.
 hub.Account(job.account,request.name);job.response=JsonUtility.ToJson(hub.Handle(job.account,request,Now));}
catch(Exception e){job.response=JsonUtility.ToJson(new OnlineReply{ok=false,error="Server request failed: "+e.Message});Debug.LogWarning("RR_ONLINE_REQUEST_FAILED "+e.GetType().Name);}
finally{job.signal.Set();}}try{hub.Tick(Now);}catch(Exception e){Debug.LogError("RR_ONLINE_TICK_FAILED "+e.Message);enabled=false;}}void OnDestroy(){running=false;listener?.Stop();}[Serializable]class HostAccess{public string op;public string[] blocked;}static string HeaderValue(string name,ref RequestHead head){var l=head.lines.Where(x=>x.StartsWith(name+":",StringComparison.OrdinalIgnoreCase)).ToArray();return l.Length==1?l[0].Substring(name.Length+1).Trim():"";}struct RequestHead{public string[] lines;}}
[Serializable]public class OnlineLocalIdentity{public string secret="";}
// Review-only driver that screenshots the shipped UI.
public class RROnlineVisualVerifier:MonoBehaviour{HashSet<string> captured=new HashSet<string>();string folder;RRGame game;
[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]static void Setup(){if(!Environment.GetCommandLineArgs().Contains("--rr-online-review"))return;new GameObject("Online visual review").AddComponent<RROnlineVisualVerifier>();}
/// <summary>
/// Without a review folder the driver removes itself. Otherwise it waits frame by frame until the
/// online view has an account.
/// </summary>
System.Collections.IEnumerator Start(){folder=Environment.GetEnvironmentVariable("RR_ONLINE_REVIEW");if(string.IsNullOrEmpty(folder)){Destroy(gameObject);yield break;}System.IO.Directory.CreateDirectory(folder);game=FindFirstObjectByType<RRGame>();while(game?.online?.view?.account==null)yield return null;
 // Captures the menu tabs in a fixed order, then writes a marker file once they are done.
 yield return Shot("01-online-tracks");game.OnlineReviewTab("deck");yield return Shot("02-online-deck");game.OnlineReviewTab("shop");yield return Shot("03-online-shop");game.OnlineReviewTab("tracks");System.IO.File.WriteAllText(System.IO.Path.Combine(folder,"menus-ready.txt"),"PASS");
 // Polls every frame. The captured set keeps each screenshot to one capture. The rating shot
 // follows the qualifying result only when the account has completed that track.
 while(true){var view=game.online.view;string next=null;if(view?.race!=null&&game.screen=="race"&&view.phase=="planning")next=view.qualifying?"04-qualifying-cockpit":"08-head-to-head-cockpit";if(view?.race!=null&&view.phase=="grid")next="07-side-by-side-grid";if(game.screen=="online-results")next=view.qualifying?"05-qualifying-result":"09-head-to-head-result";if(next!=null&&!captured.Contains(next)){yield return Shot(next);if(next=="05-qualifying-result"&&game.online.view.account.tracks.Any(t=>t.track==game.online.view.race.track&&t.completed)){game.OnlineReviewRating(game.online.view.race.track);yield return Shot("06-track-rating");game.modal="";}}yield return null;}}
/// <summary>
/// The name is marked before waiting so the polling loop cannot start the same shot again. The
/// delays let the UI settle before and after capture.
/// </summary>
System.Collections.IEnumerator Shot(string name){captured.Add(name);yield return new WaitForSecondsRealtime(.8f);yield return new WaitForEndOfFrame();ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(folder,name+".png"));yield return new WaitForSecondsRealtime(.2f);}}}
// The request side of the local server: one HTTP request a connection, handed to the main thread (Update) as a Job.
namespace ZenneVik.RogueRacing{using System;using System.Collections.Generic;using System.Linq;using UnityEngine;
public partial class RROnlineServer{static string Failure(string error){return JsonUtility.ToJson(new OnlineReply{ok=false,error=error});}
/// <summary>
/// Reads and writes time out after 10 seconds.
/// </summary>
void Serve(System.Net.Sockets.TcpClient socket){try{using(socket){var stream=socket.GetStream();stream.ReadTimeout=stream.WriteTimeout=10000;var data=new List<byte>();var buffer=new byte[8192];int end=-1;
 // Scans only the new bytes plus the 3 before them, so a CRLFCRLF split across reads is still
 // found. For example, with Count 100 and n 40 the scan starts at 57. Past 16384 bytes without a
 // terminator the reply is 431.
 while(end<0){int n=stream.Read(buffer,0,buffer.Length);if(n<=0)return;data.AddRange(buffer.Take(n));for(int i=Math.Max(0,data.Count-n-3);i+3<data.Count&&end<0;i++)if(data[i]=='\r'&&data[i+1]=='\n'&&data[i+2]=='\r'&&data[i+3]=='\n')end=i;if(end<0&&data.Count>16384){Respond(stream,Failure("Request header too large."),431);return;}}
 var head=new RequestHead{lines=System.Text.Encoding.ASCII.GetString(data.ToArray(),0,end).Split("\r\n")};var start=head.lines[0].Split(' ');
 // Accepts only POST /online.
 if(start.Length!=3||start[0]!="POST"||start[1]!="/online"){Respond(stream,Failure("Not found."),404);return;}
 // Content-Length must appear exactly once, because HeaderValue returns "" otherwise, and it must
 // be 0 to 65536.
 if(!int.TryParse(HeaderValue("Content-Length",ref head),out int length)||length<0||length>65536){Respond(stream,Failure("A request body of at most 64 KB is required."),411);return;}
 // The body starts with any bytes already read past the headers and reads on until the length is
 // reached or the peer closes.
 var body=data.Skip(end+4).ToList();while(body.Count<length){int n=stream.Read(buffer,0,buffer.Length);if(n<=0)break;body.AddRange(buffer.Take(n));}
 if(body.Count<length){Respond(stream,Failure("Incomplete request."),400);return;}
 // Decodes exactly length bytes and ignores any extra. The "Bearer " prefix match is
 // case-sensitive.
 var json=System.Text.Encoding.UTF8.GetString(body.ToArray(),0,length);var auth=HeaderValue("Authorization",ref head);var secret=auth.StartsWith("Bearer ")?auth.Substring(7).Trim():"";
 if(secret==""){Respond(stream,Failure("Sign-in required."),401);return;}
 OnlineRequest request=null;try{request=JsonUtility.FromJson<OnlineRequest>(json);}catch{}
 if(request==null){Respond(stream,Failure("Invalid request."),400);return;}
 // Outside home-server mode this check is skipped, and Update then rejects the host operation.
 if(request.op=="_host_access"&&homeSecurity!=null&&!homeSecurity.Host(secret)){Respond(stream,Failure("Host authentication required."),403);return;}
 var job=new Job{account=Hash(secret),name=request.name,json=json};jobs.Enqueue(job);
 // On timeout the job stays queued. Update may still run it later, but nothing reads that
 // response.
 if(!job.signal.Wait(15000)){Respond(stream,Failure("The server is busy. Try again."),503);return;}
 // Status 200 is sent even when the reply carries ok=false.
 Respond(stream,job.response,200);}}
catch(Exception e){Debug.LogWarning("RR_ONLINE_CONNECTION_FAILED "+e.GetType().Name);}finally{System.Threading.Interlocked.Decrement(ref connections);}}}}
