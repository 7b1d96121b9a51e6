/*
 * Cleans up saved scenery decorations and builds track-submission payloads. RRDecorations copies
 * decoration lists, keeping only entries with a known kind and finite, bounded coordinates, and
 * bounds their height and size. RRTrackSubmission checks a circuit draft, suggests a scenery entry
 * by region or great-circle distance, and packs the draft with its compiled layout into a report
 * payload. Payload runs Issue itself and throws on the first problem, so callers can show Issue's
 * message before submitting.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZenneVik.RogueRacing {
public static class RRDecorations {
	/// <summary>
	/// A decoration's kind is an index into this array, and Copy drops any kind outside 0 to
	/// Names.Length - 1.
	/// </summary>
	public static readonly string[] Names = { "BroadleafTree", "PaddockHouse", "ArmcoBarrier",
		"Grandstand", "LightMast", "PitGarage", "TyreBarrier", "MarshalPost",
		"TimingGantry", "PitServiceTrolley", "WorkshopTable", "OakTree", "BirchTree",
		"PoplarTree", "ScotsPine", "SpruceTree" };

	public static Vector3 Size(RRGame.Decoration d) {
		// A squared scale under 0.0001 counts as unset and becomes unit size; otherwise each axis
		// is clamped to 0.1..8, so (0, 12, 0.05) becomes (0.1, 8, 0.1).
		return d.scale.sqrMagnitude < .0001f ? Vector3.one : new Vector3(Mathf.Clamp(d.scale.x,.1f,8), Mathf.Clamp(d.scale.y,.1f,8), Mathf.Clamp(d.scale.z,.1f,8));
	}
	public static string BaseKey(Transform t) {
		// Uses the name with local X and Z to three decimals in invariant culture, so the key does
		// not change with locale decimal separators; Y is left out, so same-named objects stacked
		// vertically share a key.
		return t.name + ":" + t.localPosition.x.ToString("F3", CultureInfo.InvariantCulture) + ":" +
			t.localPosition.z.ToString("F3", CultureInfo.InvariantCulture);
	}
	public static List<RRGame.Decoration> Copy(IEnumerable<RRGame.Decoration> items) {
		// A null source gives an empty list. Entries that are null, have an unknown kind or
		// non-finite values, or have |x| or |z| of 2000 or more are skipped. Only the first 1200
		// survivors are kept, in input order. Each copy gets a fresh GUID when its id is empty,
		// has Y clamped to -20..60, and has its scale normalised through Size.
		return (items ?? Enumerable.Empty<RRGame.Decoration>()).Where(d => d!=null && d.kind>=0 && d.kind<Names.Length &&
			float.IsFinite(d.position.x) && float.IsFinite(d.position.y) && float.IsFinite(d.position.z) && float.IsFinite(d.angle) &&
			float.IsFinite(d.scale.x) && float.IsFinite(d.scale.y) && float.IsFinite(d.scale.z) &&
			Mathf.Abs(d.position.x)<2000 && Mathf.Abs(d.position.z)<2000).Take(1200).Select(d => new RRGame.Decoration {
			id = string.IsNullOrEmpty(d.id) ? Guid.NewGuid().ToString("N") : d.id, group = d.group, baseKey = d.baseKey,
			deleted = d.deleted, kind = d.kind,
			position = new Vector3(d.position.x, Mathf.Clamp(d.position.y,-20,60), d.position.z), scale = Size(d), angle = d.angle }).ToList();
	}
}
public static class RRTrackSubmission {
	public static string Issue(HexDraft d) {
		// Checks run in order and return the first failing message; an empty string means the
		// draft is acceptable, and Payload tests exactly for that.
		if (d.name==null || d.name.Trim().Length<3) return "Give your circuit a name of at least three characters.";
		if (string.IsNullOrWhiteSpace(d.city) || string.IsNullOrWhiteSpace(d.country)) return "Enter the city and country.";
		// Requires an explicitly placed location with finite latitude within ±90 and longitude
		// within ±180.
		if (!d.locationSet || !float.IsFinite(d.latitude) || !float.IsFinite(d.longitude) ||
			Mathf.Abs(d.latitude)>90 || Mathf.Abs(d.longitude)>180) return "Place your circuit on the globe.";
		return "";
	}
	public static int Suggest(HexDraft draft) {
		// The globe-land resource is loaded and parsed again on every call.
		GlobeLand land = JsonUtility.FromJson<GlobeLand>(Resources.Load<TextAsset>("Data/globe-land").text);
		// Pairs each scenery entry with the destination whose id equals its trackId, drops entries
		// without one, and sorts the rest by distance in kilometres from the draft.
		var matches = RRScenery.Entries.Select(p => new { p, d = land.destinations.FirstOrDefault(x => x.id==p.trackId) })
			.Where(x => x.d!=null).Select(x => new { p = x.p, distance = Distance(draft.latitude, draft.longitude, x.d.lat, x.d.lon) })
			.OrderBy(x => x.distance).ToList();
		// A region matching the draft's country, ignoring case, wins at any distance; because the
		// list is sorted, this is the nearest such entry. Otherwise the nearest entry is used only
		// within 1500 km, and 0 means no suggestion.
		var same = matches.FirstOrDefault(x => string.Equals(x.p.region, draft.country.Trim(), StringComparison.OrdinalIgnoreCase));
		if (same!=null) return same.p.trackId;
		return matches.Count>0 && matches[0].distance<1500 ? matches[0].p.trackId : 0;
	}
	static float Distance(float a, float b, float c, float d) {
		// Spherical law of cosines with an Earth radius of 6371 km; the clamp keeps rounding from
		// pushing Acos outside its domain. Two equator points 90° apart give cos term 0, so Acos
		// gives π/2 and the distance is about 10008 km.
		const float deg=Mathf.Deg2Rad; return 6371*Mathf.Acos(Mathf.Clamp(Mathf.Sin(a*deg)*Mathf.Sin(c*deg)+Mathf.Cos(a*deg)*Mathf.Cos(c*deg)*Mathf.Cos((b-d)*deg),-1,1));
	}
	public static Dictionary<string, object> Payload(HexDraft draft, string driver) {
		string problem = Issue(draft);
		if (problem != "") throw new InvalidOperationException(problem);
		// Compiles the draft so the payload carries the generated centre line and gates rather
		// than just the editor data.
		TrackDef track = RRTrackGenerator.Compile(draft).track;
		var p = RRReports.Payload("TRACK SUBMISSION · " + draft.name + "\nProposed location: " +
			draft.city + ", " + draft.country + "\nCreator: " + driver + "\nPrivate review only. Publication requires a separate ZenneVik decision.", null, true, false);
		// Replaces the report's track with 0 and its events with one submission event. The draft
		// and the compiled track are round-tripped through JsonUtility and Json.Parse, and the
		// track's points and generatedGates fields are then read out by key.
		p["track"] = 0; p["events"] = new List<object> { new Dictionary<string, object> {
			{ "event", "track_creation_submission" }, { "schema", 1 }, { "geometryRules", 1 },
			{ "draft", Json.Parse(JsonUtility.ToJson(draft)) },
			{ "layout", new Dictionary<string, object> { { "center", Json.Parse(JsonUtility.ToJson(track)).DictValue("points") },
				{ "checks", Json.Parse(JsonUtility.ToJson(track)).DictValue("generatedGates") } } } } };
		return p;
	}
	/// <summary>
	/// Extension used by Payload to read one key from a parsed JSON object through Json.Obj.
	/// </summary>
	static object DictValue(this object value, string key) { return Json.Obj(value)[key]; }
}
/// <summary>
/// Has no members; only its type is carried.
/// </summary>
public class RRTrackSurface : MonoBehaviour {}
}
