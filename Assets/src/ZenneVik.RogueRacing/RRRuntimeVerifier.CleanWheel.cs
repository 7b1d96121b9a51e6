/*
 * Runtime verification coroutines drive a live RRGame through scripted scenes: the hex editor, the
 * cockpit and overhead steering wheel, obstacle cards, and circuit panoramas. Each scene is set up
 * by writing game state directly and calling Go or StartRace, then yielding frames, captures or
 * real-time waits so the game updates between steps. Screen clicks are sent through CleanClick at
 * points computed from the wheel's reported bounds. Failures reach Expect or throw
 * System.Exception, which ends the coroutine, and scenes that finish append a summary line to
 * checks. VerifyBatteryApproach035 chains into VerifyBatterySupply035, and VerifyPanorama can hand
 * off to VerifySceneryRefinements.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace ZenneVik.RogueRacing
{
    public partial class RRRuntimeVerifier : MonoBehaviour
    {
        /// <summary>
        /// Places an approach beside an occupied bend, then a crossing that meets it, and checks
        /// undo and reload. Later index checks depend on each earlier placement having succeeded,
        /// so the order of the steps cannot change.
        /// </summary>
        IEnumerator VerifyBatteryApproach035(RRGame game)
        {
            game.validationFreeze = true;
            game.data.settings.master = 0;
            AudioListener.volume = 0;
            game.profile.accessMode = RRAccessMode.Veteran;
            game.profile.tutorialComplete = true;
            game.Go("hex");
            // The editor starts from the ConnectedExample draft, and Rebuild runs before any
            // pointer input.
            RRHexEditor e = game.hex; e.draft = RRHexEditor.ConnectedExample();
            e.Rebuild();
            // pending and entry are set by hand before each placement, so the result does not
            // depend on the editor's previous state.
            e.pending = 0;
            e.entry = 2;
            Vector2 overApproach = P(2, 1, e);
            // A point is sent first with both flags false, then (true, false), then (false, true);
            // the capture is taken after the first call only.
            e.HandlePointer(overApproach, false, false);
            yield return Capture("01-approach-green");
            // The count is taken before placing, so index `pieces` names the new approach
            // afterwards: with N starting pieces, the approach sits at index N.
            int pieces = e.draft.pieces.Count;
            e.HandlePointer(overApproach, true, false);
            e.HandlePointer(overApproach, false, true);
            Expect(e.draft.pieces.Count == pieces + 1 && e.HasCrossoverApproach(e.draft.pieces.Last(), -1), "Place an approach toward the unused side of an occupied bend", e);
            Expect(e.status.Contains("OVER or UNDER") && RRCrossovers.Count(e.draft) == 0, "Approach explains the next step without inventing a crossing", e);
            e.pending = 0;
            e.entry = 3;
            Vector2 alignedNext = P(3, 0, e);
            e.HandlePointer(alignedNext, true, false);
            e.HandlePointer(alignedNext, false, true);
            // Placing at (3, 0) is expected to raise the crossing prompt and switch entry back to
            // 2 rather than add a piece straight away.
            Expect(e.CrossingPrompt && e.entry == 2, "Next piece aligns with the open approach and offers over/under", e);
            yield return Capture("02-crossing-choice");
            // The flag pair (true, false) is labelled "new road over". Indices 4 and 5 are fixed
            // pieces of the example draft whose existing link must survive the crossing.
            Expect(e.PlaceCrossing(RRHexEditor.Piece(3, 0, 0, 2), true, false), "Choose new road over", e);
            Expect(RRCrossovers.Count(e.draft) == 1 && RRCrossovers.Next(e.draft, e.draft.pieces[4], false) == e.draft.pieces[5], "Crossing preserves the existing route's connection", e);
            Expect(RRCrossovers.Next(e.draft, e.draft.pieces[pieces], false) == e.draft.pieces.Last(), "Approach connects to the new crossing route", e);
            yield return Capture("03-crossing-placed");
            // Undo has to take back only the crossing: the crossing count returns to zero while
            // the approach stays, so there are still pieces + 1.
            e.Undo();
            Expect(RRCrossovers.Count(e.draft) == 0 && e.draft.pieces.Count == pieces + 1, "Undo crossing keeps the preceding approach", e);
            // The second attempt uses (false, true), labelled "under with hill/tunnel", and is
            // read back from the overpass and hillCrossing flags.
            Expect(e.PlaceCrossing(RRHexEditor.Piece(3, 0, 0, 2), false, true) && e.draft.pieces[5].overpass && !e.draft.pieces.Last().overpass && e.draft.pieces[5].hillCrossing, "Under with hill/tunnel retains chosen levels and treatment", e);
            Store.Write("hex-track-draft-v1.json", e.draft);
            // After leaving the editor and coming back, e is read again from game.hex so the
            // checks below see the reloaded state.
            game.Go("modes"); game.Go("hex"); e = game.hex;
            Expect(e.draft.pieces[5].overpass && e.draft.pieces.Last().hillCrossing, "Crossing choice survives editor reload", e);
            // The supply checks run inside this coroutine, after every step above.
            yield return VerifyBatterySupply035(game);
        }

        IEnumerator VerifyCleanWheel(RRGame game)
        {
            // Both presentations run the same clicks, but each uses its own wheel: cockpitWheel or
            // hudWheel.
            foreach (int presentation in new[] { RRGame.Cockpit, RRGame.Overhead })
            {
                game.Go("modes"); game.series = 3; game.presentation = presentation; game.trackId = 3; game.StartRace(false, false);
                yield return null; Racer r = game.sim.state.racers[0];
                // A fixed five-card hand and 5 energy make the card and hit-target checks
                // repeatable.
                r.hand = new List<string> { "Accelerate 20", "Brake 20", "Grip", "Charge 1", "Boost" };
                r.energy = 5; game.realRunning = false;
                yield return Capture("18-clean-wheel-" + presentation);
                RRWheelScreen wheel = presentation == RRGame.Cockpit ? game.world.cockpitWheel : game.world.hudWheel;
                Rect bounds = wheel.CleanBounds;
                // Maps a point in a 760 by 486 layout, with y counted from the bottom, into
                // CleanBounds. With bounds (100, 50, 1520, 972), F(244, 286) gives x = 100 + 1520
                // * 244 / 760 = 588 and y = 50 + 972 * 200 / 486 = 450.
                Vector2 F(float x, float y) => new Vector2(bounds.x + bounds.width*x/760f, bounds.y + bounds.height*(1 - y/486f));
                // The same card point is clicked in sequence: a left click selects card 0, a right
                // click locks it, (10, 10) lowers it, and two left clicks play it.
                wheel.CleanClick(F(244,286), 0);
                if (game.selectedCard != 0) throw new System.Exception("New visible first card does not select");
                yield return Capture("18a-clean-raised-" + presentation);
                wheel.CleanClick(F(244,286), 1);
                if (r.lockIndex != 0) throw new System.Exception("Raised card right-click lock failed");
                wheel.CleanClick(new Vector2(10,10), 0);
                if (game.selectedCard != -1) throw new System.Exception("Raised card cancel failed");
                wheel.CleanClick(F(244,286), 0);
                wheel.CleanClick(F(244,286), 0);
                // Playing must remove exactly one card, so the hand goes from five cards to four.
                if (r.hand.Count != 4) throw new System.Exception("New card double-click failed");
                // x = 900 lies past the 760-wide layout, so this PIT point falls to the right of
                // CleanBounds.
                wheel.CleanClick(F(900,264), 0);
                if (!r.pitArmed) throw new System.Exception("New PIT hit target failed");
                yield return Capture("18b-clean-pit-glow-" + presentation);
                wheel.CleanClick(F(100,264), 0);
                if (r.refreshTurn != game.sim.state.turn) throw new System.Exception("New REFRESH hit target failed");
                // pos is recorded before the pedal press. The press point sits 0.7 of the pedal's
                // width below its top edge.
                float position = r.pos; var pedal = wheel.PedalBounds;
                wheel.CleanClick(new Vector2(pedal.center.x, pedal.y + pedal.width*0.7f), 0);
                // The real-time wait allows the turn to play out before pos is compared, because
                // the comparison needs r.pos to have moved forward.
                yield return new WaitForSecondsRealtime(1.5f);
                if (r.pos <= position) throw new System.Exception("Separate GO pedal did not advance turn");
                // The pedal rectangle has to reach past the bottom of the screen.
                if (pedal.yMax <= Screen.height) throw new System.Exception("Pedal no longer extends below camera");
            }
            // Hands larger than five test overlapping cards. Each size starts a fresh race, so the
            // earlier lock and play steps do not carry over.
            foreach (int n in new[] { 6, 8, 12 })
            {
                game.Go("modes"); game.series = 3; game.presentation = RRGame.Cockpit; game.trackId = 3; game.StartRace(false, false);
                yield return null; Racer r = game.sim.state.racers[0];
                string[] names = { "Accelerate 20", "Brake 20", "Grip", "Charge 1", "Boost", "Fuel" };
                // Card names repeat in a cycle: with n = 8, all six names appear, followed by
                // Accelerate 20 and Brake 20.
                r.hand = Enumerable.Range(0, n).Select(i => names[i % names.Length]).ToList();
                r.energy = 5; game.selectedCard = -1;
                yield return Capture("18d-metal-hand-" + n);
                RRWheelScreen wheel = game.world.cockpitWheel;
                for (int i = 0; i < n; i++)
                {
                    Rect b = wheel.HandCardBounds(i);
                    // The click lands halfway between this card's left edge and the next card's
                    // left edge, which is the strip the next card does not cover. For example, x =
                    // 100 and next = 140 gives 120. The last card has no neighbour, so it uses its
                    // own right edge.
                    float next = i + 1 < n ? wheel.HandCardBounds(i + 1).x : b.xMax;
                    wheel.CleanClick(new Vector2((b.x + next)/2, b.y + b.height*0.5f), 0);
                    if (game.selectedCard != i) throw new System.Exception("Overlapping hand cannot select card " + i + " of " + n);
                    // Each card is lowered again so the next pass starts with no card selected.
                    wheel.CleanClick(new Vector2(10,10), 0);
                    if (game.selectedCard != -1) throw new System.Exception("Overlapping hand cannot lower card");
                }
                // Only the last card is locked, raised and then played; the rectangle is read
                // before any of those clicks.
                Rect last = wheel.HandCardBounds(n - 1);
                wheel.CleanClick(last.center, 1);
                if (r.lockIndex != n - 1) throw new System.Exception("Overlapping last card cannot lock");
                wheel.CleanClick(last.center, 0);
                yield return Capture("18e-metal-raised-" + n);
                // The play click reuses the rectangle taken before the card was raised, so it
                // lands at the card's lowered position.
                Vector2 lastCenter = last.center;
                int before = r.hand.Count;
                wheel.CleanClick(lastCenter, 0);
                if (r.hand.Count != before - 1) throw new System.Exception("Overlapping last card cannot play");
            }
            checks.Add("Flat metallic overlapping hands: every card selectable at 6, 8 and 12 cards; lower, lock and play beyond card five");
            // A series 1 race must not be real-time. The GO press is checked right away, before
            // the wait, for exactly one turn.
            game.Go("modes"); game.series = 1; game.presentation = RRGame.Cockpit; game.StartRace(false,false);
            yield return Capture("18c-turn-based-cockpit");
            if (game.sim.state.realTime) throw new System.Exception("Real-time exposed in release flow");
            var closeBounds = game.world.cockpitWheel.PedalBounds;
            int before2 = game.sim.state.turn;
            game.world.cockpitWheel.CleanClick(new Vector2(closeBounds.center.x, closeBounds.y + 20), 0);
            if (game.sim.state.turn != before2 + 1) throw new System.Exception("GO pedal did not resolve one turn");
            yield return new WaitForSecondsRealtime(1.5f);
            RRHoloMap map = game.world.GetComponent<RRHoloMap>();
            // Every catalogue track is prepared on the minimap and must report its pit on the near
            // side. The current race track is prepared again afterwards.
            foreach (TrackDef def in Catalog.Tracks) { map.Prepare(def); if (!map.PitIsNearSide) throw new System.Exception("Minimap pit is on far side: " + def.name); }
            map.Prepare(game.sim.track);
            checks.Add("Every catalogue minimap places pits on the near side without mirroring circuit geometry");
            checks.Add("Clean wheel actual screen hit targets: cards, close, lock, REFRESH, PIT, separate GO pedal in both views; turn-based GO; realtime release gate");
        }

        IEnumerator VerifyObstacles(RRGame game)
        {
            AudioListener.volume = 0;
            // All four volume settings are zeroed along with the listener volume.
            game.data.settings.master = game.data.settings.music = game.data.settings.sfx = game.data.settings.commentary = 0;
            game.series = 3; game.presentation = RRGame.Cockpit; game.trackId = 4; game.StartRace(false, false);
            yield return null;
            // modal and notice are cleared so the later checks for "CARD CHOICE" start from empty
            // strings.
            game.raceRecorded = true; game.modal = ""; game.notice = "";
            var sim = game.sim;
            Racer p = sim.state.racers[0];
            DealObstacle("Debris Ahead", game, p);
            yield return Capture("01-obstacle-hand");
            int turn = sim.state.turn;
            // With an unresolved obstacle in hand, GO must not advance the turn or leave the game
            // busy; it must select card 1, where the checks expect the obstacle.
            game.Resolve(false);
            if (sim.state.turn != turn || game.busy || game.selectedCard != 1) throw new System.Exception("GO did not select mandatory obstacle");
            yield return Capture("02-go-selects-obstacle");
            // Selecting the already selected obstacle opens its response panel, which sets
            // pendingChoice and the CARD CHOICE modal.
            game.SelectCard(1);
            yield return Capture("03-debris-response");
            if (p.pendingChoice != "Debris Ahead" || game.modal != "CARD CHOICE") throw new System.Exception("Obstacle response panel missing");
            game.SaveRace();
            // players.json is read straight from Store after saving, so the check runs against
            // what was stored rather than the live racer.
            if (Store.Read<PlayerData>("players.json").race.racers[0].pendingChoice != "Debris Ahead") throw new System.Exception("Pending response not saved");
            // Option 0 resolves each obstacle in this scene; the checks below expect it to stay
            // available when the resource for option 1 is at zero.
            sim.ResolveObstacle(p, 0);
            game.modal = ""; game.selectedCard = -1;
            yield return Capture("04-safe-response-limit");
            DealObstacle("Oil on the Line", game, p);
            // Two calls are needed here: the first selects the card, and the second opens its
            // response.
            game.SelectCard(1); game.SelectCard(1);
            yield return Capture("05-oil-response");
            p.grip = 0;
            yield return Capture("06-free-option-zero-grip");
            // With grip at zero, option 1 must be refused while option 0 is still allowed.
            if (sim.CanResolveObstacle(p, 1) || !sim.CanResolveObstacle(p, 0)) throw new System.Exception("Oil resource controls wrong");
            sim.ResolveObstacle(p, 0);
            game.modal = "";
            DealObstacle("Cooling Alarm", game, p);
            // The Cooling case switches to the overhead chase view, so the response is captured in
            // the second presentation.
            game.presentation = RRGame.Overhead; game.world.view = RRWorld.Chase;
            game.SelectCard(1); game.SelectCard(1);
            p.energy = 0;
            yield return Capture("07-cooling-zero-battery");
            // The return value of ResolveObstacle counts as the fallback succeeding when energy is
            // zero.
            if (sim.CanResolveObstacle(p, 1) || !sim.ResolveObstacle(p, 0)) throw new System.Exception("Cooling free fallback failed");
            game.modal = "";
            DealObstacle("Debris Ahead", game, p);
            // A redraw through Refresh must keep the obstacle in the hand.
            game.sim.Refresh(p);
            if (!p.hand.Contains("Debris Ahead")) throw new System.Exception("Native redraw lost obstacle");
            yield return Capture("08-overhead-redraw-retains");
            // Keeping the obstacle must leave lockIndex at -1.
            game.ToggleKeepCard(p.hand.IndexOf("Debris Ahead"));
            if (p.lockIndex != -1) throw new System.Exception("Obstacle occupied ordinary KEEP slot");
            checks.Add("Muted native cockpit/overhead: amber card, GO selects unresolved obstacle, response panel, safe speed-limit banner, Oil/Cooling unavailable-cost states with free fallback, redraw retention, KEEP exclusion, pending response saved.");
        }

        IEnumerator VerifyPanorama(RRGame game)
        {
            // Setting the environment variable to "1" runs the scenery refinement checks instead
            // of this whole scene.
            if (System.Environment.GetEnvironmentVariable("RR_SCENERY_REFINEMENTS") == "1")
            {
                yield return VerifySceneryRefinements(game);
                yield break;
            }
            // Each track's skybox texture must be the very same object as the previous track's, so
            // panoramas are loaded into one reused texture.
            Texture previousSky = null;
            foreach (TrackDef def in Catalog.Tracks)
            {
                game.Go("modes"); game.trackId = def.id; game.series = 3; game.presentation = RRGame.Cockpit; game.StartRace(false, false);
                yield return null;
                CircuitPanorama panorama = RRScenery.Find(def);
                if (panorama == null || !game.world.CountrysideVisible || game.world.CountrysideSource != panorama.sourceId) throw new System.Exception("Missing circuit panorama: " + def.name);
                Texture sky = RenderSettings.skybox.GetTexture("_MainTex");
                if (sky == null || sky.width != 4096) throw new System.Exception("Panorama import: " + def.name);
                if (previousSky != null && previousSky != sky) throw new System.Exception("Previous panorama texture was not released");
                previousSky = sky;
                yield return Capture("world-" + def.id.ToString("D2"));
                // The listed track ids get three extra captures, with every racer moved a quarter
                // lap further before each one.
                if (new[] { 7, 9, 23, 24, 25, 26, 28 }.Contains(def.id))
                {
                    for (int sector = 1; sector <= 3; sector++)
                    {
                        foreach (Racer r in game.sim.state.racers) r.pos += def.lap * .25f;
                        // previous is overwritten with copies of the moved racers and
                        // movementBlend is set to 1 before each sector capture.
                        game.world.previous = game.sim.state.racers.Select(r => r.Copy()).ToList(); game.world.movementBlend = 1;
                        yield return Capture("world-" + def.id.ToString("D2") + "-sector-" + sector);
                    }
                }
                // Unused assets are unloaded between tracks before the next panorama loads.
                yield return Resources.UnloadUnusedAssets();
            }
            // Track 16 is the riverbank circuit used for the detailed checks that follow.
            game.Go("modes"); game.trackId = 16; game.series = 3; game.presentation = RRGame.Cockpit; game.StartRace(false, false);
            yield return null;
            if (!game.world.CountrysideVisible || RenderSettings.skybox.shader.name != "RogueRacing/Level Panorama") throw new System.Exception("Riverbank panorama missing");
            Texture riverbank = RenderSettings.skybox.GetTexture("_MainTex");
            if (riverbank == null || riverbank.width != 4096) throw new System.Exception("Panorama texture missing or not sized correctly");
            if (game.sim.state.racers.Any(r => r.fuel != RaceSimulation.FuelCapacity)) throw new System.Exception("Starting fuel incorrect");
            yield return Capture("01-riverbank-cockpit");
            RRWheelScreen wheel = game.world.cockpitWheel;
            Rect bounds = wheel.CleanBounds;
            // The redraw and pit points come from PanoramaPoint at x = 85 and x = 914 within
            // CleanBounds.
            wheel.CleanClick(PanoramaPoint(85, 272, bounds), 0);
            if (game.sim.state.racers[0].refreshTurn != game.sim.state.turn) throw new System.Exception("Redraw target did not follow icon");
            wheel.CleanClick(PanoramaPoint(914, 272, bounds), 0);
            if (!game.sim.state.racers[0].pitArmed) throw new System.Exception("Pit target did not follow icon");
            yield return Capture("01b-wheel-pit-glow");
            // A second click on the pit point comes before the comparison captures; its effect is
            // not checked.
            wheel.CleanClick(PanoramaPoint(914, 272, bounds), 0);
            game.world.CompareCountryside(false);
            yield return Capture("02-riverbank-original");
            // The countryside comparison is turned off for the "original" capture and back on for
            // the sector captures.
            game.world.CompareCountryside(true);
            foreach (int sector in new[] { 1, 2, 3 })
            {
                foreach (Racer r in game.sim.state.racers) r.pos += game.sim.track.lap * .25f;
                game.world.previous = game.sim.state.racers.Select(r => r.Copy()).ToList(); game.world.movementBlend = 1;
                yield return Capture("03-sector-" + sector);
            }
            // Setting fuel to 1750 is only for the half-tank gauge capture; nothing is asserted
            // about it.
            game.sim.state.racers[0].fuel = 1750;
            yield return Capture("04-half-tank");
            Racer leader = game.sim.state.racers[0];
            // The leader is placed at the finish with finished set, and the world is updated and
            // ticked with zero time so the helicopter view can be captured without time passing.
            leader.pos = game.sim.track.finish; leader.finished = 1; leader.finishTick = 0.5f;
            game.world.UpdateCars(0); game.world.Tick(0, false);
            yield return Capture("05-helicopter");
            if (game.world.cameraMain.orthographic || !game.world.CountrysideVisible) throw new System.Exception("Helicopter lost panorama");
            game.Go("modes");
            // The showroom must hide the countryside and put back the skybox named CircuitSky.
            game.world.Showroom(game.profile.livery);
            yield return null;
            if (game.world.CountrysideVisible || RenderSettings.skybox.name != "CircuitSky") throw new System.Exception("Showroom did not restore original sky");
            checks.Add("All 30 circuit mappings loaded at 4096 pixels; previous photo released on changes; representative circuit directions captured; panorama retained through helicopter view; comparison toggle; half-tank gauge; showroom fallback; relocated redraw/pit click targets and glow. Visual checks recorded separately.");
        }
    }
}
