/*
 * Serializable data types for the online mode: player accounts with per-track qualifying records,
 * the database that holds them, and the request and reply messages exchanged with the server.
 * OnlineAccount.Track returns a track's record, creating it if needed. When the track's layout
 * revision has changed, Track archives the old results into the record's history once per revision
 * and then resets the record. Unlocked is true only when every required track is completed at its
 * current layout revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    [Serializable] public class OnlineTrackRecord { public int layoutRevision, track, attempts, stars; public long bestMilliseconds; public bool completed; public List<OnlineQualifyingHistory> history = new List<OnlineQualifyingHistory>(); }
    [Serializable] public class OnlineAccount
    {
        /// <summary>
        /// Rating starts at 1000 for a new account; the other counters start at zero.
        /// </summary>
        public int resourceRevision, rating = 1000, cash, wins, losses, draws;
        public string id, name;
        public List<string> owned = new List<string>(), deck = new List<string>(), operations = new List<string>();
        public List<OnlineTrackRecord> tracks = new List<OnlineTrackRecord>();
        /// <summary>
        /// Example: a record at revision 2 with 3 attempts, when the rules now give revision 3,
        /// gets a history entry for revision 2 with those results and is reset to revision 3 with
        /// zero attempts, no best time and not completed. Nothing is archived if the record has no
        /// results or history already has that revision.
        /// </summary>
        public OnlineTrackRecord Track(int id) { var r = tracks.FirstOrDefault(x => x.track == id); if (r == null) { r = new OnlineTrackRecord { track = id }; tracks.Add(r); } if (r.history == null) r.history = new List<OnlineQualifyingHistory>(); if (r.layoutRevision != RROnlineRules.LayoutRevision(id)) { if (r.attempts > 0 || r.completed || r.bestMilliseconds > 0) if (!r.history.Any(h => h.revision == r.layoutRevision)) r.history.Add(new OnlineQualifyingHistory { revision = r.layoutRevision, attempts = r.attempts, completed = r.completed, bestMilliseconds = r.bestMilliseconds }); r.layoutRevision = RROnlineRules.LayoutRevision(id); r.completed = false; r.bestMilliseconds = 0; r.attempts = 0; } return r; }
        /// <summary>
        /// Reads stored records directly without calling Track, so stale records do not count but
        /// are not reset here.
        /// </summary>
        public bool Unlocked => RROnlineRules.RequiredTracks.All(id => tracks.Any(t => t.track == id && t.completed && t.layoutRevision == RROnlineRules.LayoutRevision(id)));
    }
    [Serializable] public class OnlineDatabase { public int version = 1; public List<OnlineAccount> accounts = new List<OnlineAccount>(); public List<string> settled = new List<string>(); }
    /// <summary>
    /// String fields default to empty strings, and RROnlineClient.Send relies on an empty match to
    /// fill in the current one.
    /// </summary>
    [Serializable] public class OnlineRequest { public string op = "profile", requestId = "", name = "", card = "", theme = "", match = "", reaction = "", build = ""; public int track, index, turn, side; public List<string> deck = new List<string>(); }
    [Serializable] public class OnlineQualifyingHistory { public int revision, attempts; public long bestMilliseconds; public bool completed; }
    [Serializable] public class OnlineTrackSummary { public int track, count; public float average; }
    [Serializable] public class OnlineReply
    {
        public bool ok = true, localTest = true, queued, locked, otherLocked, qualifying, ordered, done, paused;
        public string error = "", message = "", match = "", phase = "", winner = "", pole = "", outcome = "";
        public long serverNow, deadline, reconnectDeadline, reactionReadyAt, reactionWindowUntil;
        public int revision, reward, ratingChange, trackVote;
        public bool otherVoted; public OnlineAccount account; public RaceSave race;
        public List<OnlineReaction> reactions = new List<OnlineReaction>();
        public List<string> choiceCards = new List<string>(), pack = new List<string>();
        public List<OnlineTrackSummary> trackRatings = new List<OnlineTrackSummary>();
        public List<int> trackChoices = new List<int>();
    }
}
