/*
 * Runs the fantasy-league account panel: browser sign-in, loading the saved team, editing a draft
 * and saving or locking it. Every server call goes through Request, which POSTs JSON and always
 * hands its callback a dictionary that carries an "error" key on failure and always carries
 * "http_status". Login, Load, SaveRoutine and Logout are coroutines that share the busy flag, so
 * the public entry points refuse to start a second one while one is running. Open and Close bump
 * generation so that a sign-in poll left over from an earlier open stops. The sign-in token is
 * stored encrypted in a file and read back on Open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace ZenneVik.RogueRacing {
public class RRFantasy : MonoBehaviour {
    const string Base="https://www.fantasy-league.example";
    public Dictionary<string,object> profile=new Dictionary<string,object>();
    public string notice="Sign in with Google or an email code in your browser.";
    public string teamName="";
    public string token="";
    public List<string> drivers=new List<string>();
    public List<string> teams=new List<string>();
    public string boost="";
    public string selectedTeam="";
    public bool busy;
    public bool active,editing,created,constructors;
    public Dictionary<string,object> teamDetail;
    int generation;
    /// <summary>
    /// Sums the catalog price of every selected driver and constructor id; First throws if an id is
    /// not in Catalog.Fantasy. For example, five drivers at 15 plus constructors at 10 and 12 cost
    /// 97.
    /// </summary>
    public int Cost=>Enumerable.Sum(Enumerable.Concat(drivers,teams),id=>Enumerable.First(Catalog.Fantasy,x=>x.id==id).price);
    public bool Locked=>Json.Bool(Json.Obj(Json.Get(profile,"team")),"locked");
    public Dictionary<string,object> Weekend=>Json.Obj(Json.Get(profile,"weekend"));
    /// <summary>
    /// The deadline is in Unix epoch milliseconds; a missing or zero deadline never counts as
    /// passed.
    /// </summary>
    public bool DeadlinePassed=>Json.Num(Weekend,"deadline")>0&&DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()>=Json.Num(Weekend,"deadline");
    /// <summary>
    /// For example, 90061 seconds left gives "LOCKS IN 1d 01h 01m 01s".
    /// </summary>
    public string Countdown(){double deadline=Json.Num(Weekend,"deadline");if(deadline<=0)return "Awaiting the next published deadline";var remain=DateTimeOffset.FromUnixTimeMilliseconds((long)deadline)-DateTimeOffset.UtcNow;return remain.TotalSeconds<=0?"DEADLINE PASSED":$"LOCKS IN {remain.Days}d {remain.Hours:00}h {remain.Minutes:00}m {remain.Seconds:00}s";}
    /// <summary>
    /// With no stored token nothing is loaded, and the panel waits for StartLogin.
    /// </summary>
    public void Open(){active=true;generation++;token=ReadToken();if(token!="")StartCoroutine(Load());}
    public void Close(){active=false;generation++;}
    public IEnumerator Request(string path,Dictionary<string,object> data,Action<Dictionary<string,object>> done){
        using(var req=new UnityWebRequest(Base+"/api/fantasy/game/"+path,"POST")){
            req.uploadHandler=new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(Json.Stringify(data)));
            req.downloadHandler=new DownloadHandlerBuffer();req.timeout=20;req.SetRequestHeader("Content-Type","application/json");req.SetRequestHeader("Origin",Base);if(token!="")req.SetRequestHeader("Authorization","Bearer "+token);
            // A body that fails to parse, such as an empty one when offline, is replaced by the
            // offline message.
            yield return req.SendWebRequest();var result=new Dictionary<string,object>();try{result=Json.Obj(Json.Parse(req.downloadHandler.text));}catch{result=new Dictionary<string,object>{{"error","Could not reach the server. Please retry when online."}};}
            // An error message sent by the server is kept; the generic text is used only when the
            // body has none.
            if(req.result!=UnityWebRequest.Result.Success&&!result.ContainsKey("error"))result["error"]="Connection failed. Please retry.";
            result["http_status"]=(double)req.responseCode;
            done(result);
        }
    }
    /// <summary>
    /// On error the old profile stays and only the notice changes; busy is cleared in both cases.
    /// </summary>
    public IEnumerator Load(){busy=true;yield return Request("profile",new Dictionary<string,object>(),r=>{if(r.ContainsKey("error")){notice=Json.Str(r,"error");return;}profile=r;SetDraft();notice="Team saved to your account. Results refresh from the real league.";});busy=false;}
    /// <summary>
    /// The team counts as created only when its object is non-empty and holds exactly five drivers.
    /// The name falls back to profile.teamName and then to the current name, and a team that is not
    /// created opens in edit mode.
    /// </summary>
    void SetDraft(){var t=Json.Obj(Json.Get(profile,"team"));created=t.Count>0&&Json.Arr(Json.Get(t,"drivers")).Count==5;teamName=Json.Str(t,"name",Json.Str(Json.Obj(Json.Get(profile,"profile")),"teamName",teamName));drivers=Json.Arr(Json.Get(t,"drivers")).Select(x=>x.ToString()).ToList();teams=Json.Arr(Json.Get(t,"teams")).Select(x=>x.ToString()).ToList();boost=Json.Str(t,"boost");editing=!created;}
    public void StartLogin(){if(!busy)StartCoroutine(Login());}
    /// <summary>
    /// The verifier is two hex GUIDs (64 characters): only its SHA-256 goes to "start", and the raw
    /// value goes with each "poll". Polling runs every 3 seconds for at most 120 tries, about six
    /// minutes. It stops early if the panel closes or reopens. A token ends the loop through Load,
    /// which clears busy.
    /// </summary>
    IEnumerator Login(){busy=true;int run=generation;string verifier=Guid.NewGuid().ToString("N")+Guid.NewGuid().ToString("N");Dictionary<string,object> start=null;yield return Request("start",new Dictionary<string,object>{{"challenge",Sha(verifier)}},r=>start=r);if(start.ContainsKey("error")){notice=Json.Str(start,"error");busy=false;yield break;}Application.OpenURL(Base+"/fantasy-account/#"+Json.Str(start,"id"));notice="Finish sign-in in your browser, then return here.";for(int i=0;i<120&&active&&run==generation;i++){yield return new WaitForSecondsRealtime(3f);Dictionary<string,object> answer=null;yield return Request("poll",new Dictionary<string,object>{{"id",Json.Str(start,"id")},{"verifier",verifier}},r=>answer=r);if(answer.ContainsKey("token")){token=Json.Str(answer,"token");SaveToken();yield return Load();yield break;}if(answer.ContainsKey("error")){notice=Json.Str(answer,"error");busy=false;yield break;}}busy=false;notice="Sign-in expired or cancelled. Try again.";}
    /// <summary>
    /// Edits are blocked while busy, after the deadline, or on a created team that is not in edit
    /// mode. Removing an item that carries the boost also clears the boost. An add is refused past
    /// 5 drivers or 2 constructors, or when it exceeds $100m: at a cost of 95, an item priced 8
    /// gives 103 and is refused.
    /// </summary>
    public void Toggle(FantasyItem item){if(busy||(!editing&&created)||DeadlinePassed)return;var list=item.constructor?teams:drivers;if(list.Contains(item.id)){list.Remove(item.id);if(boost==item.id)boost="";return;}if(list.Count>=(item.constructor?2:5)||Cost+item.price>100)return;list.Add(item.id);}
    /// <summary>
    /// Locking also requires the boost to sit on a selected driver; unlock is passed to the server
    /// unchanged.
    /// </summary>
    public void Save(bool locked,bool unlock=false){if(busy||DeadlinePassed)return;if(teamName.Trim().Length<2||drivers.Count!=5||teams.Count!=2||Cost>100){notice="Enter a team name, five drivers and two constructors within $100m.";return;}if(locked&&!drivers.Contains(boost)){notice="Place the BOOST chip on one of your drivers first.";return;}StartCoroutine(SaveRoutine(locked,unlock));}
    /// <summary>
    /// The profile is reloaded only after a successful save, so the draft then matches what the
    /// server stored.
    /// </summary>
    IEnumerator SaveRoutine(bool locked,bool unlock){bool saved=false;busy=true;yield return Request("team",new Dictionary<string,object>{{"name",teamName.Trim()},{"team",new Dictionary<string,object>{{"drivers",drivers},{"teams",teams},{"boost",boost}}},{"lock",locked},{"unlock",unlock}},r=>{saved=!r.ContainsKey("error");notice=saved?"Saved to your account.":Json.Str(r,"error");});busy=false;if(saved)yield return Load();}
    public void SignOut(){if(busy)return;StartCoroutine(Logout());}
    /// <summary>
    /// Local state is cleared whatever the server replies. Saving the now-empty token makes the
    /// next Open find "" and skip loading.
    /// </summary>
    IEnumerator Logout(){yield return Request("logout",new Dictionary<string,object>(),r=>{});token="";profile.Clear();drivers.Clear();teams.Clear();created=false;SaveToken();notice="Signed out.";}
    /// <summary>
    /// Returns the lowercase hex SHA-256 of the UTF-8 text, 64 characters long.
    /// </summary>
    public static string Sha(string value){using(var sha=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value))).Replace("-","").ToLowerInvariant();}
    /// <summary>
    /// The key is the SHA-256 of the device identifier plus a fixed suffix. The file holds the
    /// 16-byte IV followed by the ciphertext. If writing fails, the token stays usable for this
    /// session only.
    /// </summary>
    void SaveToken(){try{using(var aes=System.Security.Cryptography.Aes.Create()){aes.Key=System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(SystemInfo.deviceUniqueIdentifier+":ZenneVikUnityFantasy"));aes.GenerateIV();var p=System.Text.Encoding.UTF8.GetBytes(token);var b=aes.CreateEncryptor().TransformFinalBlock(p,0,p.Length);System.IO.File.WriteAllBytes(Store.PathFor("fantasy-login.bin"),aes.IV.Concat(b).ToArray());}}catch(Exception){notice="Signed in for this session; could not remember login.";}}
    /// <summary>
    /// Any failure, such as a missing file, a key from another device or a corrupt file, returns
    /// "", which Open treats as signed out.
    /// </summary>
    string ReadToken(){try{var b=System.IO.File.ReadAllBytes(Store.PathFor("fantasy-login.bin"));using(var aes=System.Security.Cryptography.Aes.Create()){aes.Key=System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(SystemInfo.deviceUniqueIdentifier+":ZenneVikUnityFantasy"));aes.IV=b.Take(16).ToArray();return System.Text.Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(b,16,b.Length-16));}}catch{return "";}}
}
}
