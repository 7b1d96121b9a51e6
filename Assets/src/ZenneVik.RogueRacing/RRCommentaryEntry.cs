/*
 * Holds two-speaker race commentary: an entry pairs a line spoken as MICHAEL with one spoken as
 * EMMA, plus clip lengths for optional name prefixes. A cue places an entry between start and end
 * and maps elapsed time to the current speaker and caption through the entry's durations.
 */
using System;
using System.Collections.Generic;

namespace ZenneVik.RogueRacing {

[Serializable]
public class RRCommentaryEntry {
	public string id;
	public string kind;
	public string michael, emma;
	public string first, second;
	public string driverName, prefixSpeaker;
	public string firstPrefix, secondPrefix;
	public string context;
	public float firstSeconds, secondSeconds;
	public float firstPrefixSeconds, secondPrefixSeconds;
	public string referenceScope, referenceDriver, referenceOther;
	public string firstPrefixDriver, firstPartnerDriver, firstPrefixName, firstPartnerName, firstPartnerPrefix, firstJoin;
	public float firstPartnerPrefixSeconds, firstJoinSeconds;
	public const float NamePause = .16f, JoinPause = .08f;
	/// <summary>
	/// Each prefix adds its clip length plus NamePause only when it is non-empty; firstSeconds 2
	/// with a 0.5s prefix gives 2.66.
	/// </summary>
	public float FirstDuration { get { return firstSeconds + (string.IsNullOrEmpty(firstPrefix)?0f:firstPrefixSeconds + NamePause) + (string.IsNullOrEmpty(firstPartnerPrefix)?0f:firstJoinSeconds + firstPartnerPrefixSeconds + NamePause); } }
	public float SecondDuration { get { return secondSeconds + (string.IsNullOrEmpty(secondPrefix)?0f:secondPrefixSeconds + NamePause); } }
	/// <summary>
	/// The fixed 0.22s is the silent gap between the two lines, where Speaker returns empty.
	/// </summary>
	public float Duration { get { return FirstDuration + .22f + SecondDuration; } }
}
[Serializable] public class RRCommentaryBank { public List<RRCommentaryEntry> items = new List<RRCommentaryEntry>(); }
[Serializable] public class RRCommentaryFact { public string kind; public float time; public int priority; public string driver = "", other = ""; public RaceMoment Moment { get { return new RaceMoment { kind=kind, driver=driver, other=other, time=time }; } } }
[Serializable] public class RRCommentaryCue {
	public RRCommentaryEntry entry; public RRCommentaryFact fact; public int clip; public float start, end;
	/// <summary>
	/// The window is half-open, and end is set apart from Duration, so time past Duration but
	/// before end still reports EMMA.
	/// </summary>
	public string Speaker(float elapsed) { if (elapsed < start || elapsed >= end) return ""; return elapsed < start + entry.FirstDuration ? "MICHAEL" : elapsed < start + entry.FirstDuration + .22f ? "" : "EMMA"; }
	public string Caption(float elapsed) { return Speaker(elapsed) == "MICHAEL" ? entry.michael : Speaker(elapsed) == "EMMA" ? entry.emma : ""; }
}
}
