/*
 * Scripted verification passes that put a running RRGame into hand-built states, yield a numbered
 * Capture after each state, and test what the game then reports. VerifyRaceGuidance moves one
 * player racer through pit-entry, pit-service and finish positions on a started race, throwing as
 * soon as RRRaceGuidance.Resolve or the overhead corner strip disagrees. VerifySections035 edits a
 * hex draft through editor pointer calls, passes each expectation to Check, and compares JSON
 * snapshots of the draft to prove undo and rejected drops. Both coroutines mute audio first, and
 * their steps must run in order because each reuses the racer, track or draft left by the step
 * before.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public partial class RRRuntimeVerifier : MonoBehaviour
    {
        /// <summary>
        /// Any failed expectation throws and ends the coroutine at that step, so the summary is
        /// added to checks only after every step has passed.
        /// </summary>
        IEnumerator VerifyRaceGuidance(RRGame game)
        {
            AudioListener.volume=0f;
            game.data.settings.master=game.data.settings.music=game.data.settings.sfx=game.data.settings.commentary=0f;
            game.trackId=3;game.series=3;game.presentation=RRGame.Cockpit;
            // The single yield gives the race a frame to start before racers and track are read
            // from game.sim.
            game.StartRace(false,false);yield return null;
            Racer p=game.sim.state.racers[0];TrackDef track=game.sim.track;
            // Every rival is parked at position 50, so only racer 0 is moved by the later steps.
            game.raceRecorded=true;game.modal="";game.notice="";foreach(Racer rival in game.sim.state.racers.Skip(1))rival.pos=50f;
            // The pit entry's position on the lap; for example, with a lap of 1000 and an entry
            // offset of 80 this is 920, so the first placement sits 20 short at 900.
            float approach=track.lap-track.PitEntryOffset;
            // Place resets speed, lane and pitApproach each time, so no state from an earlier step
            // carries into the next Resolve.
            void Place(float pos,bool armed,int pitPhase){p.pos=pos;p.speed=42;p.pitArmed=armed;p.pit=pitPhase;p.pitApproach=null;p.lane=0;}
            Place(approach-20,false,0);
            yield return Capture("01-no-pit-corner");
            // Pit acts as a toggle here: this call arms the stop, the next call cancels it, and
            // the one after re-arms it for the overhead view.
            game.Pit();if(RRRaceGuidance.Resolve(track,p,false).target!=RRGuidanceTarget.PitEntry)throw new Exception("Pit button does not switch navigation");
            yield return Capture("02-pit-entry-cockpit");
            game.Pit();if(!RRRaceGuidance.Resolve(track,p,false).IsCorner)throw new Exception("Cancelling pit leaves stale guidance");
            yield return Capture("03-pit-cancelled");
            // Ticking the world with zero time refreshes the overhead scene for the new view
            // without advancing the race.
            game.Pit();game.presentation=RRGame.Overhead;game.world.view=RRWorld.Chase;game.world.Tick(0,false);
            yield return Capture("04-pit-entry-overhead");
            // The search includes inactive children, and a missing strip counts as a pass, just as
            // a disabled one does.
            var entryStrip=game.world.GetComponentsInChildren<LineRenderer>(true).FirstOrDefault(l=>l.name=="Next corner highlight");
            if(entryStrip!=null&&entryStrip.enabled)throw new Exception("Next-lap corner remains highlighted during pit approach");
            Place(approach,true,2);game.presentation=RRGame.Cockpit;game.world.view=RRWorld.Chassis;game.world.Tick(0,false);
            yield return Capture("05-pit-service");
            // lastCorner is the latest corner entry; finishedCorner is the latest corner end, with
            // Repeat keeping wrapped corners positive. For an entry of 950 and an exit of 30 on a
            // 1000 lap, the length is 80 and the end is 1030.
            float lastCorner=track.corners.Max(c=>track.Entry(c)),finishedCorner=track.corners.Max(c=>track.Entry(c)+Mathf.Repeat(c.exit-c.entry,track.lap));
            // finish minus lap marks the start of the final lap, so this puts the racer 10 m
            // before the last corner's entry on that lap.
            Place(track.finish-track.lap+lastCorner-10,false,0);
            yield return Capture("06-before-last-corner");
            if(!RRRaceGuidance.Resolve(track,p,false).IsCorner)throw new Exception("Finish replaced an actual upcoming corner");
            // Halfway between the last corner's end and the flag, with a pit request still armed,
            // which Resolve must ignore in favour of the finish.
            Place(track.finish-(track.lap-finishedCorner)*.5f,true,0);
            yield return Capture("07-finish-flag-cockpit");
            if(RRRaceGuidance.Resolve(track,p,false).target!=RRGuidanceTarget.Finish)throw new Exception("Final straight points past flag");
            game.presentation=RRGame.Overhead;game.world.view=RRWorld.Chase;game.world.Tick(0,false);
            yield return Capture("08-finish-flag-overhead");
            var finishStrip=game.world.GetComponentsInChildren<LineRenderer>(true).FirstOrDefault(l=>l.name=="Next corner highlight");
            if(finishStrip!=null&&finishStrip.enabled)throw new Exception("Corner beyond finish still highlighted");
            game.presentation=RRGame.Cockpit;game.world.view=RRWorld.Chassis;Place(track.finish-1,false,0);
            yield return Capture("09-one-metre-to-flag");
            // One metre before the final lap begins, a pit request must be refused.
            Place(track.finish-track.lap-1,false,0);game.Pit();
            if(p.pitArmed)throw new Exception("Requested impossible stop after last eligible entry");
            checks.Add("Muted native cockpit/overhead: pit request switches distance, cancellation restores corner, service label replaces countdown; last corner retains its guidance until entered; final straight shows flag including stale pit request and 1m remaining; no upcoming-corner road marker for pit/finish; unavailable stop rejected.");
        }
        IEnumerator VerifySections035(RRGame game)
        {
            game.validationFreeze=true;game.data.settings.master=0;AudioListener.volume=0;
            game.profile.accessMode=RRAccessMode.Veteran;game.profile.tutorialComplete=true;game.Go("hex");RRHexEditor e=game.hex;e.NewMap();
            Check(e.PlaceRoad(3,3,0,3)&&e.PlaceRoad(4,3,0,3)&&e.PlaceRoad(5,3,0,3),"Place a detached three-piece section");
            for(int i=5;i<8;i++)e.ToggleChunkPiece(i);Check(e.LockSelectedSection(),"Lock selected connected pieces");
            string sectionId=e.draft.pieces[5].sectionId;
            // The checks treat pieces from index 5 on as the three just placed.
            Check(sectionId!=""&&e.draft.pieces.Skip(5).All(p=>p.sectionId==sectionId),"All members share one saved section identity");
            yield return Capture("01-lock-section-controls");
            e.CancelPlacement();e.Rebuild();Vector2 start=Cell(4,3);
            e.HandlePointer(start,true,false);e.HandlePointer(start,false,true);Check(e.SelectedPieceCount==3,"Clicking one member selects the whole locked section");
            yield return Capture("02-one-click-section");
            // This snapshot is the reference for both the undo check and the occupied-drop check
            // below.
            string before=JsonUtility.ToJson(e.draft);Vector2 hold=Cell(5,3),joined=Cell(3,0);
            // Three rotations while holding the end piece turn the section around before it is
            // hovered over the target cell.
            e.HandlePointer(hold,true,false);for(int i=0;i<3;i++)e.RotateHeldChunk();e.HandlePointer(joined,false,false);
            yield return Capture("03-reversed-end-joins-ghost");
            // The join is proven by piece 7 landing at (3,0) and by RRCrossovers.Next following on
            // from piece 4 into it.
            e.HandlePointer(joined,false,true);Check(e.draft.pieces[7].q==3&&e.draft.pieces[7].r==0&&RRCrossovers.Next(e.draft,e.draft.pieces[4],false)==e.draft.pieces[7],"Rotate and join the section using its former end");
            Check(e.draft.pieces.Skip(5).All(p=>p.sectionId==sectionId),"Dragging and reversing preserve the lock");
            yield return Capture("04-joined-in-reverse");
            e.Undo();Check(JsonUtility.ToJson(e.draft)==before,"Undo restores position and the saved group together");
            // Reload the edited draft through the product flow and prove the group is a selectable unit.
            Store.Write("hex-track-draft-v1.json",e.draft);game.Go("modes");game.Go("hex");e=game.hex;
            start=Cell(4,3);e.HandlePointer(start,true,false);e.HandlePointer(start,false,true);
            Check(e.SelectedPieceCount==3&&e.draft.pieces.Skip(5).All(p=>p.sectionId==sectionId),"Close and reopen retains one-click saved section selection");
            Check(e.UnlockSelectedSection()&&e.draft.pieces.Skip(5).All(p=>p.sectionId==""),"Unlock returns individual pieces without moving them");
            e.Undo();Check(e.draft.pieces.Skip(5).All(p=>p.sectionId==sectionId),"Undo can restore an unlocked section");
            // An occupied destination must not dismember a saved group.
            e.CancelPlacement();e.Rebuild();start=Cell(4,3);e.HandlePointer(start,true,false);e.HandlePointer(Cell(0,0),false,true);
            // After the earlier undo, the draft again matches the snapshot, so any change from the
            // rejected drop onto (0,0) would show up here.
            Check(JsonUtility.ToJson(e.draft)==before,"An occupied drop preserves the complete section");
            e.CancelPlacement();e.draft=RRHexEditor.ConnectedExample();
            // Reversing every even-indexed piece from 5 on mixes piece directions, which Validate
            // must still resolve into one race direction.
            for(int i=5;i<e.draft.pieces.Count;i++)if(i%2==0)RRTrackFlow.Reverse(e.draft.pieces[i]);
            e.Rebuild();for(int i=7;i<=9;i++)e.ToggleChunkPiece(i);
            Check(e.LockSelectedSection(),"Curved section can also be locked");
            Check(RRHexEditor.Validate(e.draft).StartsWith("CONNECTED"),"A loop assembled from either end has one consistent race direction");
            yield return Capture("05-curved-locked-section");
            game.StartHexTest();Check(game.screen=="race"&&game.sim.track.Generated,"Reversible connected layout launches a playable generated track");
            // Racer 0's obstacles and obstacle cards are cleared so the short test run is not
            // interrupted by them.
            game.sim.state.obstaclesEnabled=false;game.sim.state.racers[0].obstacles=null;game.sim.state.racers[0].hand.RemoveAll(RRObstacles.Is);
            // The freeze is lifted for two real-time seconds, which do not depend on the time
            // scale, and then restored before the state is checked.
            game.validationFreeze=false;game.Resolve(false);yield return new WaitForSecondsRealtime(2);
            game.validationFreeze=true;Check(game.sim.state.turn>1&&game.sim.state.racers.All(p=>float.IsFinite(p.pos)),"Test race advances normally on the compiled layout");
            yield return Capture("06-test-drive");
            game.OpenHowToPlay();game.helpIndex=11;
            yield return Capture("07-section-help");
        }
    }
}
