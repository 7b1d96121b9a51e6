/*
 * When the build is a preview build, this seeds a local test save and turns off network reports.
 * Cards in a racer's zones become tokens "name§id:remaining:max", which track uses for each copy;
 * RRStintCards spends them, exhausts them and projects them for display. Command-line flags start
 * a story harness that builds a test career and opens the story screen. Supported story art is
 * recoloured through a shader into a small cache of render textures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
public static class RRStintPreview {
 public static bool Force;
 /// <summary>
 /// True only for the four listed version strings; Enabled adds Force and two more versions on top
 /// of these.
 /// </summary>
 public static bool IsPreview=>Application.version=="0.1.36-round2" ||
  Application.version=="0.1.36-local" || Application.version=="0.1.35-local" ||
   Application.version=="0.1.35-battery-test";
 public static bool Enabled=>Force || IsPreview || Application.version=="0.1.35" ||
  Application.version=="0.1.36";
 /// <summary>
 /// Runs before the first scene loads, and only in preview builds. Unless RR_UNITY_VERIFY is "1",
 /// Store is pointed at a Local-Test-Data folder beside the data path.
 /// </summary>
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]static void Setup(){
  if(!IsPreview)return;
  RRReports.SuppressNetwork=true;
  if(System.Environment.GetEnvironmentVariable("RR_UNITY_VERIFY")!="1"){
   Store.OverridePath=Path.GetFullPath(Path.Combine(Application.dataPath,"..","Local-Test-Data"));
   PlayerData data=Store.Read<PlayerData>("players.json");
   // Seeding happens only when players.json has no profiles, so an existing local save is left as
   // it is.
   if(data.profiles.Count==0){
    Catalog.Load();
    if(RRRequiredPitPreview.Enabled){
     // The round2 build passes a fixed array to Profiles and other builds pass null; the first
     // returned profile becomes active.
     data.profiles.AddRange(RRStarterDeckOptions.Profiles(Application.version=="0.1.36-round2" ? new[] {5,3,4} : null));
     data.active=data.profiles[0].id;
    } else {
     // Fallback seed: a profile with the tutorial done, three unlocks and a started career.
     Profile p=CareerRules.NewProfile("Workshop Driver");p.accessMode=2;p.tutorialComplete=true;p.unlocked=new List<int>{1,2,3};
     // The run driver whose id matches the profile gets 500 cash and three starting cards; First
     // throws if no driver matches.
     CareerRules.Begin(p,3);CareerDriver c=p.run.drivers.First(d=>d.id==p.id);c.cash=500;
     c.owned.AddRange(new[] {"Miracle","Pit Preparation","Service Kit"});
     // The seeded data is stamped version 2 and written back before any scene loads.
     data.profiles.Add(p);data.active=p.id;
    }data.version=2;Store.Write("players.json",data);}
  }
 }
}

public static class RRStintCards {
 /// <summary>
 /// Base names in this list are limited to once per race: Maximum returns 1 for them, and spending
 /// one exhausts every copy.
 /// </summary>
 public static readonly string[] RaceOnly=new[] {"Miracle","Pit Preparation","Last Push",
  "Emergency Reserve","Pit Lane Charge","Final Lap Reserve","Service Kit","Risk Assessment"};
 private const char Separator='§';
 /// <summary>
 /// Cache keyed by "name:remaining:maximum"; it is never cleared, and callers share the cached
 /// instances.
 /// </summary>
 static readonly Dictionary<string,CardDef> definitions=new Dictionary<string,CardDef>();
 static CardDef serviceKit;
 public static CardDef ServiceKit(){
  if(serviceKit==null){
   // The JSON round-trip makes a separate copy, so the edits below leave the Catalog entry
   // unchanged; First throws if the catalog has no Service Kit.
   serviceKit=JsonUtility.FromJson<CardDef>(JsonUtility.ToJson(Catalog.Cards.First(c=>c.name=="Service Kit")));
   serviceKit.lines=new[] {"RESTORE","1 USE"};
   serviceKit.description="Restore one use to an exhausted ordinary copy and put it into discard. Cannot restore gold race-only cards. Service Kit is once per race.";
  }
  return serviceKit;
 }
 public static bool IsToken(string token) { return token!=null && token.IndexOf(Separator)>=0; }
 /// <summary>
 /// With no separator the whole token comes back, so a null token returns null.
 /// </summary>
 public static string Name(string token) { int i=(token??"").IndexOf(Separator);return i<0?token:token.Substring(0,i); }
 public static bool OncePerRace(string token) { return RaceOnly.Contains(RRCardUpgrades.BaseName(Name(token))); }
 static string[] Parts(string token){ return token.Substring(token.IndexOf(Separator)+1).Split(':'); }
 /// <summary>
 /// Plain names with no separator report their maximum as their remaining uses.
 /// </summary>
 public static int Remaining(string token){ if(!IsToken(token))return Maximum(token);return int.Parse(Parts(token)[1]); }
 public static int Maximum(string token){
  if(IsToken(token))return int.Parse(Parts(token)[2]);
  if(OncePerRace(token))return 1;
  // Base uses are 6, 3 or 2 by card; Endurance adds 1 and the result is capped at 7, so
  // "Accelerate 20" with Endurance gives 7.
  string card=RRCardUpgrades.BaseName(Name(token));int n=card=="Accelerate 20" ||
   card=="Brake 20" || card=="Charge 1" ? 6 : card=="Grip" ||
   card=="Accelerate 40" || card=="Brake 40" || card=="Fuel" ? 3 : 2;
  return Math.Min(7,n+(RRCardUpgrades.IsEndurance(Name(token))?1:0));
 }
 /// <summary>
 /// Keeps the id and the maximum and clamps uses to 0..max, so "Grip§4:2:3" with -1 gives
 /// "Grip§4:0:3"; non-tokens come back unchanged.
 /// </summary>
 public static string WithUses(string token,int uses){ return IsToken(token)?Name(token)+Separator+Parts(token)[0]+":"+Mathf.Clamp(uses,0,int.Parse(Parts(token)[2]))+":"+Parts(token)[2]:token; }
 /// Copy a display projection for the concrete card. The cache is keyed by
 /// its name and its remaining and maximum uses.
 public static CardDef Definition(string token){
  // Copies with equal counts share one cached projection whatever their id.
  string key=Name(token)+":"+Remaining(token)+":"+Maximum(token);
  if(definitions.TryGetValue(key,out CardDef result))return result;
  result=JsonUtility.FromJson<CardDef>(JsonUtility.ToJson(Catalog.Card(Name(token))));
  // For example, "2 / 3 USES" for an ordinary copy, or "1 / RACE" for a race-only one.
  result.useLabel=OncePerRace(token)?"1 / RACE":Remaining(token)+" / "+Maximum(token)+" USES";
  result.availableUses=Remaining(token);result.maxUses=Maximum(token);result.raceLimited=OncePerRace(token);
  definitions[key]=result;return result;
 }
 /// <summary>
 /// Zone order is hand, deck, discard, then exhausted.
 /// </summary>
 public static IEnumerable<string> All(Racer c){ return c.hand.Concat(c.deck).Concat(c.discard).Concat(c.exhausted); }
 public static void Initialize(Racer c){
  // Runs once per racer; the stintCards flag guards against a second pass renumbering the cards.
  if(c.stintCards)return;
  c.stintCards=true;int id=0;
  // Ids run on across all four zones in this order; obstacles and existing tokens are left alone,
  // and new copies start full, so "Grip" becomes "Grip§0:3:3".
  c.hand=c.hand.Select(n=>RRObstacles.Is(n)||IsToken(n)?n:n+Separator+(id++)+":"+Maximum(n)+":"+Maximum(n)).ToList();
  c.deck=c.deck.Select(n=>RRObstacles.Is(n)||IsToken(n)?n:n+Separator+(id++)+":"+Maximum(n)+":"+Maximum(n)).ToList();
  c.discard=c.discard.Select(n=>RRObstacles.Is(n)||IsToken(n)?n:n+Separator+(id++)+":"+Maximum(n)+":"+Maximum(n)).ToList();
  c.exhausted=c.exhausted.Select(n=>RRObstacles.Is(n)||IsToken(n)?n:n+Separator+(id++)+":"+Maximum(n)+":"+Maximum(n)).ToList();
 }
 public static void ExhaustRace(Racer c,string name){
  // Each zone is snapshotted with ToList so removals don't disturb the loop; the exhausted zone is
  // not scanned.
  foreach(List<string> zone in new[] {c.hand,c.deck,c.discard}) foreach(string token in zone.Where(t=>RRCardUpgrades.BaseName(Name(t))==name).ToList()){
   int index=zone.IndexOf(token);
   // Removing the locked card clears the lock; removing an earlier card shifts lockIndex down so
   // it still points at the same card.
   if(zone==c.hand && c.lockIndex>=0){ if(index==c.lockIndex)c.lockIndex=-1;else if(index<c.lockIndex)c.lockIndex--; }
   zone.Remove(token);c.exhausted.Add(WithUses(token,0));
  }
 }
 /// Decrement a record that has been physically drawn into discard. When a
 /// concrete copy reaches zero it leaves cycling for the rest of the race.
 public static void Spend(Racer c,string token){
  // Does nothing before Initialize or for plain names.
  if(!c.stintCards || !IsToken(token))return;
  // Race-only cards exhaust every copy with the same base name, not just the one played.
  if(OncePerRace(token)){ ExhaustRace(c,RRCardUpgrades.BaseName(Name(token)));return; }
  // The exact token must already be in discard; a stale or changed token throws.
  int i=c.discard.IndexOf(token);if(i<0)throw new InvalidOperationException("Played card lost its copy identity.");
  string next=WithUses(token,Remaining(token)-1);
  // "Fuel§2:1:3" becomes "Fuel§2:0:3" and moves to exhausted; from 3:3 the copy stays in discard
  // at 2:3.
  if(Remaining(next)==0){ c.discard.RemoveAt(i);c.exhausted.Add(next); }
  else c.discard[i]=next;
 }
 public static int RestoreCount(Racer c){
  // Adds up the missing uses of ordinary copies, exhausted ones included; copies at 0:3 and 2:3
  // give 4.
  return !c.stintCards ? 0 : All(c).Where(t=>IsToken(t) && !OncePerRace(t)).Sum(t=>Maximum(t)-Remaining(t));
 }
 public static float Fraction(Racer c){
  var cards=All(c).Where(t=>IsToken(t) && !OncePerRace(t)).ToList();
  // Gives 1 when there are no ordinary copies; Max guards the division. Copies at 0:3 and 2:3 give
  // 2/6, about 0.33.
  return cards.Count==0 ? 1 : (float)cards.Sum(Remaining)/Math.Max(1,cards.Sum(Maximum));
 }
 /// <summary>
 /// Obstacles and the exhausted zone are not counted; plain names count through their maximum.
 /// </summary>
 public static int DrawableCopies(Racer c) { return c.hand.Concat(c.deck).Concat(c.discard).Count(t=>!RRObstacles.Is(t) && Remaining(t)>0); }
}

public sealed class RRStoryPilot:MonoBehaviour{
 public static bool Active,RewardPreview;
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
 static void Prepare(){
  // --rr-reward-preview also turns on Active.
  RewardPreview=Environment.GetCommandLineArgs().Contains("--rr-reward-preview");
  Active=RewardPreview || Environment.GetCommandLineArgs().Contains("--rr-story-pilot");
  if(!Active)return;
  // Each mode gets its own save folder under persistentDataPath, and network reports are turned
  // off.
  Store.OverridePath=Path.Combine(Application.persistentDataPath,
   RewardPreview ? "RewardMenuPreview" : "StoryPilotPreview");
  RRReports.SuppressNetwork=true;
 }
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
 static void Begin(){if(Active)new GameObject("Story preview").AddComponent<RRStoryPilot>();}
 IEnumerator Start(){
  // Yields one frame before looking up RRGame.
  yield return null;RRGame game=FindFirstObjectByType<RRGame>();
  // Reward preview: a new career jumped to race 15, with main thread M1 at step 7 and a reward
  // pending, opened straight into the story.
  if(RewardPreview){
   game.profile=CareerRules.NewProfile("Reward Test Driver");
   game.data=new PlayerData();game.data.profiles.Add(game.profile);
   game.data.active=game.profile.id;CareerRules.Begin(game.profile,3);
   game.profile.run.race=15;StoryState story=RRStory.Ensure(game.profile.run);
   story.breakRace=15;story.resolved=false;
   story.activeMain="M1";story.main=7;
   RRStory.Progress(story,"M1").step=7;
   story.selected="m7";
   story.outcome="Your final-race support is ready.";
   story.rewardPending=true;
   game.OpenStory();
   yield break;
  }
  // With no run, a new profile with 200 cash is advanced into its first break; with a pending
  // story that story opens; otherwise the career screen opens.
  if(game.profile?.run==null){
   game.profile=CareerRules.NewProfile("Story Test Driver");
   game.data=new PlayerData();game.data.profiles.Add(game.profile);
   game.data.active=game.profile.id;CareerRules.Begin(game.profile,3);
   game.profile.run.drivers[0].cash=200;Advance(game);
  } else if(RRStory.Pending(game.profile.run)) game.OpenStory();
  else game.Go("career");
 }
 public static void Advance(RRGame game){
  // Stops when a story is still pending or the race has reached 16; going from 15 to 16 sets
  // ended.
  Career run=game.profile.run;if(RRStory.Pending(run) || run.race>=16)return;
  run.race++;run.ended=run.race==16;
  StoryState story=RRStory.Ensure(run);story.breakRace=run.race;
  // The chained assignment clears all four strings to empty, and the offers are reset for the new
  // break.
  story.resolved=false;story.selected=story.outcome=
   story.incident=story.incidentReply="";story.offers.Clear();
  game.OpenStory();
 }
}

/// Recolours supported story art so both drivers' suits and badges follow
/// their teams' liveries, with a mask and outline from the shader. Missing
/// shaders or textures return no texture.
public class RRStoryUniforms:MonoBehaviour{
 /// <summary>
 /// Keyed by art plus both wardrobe keys; at most 8 entries are kept.
 /// </summary>
 readonly Dictionary<string,RenderTexture> cache=new Dictionary<string,RenderTexture>();
 Material material;
 /// <summary>
 /// Get returns null for any art outside these seven ids.
 /// </summary>
 public static bool Supports(string art)=>new[] {"s2-01","s2-02","s2-03","h1","h5","h6","e11-01"}.Contains(art);
 public static CareerDriver Other(Profile p,string art){
  if(p?.run?.drivers==null)return null;
  CareerDriver me=p.run.drivers.FirstOrDefault(d=>d.id==p.id);StoryState state=p.run.story;
  // For h5 and e11-01 the other driver is a teammate.
  if(art=="h5" || art=="e11-01")return p.run.drivers.FirstOrDefault(d=>d.id!=p.id && d.team==me?.team);
  // Other art uses the story's rival (the incident rival for h1 and h6), falling back to the first
  // driver on another team.
  string rivalId=art=="h1"||art=="h6" ? state?.incidentRivalId : state?.rivalId;
  return p.run.drivers.FirstOrDefault(d=>d.id==rivalId && d.id!=p.id) ??
   p.run.drivers.FirstOrDefault(d=>d.id!=p.id && d.team!=me?.team);
 }
 public struct Wardrobe {
  public string driver,team;
  public Color body,trim;
  public string Key=>driver+"/"+team+"/"+ColorUtility.ToHtmlStringRGB(body)+"/"+ColorUtility.ToHtmlStringRGB(trim);
 }
 public static Wardrobe Clothes(Profile p,CareerDriver driver){
  // An out-of-range team index falls back to the profile livery, then to a default Livery.
  TeamState team=driver!=null && driver.team>=0 && driver.team<p.run.teams.Count ? p.run.teams[driver.team] : null;
  Livery paint=team?.livery ?? p.livery ?? new Livery();
  Wardrobe result=new Wardrobe{driver=driver?.name ?? p.name,team=team?.name ?? paint.name,body=paint.body,trim=paint.accent};
  // For the player's own driver the suit is chosen in order: livery match, custom suit, then
  // scheme clamped to 0..3.
  if(driver?.id==p.id){
   if(p.suitMatchesLivery){result.body=p.livery.body;result.trim=p.livery.accent;}
   else if(p.customSuit){result.body=p.suitBody;result.trim=p.suitTrim;}
   else {int scheme=Mathf.Clamp(p.outfitScheme,0,3);result.body=RRDriverPortraits.Primary[scheme];result.trim=RRDriverPortraits.Trim[scheme];}
  }
  return result;
 }
 public Texture Get(Profile p,string art){
  if(!Supports(art) || p?.run==null)return null;
  Texture2D source=Resources.Load<Texture2D>("UI/StoryTeam/"+art);
  if(source==null)return null;
  Wardrobe rival=Clothes(p,Other(p,art));
  Wardrobe runner=Clothes(p,p.run.drivers.FirstOrDefault(d=>d.id==p.id));
  string key=art+"/"+rival.Key+"/"+runner.Key;
  // A cached texture whose contents were lost (IsCreated false) is rendered again.
  if(cache.TryGetValue(key,out RenderTexture result) && result.IsCreated())return result;
  if(material==null){
   Shader shader=Resources.Load<Shader>("Shaders/StoryUniforms");
   // A missing or unsupported shader returns null on each call, since material stays null.
   if(shader==null || !shader.isSupported)return null;
   material=new Material(shader);
  }
  // Evicts the first entry the dictionary enumerates before adding, releasing its GPU memory.
  if(cache.Count>=8){
   var oldest=cache.First();oldest.Value.Release();Destroy(oldest.Value);cache.Remove(oldest.Key);
  }
  // Slot A is the other driver and slot B is the player's own driver.
  material.SetVector("_BodyA",rival.body);material.SetVector("_TrimA",rival.trim);
  material.SetVector("_BodyB",runner.body);material.SetVector("_TrimB",runner.trim);
  material.SetTexture("_BadgeA",RRGame.TeamMark(rival.team));
  material.SetTexture("_BadgeB",RRGame.TeamMark(runner.team));
  Patch(art,out Vector4 patchCenter,out Vector4 patchHalf);
  material.SetVector("_PatchA",patchCenter);material.SetVector("_PatchB",patchHalf);
  Bounds(art,out Vector4 boundsCenter,out Vector4 boundsHalf);
  material.SetVector("_BoundsA",boundsCenter);material.SetVector("_BoundsB",boundsHalf);
  Vector4[] contour=ClothContour(art);
  material.SetInt("_ContourCountB",contour.Length);
  // A 24-element array, zero-padded, is always passed; _ContourCountB says how many entries are
  // real.
  Vector4[] fixedContour=new Vector4[24];Array.Copy(contour,fixedContour,contour.Length);
  material.SetVectorArray("_ContourB",fixedContour);
  RenderTexture target=new RenderTexture(source.width,source.height,0,RenderTextureFormat.ARGB32);
  target.filterMode=FilterMode.Bilinear;target.wrapMode=TextureWrapMode.Clamp;
  target.name="Story uniform "+art;
  // The active target and the sRGB write state are saved and restored in finally, even if Blit
  // throws.
  RenderTexture previous=RenderTexture.active;bool sRGB=GL.sRGBWrite;
  try {
   // This is an explicit colour-space shader, so it owns the one conversion.
   GL.sRGBWrite=QualitySettings.activeColorSpace==ColorSpace.Linear;
   Graphics.Blit(source,target,material);
  } finally {RenderTexture.active=previous;GL.sRGBWrite=sRGB;}
  cache[key]=target;return target;
 }
 /// <summary>
 /// Flips y with 1-y, so At(.256,.384,w,h) gives (.256,.616,w,h); contour points are not flipped.
 /// </summary>
 static Vector4 At(float x,float y,float w,float h){return new Vector4(x,1-y,w,h);}
 /// <summary>
 /// Pairs of floats become x,y with z and w zero; only s2-03 and h5 have a contour, and other art
 /// gets zero points.
 /// </summary>
 static Vector4[] ClothContour(string art){
  float[] points=art=="s2-03" ? new[] {0.845f,.297f,0.920f,.306f,0.982f,.344f,1f,.388f,1f,.565f,
   .995f,.612f,.986f,.622f,.990f,.890f,.677f,.788f,.669f,.673f,.679f,.630f,.579f,.630f,
   .525f,.605f,.530f,.570f,.566f,.540f,.620f,.538f,.625f,.510f,.660f,.490f,.675f,.433f,
   .675f,.387f,.710f,.346f} :
  art=="h5" ? new[] {0.375f,.388f,0.470f,.350f,0.520f,.397f,0.590f,.430f,0.680f,.415f,
   .720f,.350f,.790f,.365f,.850f,.418f,.850f,.480f,.820f,.530f,.800f,.580f,.760f,.620f,
   .520f,.630f,.360f,.630f,.355f,.465f} : Array.Empty<float>();
  Vector4[] result=new Vector4[points.Length/2];
  for(int i=0;i<result.Length;i++)result[i]=new Vector4(points[i*2],points[i*2+1],0,0);
  return result;
 }
 static void Patch(string art,out Vector4 a,out Vector4 b){
  // Patches stay zero for unlisted art.
  a=b=Vector4.zero;
  switch(art) {
   case "s2-01":a=At(.256f,.384f,.029f,.020f);b=At(.738f,.404f,.029f,.020f);break;
   case "s2-02":a=At(.235f,.420f,.030f,.025f);b=At(.787f,.472f,.028f,.023f);break;
   case "s2-03":a=At(.238f,.407f,.027f,.018f);b=At(.781f,.434f,.027f,.018f);break;
   case "h1":a=At(.327f,.346f,.018f,.014f);b=At(.680f,.360f,.070f,.050f);break;
   case "h5":a=At(.142f,.497f,.030f,.020f);b=At(.677f,.471f,.032f,.020f);break;
   case "h6":a=At(.140f,.370f,.035f,.025f);b=At(.722f,.456f,.030f,.020f);break;
   case "e11-01":a=At(.395f,.313f,.023f,.015f);b=At(.647f,.324f,.023f,.015f);break;
  }
 }
 static void Bounds(string art,out Vector4 a,out Vector4 b){
  // These defaults apply only to art missing from the switch below.
  a=new Vector4(0,.22f,.58f,1);b=new Vector4(.38f,.22f,1,1);
  switch(art) {
   case "s2-01":a=new Vector4(0,.25f,.57f,1);b=new Vector4(.61f,.26f,1,1);break;
   case "s2-02":a=new Vector4(0,.28f,.45f,1);b=new Vector4(.64f,.31f,1,1);break;
   case "s2-03":a=new Vector4(0,.30f,.48f,1);b=new Vector4(.55f,.32f,1,1);break;
   case "h1":a=new Vector4(.08f,.25f,.38f,1);b=new Vector4(.41f,.28f,.99f,1);break;
   case "h5":a=new Vector4(0,.34f,.40f,.76f);b=new Vector4(.37f,.36f,.83f,.68f);break;
   case "h6":a=new Vector4(.03f,.27f,.82f,1);b=new Vector4(.40f,.30f,.91f,1);break;
   case "e11-01":a=new Vector4(.22f,.22f,.51f,.89f);b=new Vector4(.465f,.25f,.8f,.81f);break;
  }
 }
 /// <summary>
 /// Releases every cached render texture and the shared material when the component goes away.
 /// </summary>
 void OnDestroy(){
  foreach(RenderTexture texture in cache.Values){texture.Release();Destroy(texture);}
  if(material!=null)Destroy(material);
 }
}
}
