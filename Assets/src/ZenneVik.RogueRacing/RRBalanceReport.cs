/*
 * Appends a race_balance_v1 event to the payload's "events" list, which must already be a
 * List<object>. The event records every racer's result, penalties, remaining and played card
 * counts, and a recent slice of turn telemetry. Nothing is added for online races, for a null
 * simulation, or unless the payload's recording_opt_in flag is true. After the event is added, the
 * whole payload is serialised once to check its size.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenneVik.RogueRacing
{
    public static class RRBalanceReport
    {
        /// <summary>
        /// Tallies card names into a name-to-count map, with values boxed for JSON, and skips names
        /// that RRObstacles.Is flags. For example, ["A","A","B"] gives {A:2, B:1}, and empty input
        /// gives an empty map.
        /// </summary>
        static Dictionary<string, object> Counts(IEnumerable<string> cards)
        {
            return cards.Where(n => !RRObstacles.Is(n)).GroupBy(n => n).ToDictionary(g => g.Key, g => (object)g.Count());
        }

        public static void Append(Dictionary<string, object> payload, RaceSimulation sim)
        {
            if (sim == null || sim.state.online || !Json.Bool(payload, "recording_opt_in")) return;
            var drivers = new List<object>();
            for (int i = 0; i < sim.state.racers.Count; i++)
            {
                Racer r = sim.state.racers[i];
                // Racer 0 reads the main telemetry list, while every other racer looks up its own
                // entry by id. A missing entry becomes an empty list on the next line, so all
                // turn-based counts come out as 0.
                var turns = i == 0 ? sim.state.telemetry
                    : sim.state.driverTelemetry?.FirstOrDefault(t => t.id == r.id)?.turns;
                turns = turns ?? new List<TurnRecord>();
                // Remaining copies combine deck, hand and discard. The recent_turns entry keeps
                // only the last 120 turns: 150 recorded turns skip 30. Each kept turn lists at
                // most 15 cards, and its in and out speeds are taken from the first and last
                // samples, or 0 when there are none.
                drivers.Add(new Dictionary<string, object>
                {
                    { "name",r.name }, { "player",i == 0 }, { "personality",RRAIPersonality.Style(r) },
                    { "temperament",RRDriverTemperament.Key(r.temperament) },
                    { "deck_archetype",r.deckArchetype ?? "" }, { "position",r.pos },
                    { "finished",r.finished }, { "finish_tick",r.finishTick },
                    { "track_limit_violations",r.trackLimitViolations },
                    { "penalty_seconds",r.trackLimitPenaltySeconds },
                    { "dnf",r.dnf }, { "cards_played",r.cardsPlayed },
                    { "recovery_turns",turns.Count(t => t.recovery) },
                    { "service_turns",turns.Count(t => t.service) },
                    { "deck_remaining_copies",Counts(r.deck.Concat(r.hand).Concat(r.discard)) },
                    { "exhausted",Counts(r.exhausted ?? new List<string>()) },
                    { "played_cards",Counts(turns.SelectMany(t => t.cards)) },
                    { "recorded_turns",turns.Count },
                    // A bounded recent history keeps the report small.
                    { "recent_turns",turns.Skip(Math.Max(0, turns.Count - 120)).Select(t => new Dictionary<string,object>
                        { { "turn",t.turn },{ "start",t.start },{ "end",t.end },{ "grip",t.grip },{ "battery",t.battery },{ "fuel",t.fuel },
                          { "speed_in",t.samples.FirstOrDefault()?.speed ?? 0f },{ "speed_out",t.samples.LastOrDefault()?.speed ?? 0f },
                          { "recovery",t.recovery },{ "service",t.service },{ "cards",t.cards.Take(15).ToArray() } }).ToArray() }
                });
            }
            // recent_turns_limit records the cap applied to each driver's history, and is set to 0
            // below when the history is dropped.
            var details = new Dictionary<string, object>
            { { "event","race_balance_v1" },{ "geometry_version",sim.state.trackGeometryVersion },
              { "corner_version",sim.state.cornerRulesVersion },{ "lap_metres",sim.track.lap },
              { "laps",sim.track.laps },{ "drivers",drivers },
              { "recent_turns_limit",120 } };
            ((List<object>)payload["events"]).Add(details);
            // The byte count covers the entire payload, including any other events already in it.
            // The driver dictionaries edited here are the same objects held in details, so the
            // appended event shrinks in place. The size is not measured a second time.
            if (System.Text.Encoding.UTF8.GetByteCount(Json.Stringify(payload)) > 900000)
            {
                // Counts, penalties and final state remain complete.  Drop only
                // the sampled turn history so the payload stays within its limit.
                foreach (var d in drivers) ((Dictionary<string,object>)d).Remove("recent_turns");
                details["recent_turns_limit"] = 0;
            }
        }
    }
}
