/*
 * Runs the in-race scenery decorator and a few table screens: the test-stint overlay, the deck
 * workbench backdrop, and deferred race saving. Decorator edits go to the `decorations` list,
 * where each piece has an id, an optional group and a `deleted` flag, and to the
 * `decorationSelection` id set; `UpdateDecorationObjects` or `RebuildDecoration` then push them to
 * scene transforms. Each edit takes a JSON snapshot before it changes anything and passes it to
 * `RememberDecoration`, which feeds the undo and redo stacks. `DecorationInput` runs one gesture
 * per frame in a fixed priority: shortcuts, tray divider, placement ghost, wheel rotation, drag,
 * then marquee.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace ZenneVik.RogueRacing{
public partial class RRGame:MonoBehaviour{
 /// <summary>
 /// Returns false while the stint runs and only draws a turn counter, shown as turn-1 against 12.
 /// Once it is complete, it returns true and draws the summary with two buttons.
 /// </summary>
 bool TestStintOverlay(){if(!stintComplete){Panel(new Rect(500,20,870,60),.94f);Text(new Rect(515,30,840,45),"TEST STINT · "+(sim.state.turn-1)+" / 12 TURNS · Esc returns to the table",21,null,true);return false;}
  MachinedPanel(new Rect(470,250,980,600));Text(new Rect(515,285,890,65),"YOUR TEST STINT",34);Text(new Rect(515,375,890,320),stintSummary,24);
  if(Button(new Rect(515,745,420,65),"RETURN TO TABLE",true))ReturnFromTestStint();
  // TRY AGAIN leaves the current stint before starting a fresh one.
  if(Button(new Rect(965,745,440,65),"TRY AGAIN",true)){ReturnFromTestStint();StartTestStint();}return true;}
 /// <summary>
 /// Draws two stacked cabinets, upper and lower, each built by layering steel, then paint, then
 /// felt panels in 1920x1080 virtual space.
 /// </summary>
 void DeckWorkbench(){Background("deck-workbench-background");CabinetInit();Rect(new Rect(0,0,1920,1080),new Color(.008f,.012f,.015f,.94f));
  // Three independent deck surfaces: steel chassis, paint identity, and felt play area.
  ChestPanel(new Rect(175,30,1570,505),cabinetSteel);ChestPanel(new Rect(198,48,1524,465),cabinetPaint);ChestPanel(new Rect(216,115,1488,389),cabinetFelt);
  ChestPanel(new Rect(175,550,1570,515),cabinetSteel);ChestPanel(new Rect(198,567,1524,477),cabinetFelt);ChestPanel(new Rect(215,985,1490,65),cabinetPaint);
  // Places eight screws: two x columns by four y rows, covering the corners of both cabinets.
  foreach(float x in new float[]{188,1732})foreach(float y in new float[]{44,520,564,1052})CabinetScrew(x,y);
  foreach(float x in new float[]{202,1711}){Rect(new Rect(x,90,4,370),new Color(.12f,.65f,.7f));Rect(new Rect(x,605,4,320),new Color(.12f,.65f,.7f));}}
 void DeckSlot(float x){ChestPanel(new Rect(x+16,0,213,260),cabinetPaint);GUI.DrawTexture(new Rect(x+23,5,199,200),cabinetFelt);}
 /// <summary>
 /// Pages hold six items. For 13 items, pages = (13-1)/6 = 2, shown as "1 / 3". For zero items,
 /// (-1)/6 is 0 in integer division, so one page is shown.
 /// </summary>
 void DeckPager(float y,int count,ref Vector2 page){int pages=Mathf.Max(0,(count-1)/6);if(Button(new Rect(231,y,55,35),"‹",page.y>0))page.y--;
  Text(new Rect(292,y,105,35),((int)page.y+1)+" / "+(pages+1),17,null,true);if(Button(new Rect(403,y,55,35),"›",page.y<pages))page.y++;}
 public void TouchCardInput()=>lastCardInput=Time.realtimeSinceStartup;
 /// <summary>
 /// Test stints, online races and a missing sim are never saved. The pending flag keeps a single
 /// coroutine alive, and each call only refreshes the input time.
 /// </summary>
 public void SaveRaceSoon(){if(testStintActive||sim==null||sim.state.online)return;TouchCardInput();if(raceSavePending)return;raceSavePending=true;StartCoroutine(DeferredRaceSave());}
 /// <summary>
 /// Saves only after 0.3s without card input. Inputs at 1.0s and 1.2s give a save on the first
 /// frame after 1.5s. Clearing `raceSavePending` elsewhere ends the loop without saving.
 /// </summary>
 System.Collections.IEnumerator DeferredRaceSave(){while(raceSavePending){yield return new WaitForEndOfFrame();if(Time.realtimeSinceStartup-lastCardInput<.3f)continue;raceSavePending=false;if(sim!=null&&!sim.state.online)SaveRace();}}
 void CancelPendingRaceSave()=>raceSavePending=false;
 float TrayTop=>1080-decorationTray;
 /// <summary>
 /// The viewport narrows to 1580 wide while anything is selected and keeps at least 50 px of height
 /// above the tray.
 /// </summary>
 Rect DecorationViewport=>new Rect(0,170,decorationSelection.Count>0?1580:1920,Mathf.Max(50,TrayTop-170));
 IEnumerable<Decoration> SelectedDecorations=>decorations.Where(d=>!d.deleted&&decorationSelection.Contains(d.id));
 public IReadOnlyList<Decoration> DecorationItems=>decorations;public int SelectedDecorationCount=>SelectedDecorations.Count();
 /// <summary>
 /// Selected ids are sorted so that identical states give identical strings, which
 /// `RememberDecoration` relies on to skip no-op edits.
 /// </summary>
 string DecorationSnapshot()=>JsonUtility.ToJson(new DecorationHistory{items=RRDecorations.Copy(decorations),selected=decorationSelection.OrderBy(id=>id).ToList()});
 void RestoreDecorationSnapshot(string snapshot){var s=JsonUtility.FromJson<DecorationHistory>(snapshot);decorations=RRDecorations.Copy(s.items);decorationSelection.Clear();
  // Ids that no longer exist, or are flagged deleted, are dropped from the restored selection.
  foreach(string id in s.selected??new List<string>())if(decorations.Any(d=>d.id==id&&!d.deleted))decorationSelection.Add(id);RebuildDecoration();decorationInspectorOwner="";}
 /// <summary>
 /// A snapshot equal to the current state is ignored. Undo keeps at most 60 entries, dropping the
 /// oldest, and any new edit clears redo.
 /// </summary>
 void RememberDecoration(string before){if(before==DecorationSnapshot())return;decorationUndo.Add(before);if(decorationUndo.Count>60)decorationUndo.RemoveAt(0);decorationRedo.Clear();decorationInspectorOwner="";}
 /// <summary>
 /// The current state is pushed onto the opposite stack before restoring, so redo reverses undo and
 /// undo reverses redo.
 /// </summary>
 public void UndoDecoration(bool redo=false){var stack=redo?decorationRedo:decorationUndo;var other=redo?decorationUndo:decorationRedo;if(stack.Count==0)return;
  other.Add(DecorationSnapshot());string snapshot=stack[stack.Count-1];stack.RemoveAt(stack.Count-1);RestoreDecorationSnapshot(snapshot);}
 /// <summary>
 /// Resets all gesture state and history. The tray height comes from settings, clamped to 220–540.
 /// </summary>
 void SetupDirectDecorator(){world.decorationPresentation=true;decorationObjects.Clear();decorationSelection.Clear();decorationUndo.Clear();decorationRedo.Clear();decorationMode=0;decorationGhost=null;decorationDragging=decorationMarquee=decorationDivider=decorationReleasePending=false;decorationTray=Mathf.Clamp(data.settings.decoratorTrayHeight,220,540);
  // Only children whose names appear in `RRDecorations.Names` are converted, excluding indices 5
  // and 8. Each converted original is hidden and replaced by a decoration object.
  foreach(Transform child in world.root){int k=Array.IndexOf(RRDecorations.Names,child.name);if(k<0||k==5||k==8)continue;
   // A baseKey already in the list is not imported again, so earlier edits to that piece survive.
   // Scale is divided by .335 here, and `UpdateDecorationObjects` multiplies by .335 again.
   string baseKey=RRDecorations.BaseKey(child);if(!decorations.Any(d=>d.baseKey==baseKey))decorations.Add(new Decoration{id=Guid.NewGuid().ToString("N"),baseKey=baseKey,kind=k,position=new Vector3(child.localPosition.x,0,child.localPosition.z),angle=child.localEulerAngles.y,scale=child.localScale/.335f});
   child.gameObject.SetActive(false);}RebuildDecoration();notice="Drag a piece from the tray. Click any scenery to move or edit it. Changes stay private.";}
 /// <summary>
 /// Stored positions keep y at 0. The ground height from `world.DecorationGround` is added only
 /// when it is applied to the transform. Deleted pieces are deactivated rather than destroyed.
 /// </summary>
 void UpdateDecorationObjects(){foreach(var decoration in decorations)if(decorationObjects.TryGetValue(decoration.id,out var t)&&t!=null){var p=decoration.position;p.y+=world.DecorationGround(p);t.localPosition=p;t.localRotation=Quaternion.Euler(0,decoration.angle,0);t.localScale=RRDecorations.Size(decoration)*.335f;t.gameObject.SetActive(!decoration.deleted);}}
 /// <summary>
 /// Intersects the pointer ray with the world y=0 plane, converts the hit into root-local space,
 /// and rejects points beyond 1900 on x or z.
 /// </summary>
 bool DecorationPoint(Vector2 screen,out Vector3 point){var ray=world.cameraMain.ScreenPointToRay(screen);if(new Plane(Vector3.up,0).Raycast(ray,out float d)){point=world.root.InverseTransformPoint(ray.GetPoint(d));return Mathf.Abs(point.x)<1900&&Mathf.Abs(point.z)<1900;}point=default;return false;}
 /// <summary>
 /// Falls back to a unit box at the transform position when nothing renders. Otherwise it merges
 /// all child renderer bounds in world space.
 /// </summary>
 Bounds DecorationBounds(Transform t){var renderers=t.GetComponentsInChildren<Renderer>();if(renderers.Length==0)return new Bounds(t.position,Vector3.one);Bounds b=renderers[0].bounds;foreach(var r in renderers)b.Encapsulate(r.bounds);return b;}
 string PickDecoration(Vector2 screen){var ray=world.cameraMain.ScreenPointToRay(screen);float best=float.MaxValue;string found=null;
  // Picks the nearest hit along the ray among active objects, so hidden or deleted pieces can't be
  // clicked.
  foreach(var pair in decorationObjects)if(pair.Value!=null&&pair.Value.gameObject.activeSelf&&DecorationBounds(pair.Value).IntersectRay(ray,out float d)&&d<best){best=d;found=pair.Key;}return found;}
 public void SelectDecoration(string id,bool additive=false){var one=decorations.FirstOrDefault(d=>d.id==id&&!d.deleted);if(one==null)return;
  // Clicking a grouped piece affects every non-deleted member of its group. An empty group means
  // the piece alone.
  var affected=decorations.Where(d=>!d.deleted&&(d.id==id||!string.IsNullOrEmpty(one.group)&&d.group==one.group)).Select(d=>d.id).ToArray();
  // In additive mode, clicking an already selected piece removes its whole group. Otherwise the
  // group is added, after clearing the selection if not additive.
  bool toggleOff=additive&&decorationSelection.Contains(id);if(!additive)decorationSelection.Clear();
  foreach(string item in affected){if(toggleOff)decorationSelection.Remove(item);else decorationSelection.Add(item);}decorationInspectorOwner="";}
 /// <summary>
 /// The pivot is the mean position of the selection, or zero when nothing is selected.
 /// </summary>
 Vector3 DecorationPivot(){var selected=SelectedDecorations.ToList();return selected.Count==0?Vector3.zero:selected.Aggregate(Vector3.zero,(sum,d)=>sum+d.position)/selected.Count;}
 Vector2 DecorationUI(Vector3 p){Vector3 point=world.cameraMain.WorldToScreenPoint(world.root.TransformPoint(p));return ScreenToVirtual(new Vector2(point.x,point.y),Screen.width,Screen.height);}
 public void TransformDecorations(Vector3 translation,float rotation,Vector3 resize){
  Vector3 pivot=DecorationPivot();Quaternion turn=Quaternion.Euler(0,rotation,0);
  // Each position is scaled and rotated about the pivot, then moved. With pivot at the origin, a
  // piece at (2,0,0) turned 90° ends at (0,0,-2). Angles wrap, so 350+20 gives 10.
  foreach(var d in SelectedDecorations){d.position=pivot+turn*Vector3.Scale(d.position-pivot,resize)+translation;
   d.angle=Mathf.Repeat(d.angle+rotation,360);d.scale=Vector3.Scale(RRDecorations.Size(d),resize);d.scale=RRDecorations.Size(d);}
  UpdateDecorationObjects();decorationInspectorOwner="";}
 /// <summary>
 /// Ungrouping writes an empty group; grouping gives all selected pieces one new id.
 /// </summary>
 public void GroupDecorations(bool ungroup=false){if(SelectedDecorationCount==0)return;string before=DecorationSnapshot();string group=ungroup?"":Guid.NewGuid().ToString("N");foreach(var d in SelectedDecorations)d.group=group;RememberDecoration(before);}
 /// <summary>
 /// Pieces without a baseKey are user-made and are removed outright. Imported pieces are only
 /// flagged, so their originals stay accounted for.
 /// </summary>
 public void DeleteDecorations(){string before=DecorationSnapshot();foreach(var d in SelectedDecorations.ToArray()){if(string.IsNullOrEmpty(d.baseKey))decorations.Remove(d);else d.deleted=true;}decorationSelection.Clear();RebuildDecoration();RememberDecoration(before);}
 public void DuplicateDecorations(){
  // Refuses any duplicate that would push the total past 1200 pieces.
  if(SelectedDecorationCount==0||decorations.Count+SelectedDecorationCount>1200)return;string before=DecorationSnapshot();
  var copies=RRDecorations.Copy(SelectedDecorations);Dictionary<string,string>groups=new Dictionary<string,string>();decorationSelection.Clear();
  // Copies get new ids and an empty baseKey, and are offset by 1 on x and z. Each source group
  // maps to one new group, so copied groups stay together but apart from their originals.
  foreach(var d in copies){d.id=Guid.NewGuid().ToString("N");d.baseKey="";d.position+=new Vector3(1f,0,1f);if(!string.IsNullOrEmpty(d.group)){if(!groups.ContainsKey(d.group))groups[d.group]=Guid.NewGuid().ToString("N");d.group=groups[d.group];}
   decorations.Add(d);decorationSelection.Add(d.id);}RebuildDecoration();RememberDecoration(before);}
 /// <summary>
 /// Cancels the innermost active gesture first: ghost, then drag, then marquee, then selection. It
 /// returns whether anything was consumed.
 /// </summary>
 public bool CancelDecorationGesture(){
  if(decorationGhost!=null){Destroy(decorationGhostObject.gameObject);decorationGhost=null;decorationGhostObject=null;return true;}
  if(decorationDragging){RestoreDecorationSnapshot(decorationBefore);decorationDragging=false;return true;}
  if(decorationMarquee){decorationMarquee=false;return true;}if(decorationSelection.Count>0){decorationSelection.Clear();return true;}return false;}
 /// <summary>
 /// The wheel with a selection and no Ctrl rotates pieces instead, so the camera must ignore it.
 /// </summary>
 bool DecorationCameraBlocked()=>!DecorationViewport.Contains(VirtualPointer)||decorationDragging||decorationMarquee||decorationDivider||decorationGhost!=null||
  (SelectedDecorationCount>0&&!Input.GetKey(KeyCode.LeftControl)&&!Input.GetKey(KeyCode.RightControl)&&Input.mouseScrollDelta.y!=0);
 void BeginDecorationPlacement(int kind){if(decorationGhostObject!=null)Destroy(decorationGhostObject.gameObject);
  decorationGhost=new Decoration{id=Guid.NewGuid().ToString("N"),kind=kind,angle=sceneryAngle};
  // The preview stays hidden until `DecorationInput` finds a valid surface point under the
  // pointer.
  decorationGhostObject=world.UserDecoration(decorationGhost);decorationGhostObject.name="Placement preview";decorationGhostObject.gameObject.SetActive(false);
  // Clears GUI keyboard focus, since decorator shortcuts only run when no control holds it.
  GUIUtility.keyboardControl=0;}
 public string DecorationClearance(){foreach(var d in SelectedDecorations)if(decorationObjects.TryGetValue(d.id,out var t)&&t!=null&&!world.DecorationFootprintClear(DecorationBounds(t)))return "Clearance warning: this piece crosses the road or pit lane. Move it before submitting.";return "";}
 void DecorationInput(){
  // `decorationReleasePending` acts as a one-frame release and is cleared every frame.
  bool release=Input.GetMouseButtonUp(0)||decorationReleasePending;decorationReleasePending=false;Vector2 mouse=VirtualPointer;bool ctrl=Input.GetKey(KeyCode.LeftControl)||Input.GetKey(KeyCode.RightControl);
  bool shift=Input.GetKey(KeyCode.LeftShift)||Input.GetKey(KeyCode.RightShift);bool overSurface=DecorationViewport.Contains(mouse);
  // Each shortcut returns at once, so only one runs per frame. Ctrl+Shift+Z redoes, like Ctrl+Y.
  if(GUIUtility.keyboardControl==0){if(ctrl&&Input.GetKeyDown(KeyCode.Z)){UndoDecoration(shift);return;}if(ctrl&&Input.GetKeyDown(KeyCode.Y)){UndoDecoration(true);return;}if(ctrl&&Input.GetKeyDown(KeyCode.D)){DuplicateDecorations();return;}
   if(ctrl&&Input.GetKeyDown(KeyCode.G)){GroupDecorations(shift);return;}if(Input.GetKeyDown(KeyCode.Delete)||Input.GetKeyDown(KeyCode.Backspace)){DeleteDecorations();return;}
   if(Input.GetKeyDown(KeyCode.F)&&SelectedDecorationCount>0){world.focus=DecorationPivot();world.zoom=18;world.follow=false;}
   if(Input.GetKeyDown(KeyCode.Alpha1))decorationMode=0;if(Input.GetKeyDown(KeyCode.Alpha2))decorationMode=1;if(Input.GetKeyDown(KeyCode.Alpha3))decorationMode=2;if(Input.GetKeyDown(KeyCode.Alpha4))decorationMode=3;
   // Arrows nudge on x and z by 0.1, or by 1 with Shift, recorded as a single undo step.
   Vector3 step=new Vector3((Input.GetKeyDown(KeyCode.RightArrow)?1:0)-(Input.GetKeyDown(KeyCode.LeftArrow)?1:0),0,(Input.GetKeyDown(KeyCode.UpArrow)?1:0)-(Input.GetKeyDown(KeyCode.DownArrow)?1:0));
   if(step!=Vector3.zero){string before=DecorationSnapshot();TransformDecorations(step*(shift?1:.1f),0,Vector3.one);RememberDecoration(before);}}
  // The tray height follows the pointer: mouse y 700 gives 380, clamped to 220–540. The height is
  // saved to settings on release.
  if(decorationDivider){decorationTray=Mathf.Clamp(1080-mouse.y,220,540);if(Input.GetMouseButtonUp(0)){decorationDivider=false;data.settings.decoratorTrayHeight=decorationTray;}return;}
  if(decorationGhost!=null){bool hit=overSurface&&DecorationPoint(Input.mousePosition,out Vector3 placed);
   decorationGhostObject.gameObject.SetActive(hit);
   // The ghost keeps a ground-free position, and only its preview object is lifted. The wheel
   // turns it 15° per notch, or 2° with Shift.
   if(hit&&DecorationPoint(Input.mousePosition,out Vector3 point)){decorationGhost.position=point;var ghostPosition=point;ghostPosition.y+=world.DecorationGround(ghostPosition);decorationGhostObject.localPosition=ghostPosition;
    if(Input.mouseScrollDelta.y!=0){decorationGhost.angle=Mathf.Repeat(decorationGhost.angle+Input.mouseScrollDelta.y*(shift?2:15),360);decorationGhostObject.localRotation=Quaternion.Euler(0,decorationGhost.angle,0);}}
   // The ghost and its preview object are adopted as the new piece rather than rebuilt.
   if(hit&&Input.GetMouseButtonUp(0)){string before=DecorationSnapshot();var placedDecoration=decorationGhost;decorations.Add(placedDecoration);decorationObjects[placedDecoration.id]=decorationGhostObject;decorationGhostObject.name="User scenery";decorationGhost=null;decorationGhostObject=null;
    SelectDecoration(placedDecoration.id);RememberDecoration(before);notice="Placed exactly here. Drag to move; use rotate/resize handles or the values on the right.";}
   return;}
  // While editing, the wheel rotates the selection without moving the race camera.
  if(overSurface&&SelectedDecorationCount>0&&!ctrl&&!decorationDragging&&Input.mouseScrollDelta.y!=0){string before=DecorationSnapshot();TransformDecorations(Vector3.zero,Input.mouseScrollDelta.y*(shift?2:15),Vector3.one);RememberDecoration(before);return;}
  // Each frame restarts from the copy taken at drag start, so the transform is absolute from the
  // gesture's origin and nothing accumulates.
  if(decorationDragging){decorations=RRDecorations.Copy(decorationOriginal);
   Vector3 move=Vector3.zero,resize=Vector3.one;float turn=0;
   // Mode 0 moves by the plane hit minus the anchor. Mode 1 turns by the screen angle around the
   // centre, in 15° steps with Shift. Other modes resize by exp((dx-dy)*.006), clamped to .2–5,
   // stretching x only in mode 3. A 115 px drag to the right gives about 2.
   if(decorationDragMode==0&&DecorationPoint(Input.mousePosition,out Vector3 p))move=p-decorationAnchor;
   else if(decorationDragMode==1){var center=DecorationUI(decorationCenter);var start=decorationDown-center;var now=mouse-center;turn=Vector2.SignedAngle(start,now);if(shift)turn=Mathf.Round(turn/15)*15;}
   else{float f=Mathf.Clamp(Mathf.Exp((mouse.x-decorationDown.x-(mouse.y-decorationDown.y))*.006f),.2f,5);resize=decorationDragMode==3?new Vector3(f,1,1):Vector3.one*f;}
   // Snap rounds the centre's destination to half units. A centre x of 3.3 moved by 0.9 reaches
   // 4.2, snaps to 4.0, and the move becomes 0.7.
   if(decorationSnap&&decorationDragMode==0){var snapped=decorationCenter+move;snapped.x=Mathf.Round(snapped.x*2)/2;snapped.z=Mathf.Round(snapped.z*2)/2;move=snapped-decorationCenter;}
   // On release, the pre-drag snapshot becomes the undo step and any clearance warning replaces
   // the notice.
   TransformDecorations(move,turn,resize);if(release){decorationDragging=false;RememberDecoration(decorationBefore);notice=DecorationClearance();}return;}
  if(decorationMarquee&&release){Rect box=DragRect(decorationDown,mouse);if(!decorationAdditive)decorationSelection.Clear();
   // Selects pieces whose bounds centre projects inside the box, expanding each one to its group
   // like a click does.
   foreach(var pair in decorationObjects)if(pair.Value!=null&&pair.Value.gameObject.activeSelf&&box.Contains(DecorationUI(world.root.InverseTransformPoint(DecorationBounds(pair.Value).center)))){var one=decorations.First(x=>x.id==pair.Key);foreach(var d in decorations.Where(x=>!x.deleted&&(x.id==one.id||!string.IsNullOrEmpty(one.group)&&x.group==one.group)))decorationSelection.Add(d.id);}
   decorationMarquee=false;decorationInspectorOwner="";}}
 /// <summary>
 /// Normalises the two corners, so the rect is valid whichever way the drag went.
 /// </summary>
 static Rect DragRect(Vector2 a,Vector2 b)=>UnityEngine.Rect.MinMaxRect(Mathf.Min(a.x,b.x),Mathf.Min(a.y,b.y),Mathf.Max(a.x,b.x),Mathf.Max(a.y,b.y));
 int DecorationHandle(Vector2 mouse,bool shift){if(SelectedDecorationCount==0||(!shift&&decorationMode==0))return -1;Vector2 c=DecorationUI(DecorationPivot());
  // Returns -1 for none. The square at pivot+(65,-65), within 18 px, is resize: 3 in mode 3, else
  // 2. The ring within 12 px of radius 80 is rotate (1).
  if(Vector2.Distance(mouse,c+new Vector2(65,-65))<18)return decorationMode==3?3:2;if(Mathf.Abs(Vector2.Distance(mouse,c)-80)<12)return 1;return -1;}
 void DrawDecorationSelection(){
  foreach(var d in SelectedDecorations){if(!decorationObjects.TryGetValue(d.id,out var t)||t==null)continue;Bounds b=DecorationBounds(t);Vector2[] corners=new Vector2[8];
   // Bits 0–2 of i choose the sign on x, y and z, giving the eight box corners.
   for(int i=0;i<8;i++)corners[i]=DecorationUI(world.root.InverseTransformPoint(b.center+Vector3.Scale(b.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1))));
   // Corners that differ in one bit share an edge. The j>i check draws each of the 12 edges once.
   for(int i=0;i<8;i++)for(int axis=0;axis<3;axis++){int j=i^(1<<axis);if(j>i)Line(corners[i],corners[j],Color.cyan,2);}}
  if(SelectedDecorationCount>0&&(decorationMode!=0||Input.GetKey(KeyCode.LeftShift)||Input.GetKey(KeyCode.RightShift))){Vector2 c=DecorationUI(DecorationPivot());
   // The 48-segment ring of radius 80 and the 20 px square centred at +(65,-65) match the hit
   // zones in `DecorationHandle`.
   for(int i=0;i<48;i++){float a=i*Mathf.PI/24,b=(i+1)*Mathf.PI/24;Line(c+new Vector2(Mathf.Cos(a),Mathf.Sin(a))*80,c+new Vector2(Mathf.Cos(b),Mathf.Sin(b))*80,new Color(1,.7f,.18f),2);}
   Rect(new Rect(c.x+55,c.y-75,20,20),Color.cyan);}if(decorationMarquee){Rect r=DragRect(decorationDown,VirtualPointer);Rect(r,new Color(0,1,1,.12f));Line(r.min,new Vector2(r.xMax,r.yMin),Color.cyan,2);Line(new Vector2(r.xMax,r.yMin),r.max,Color.cyan,2);Line(r.max,new Vector2(r.xMin,r.yMax),Color.cyan,2);Line(new Vector2(r.xMin,r.yMax),r.min,Color.cyan,2);} }
}}
