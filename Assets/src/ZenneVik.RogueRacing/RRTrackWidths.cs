/*
 * Gives stock tracks 1 to 3 narrower road sections and tests whether a car's footprint stays on
 * the road. Resolve picks the TrackDef for a saved race and may store a built or width-configured
 * clone in state.customTrack. Configure fills that clone's roadWidths from its corner ranges. Fits
 * checks four wheel points against HalfWidth at one distance, and ClearPath repeats that check
 * along a swept move.
 */
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
	[System.Serializable] public class RoadWidthSection {
		public float start, end, halfWidth, taper; public bool painted;
		/// <summary>
		/// Returns 1 inside the section and eases to 0 over taper on either side, with everything
		/// wrapped by lap. For lap 1000, start 100, end 200, taper 20: distance 210 gives from 110
		/// and a gap of 10, so SmoothStep(0.5) = 0.5; distance 90 gives from 990 and the same 0.5.
		/// </summary>
		public float Strength(float distance, float lap) {
			float length=Mathf.Repeat(end-start,lap), from=Mathf.Repeat(distance-start,lap);
			return from<=length ? 1 : 1-Mathf.SmoothStep(0,1,Mathf.Min(lap-from,from-length)/Mathf.Max(.01f,taper));
		}
	}
	public static class RRTrackWidths {
		public const int Revision = 1;
		public static bool Supported(int id) { return id>=1 && id<=3; }
		public static void Configure(TrackDef t) {
			if (!Supported(t.id)) return;
			// The default half width for supported tracks; sections narrow the road from this
			// value.
			t.roadHalfWidth = 1.75f;
			// Taper is at least 14 world units and grows by 24 per unit of narrowing, then is
			// converted to lap units: width 1.15 gives 14.4, width 0.7 gives 25.2.
			float taper(float width) { return Mathf.Max(14,(1.75f-width)*24)*t.lap/t.length; }
			RoadWidthSection S(int first,int last,float width,bool paint=false) {
				var a=t.corners[first]; var b=t.corners[last];
				// Runs from the first corner's entry to the last corner's exit. The exit is
				// written as entry plus the wrapped corner span, so a corner crossing the lap line
				// still ends ahead of its start.
				return new RoadWidthSection { start=t.Entry(a), end=t.Entry(b)+Mathf.Repeat(b.exit-b.entry,t.lap), halfWidth=width, taper=taper(width), painted=paint };
			}
			if (t.id==1) t.roadWidths=new[]{ S(1,1,1.15f), S(2,2,1.15f) };
			if (t.id==2) t.roadWidths=new[]{ S(1,1,1.15f,true), S(2,3,1.15f,true), S(3,3,.7f,true) };
			if (t.id==3) t.roadWidths=new[]{ S(2,5,1.15f,true) };
		}
		public static TrackDef Resolve(RaceSave state) {
			// A stored custom track is returned when the race is offline on a non-negative track
			// with no width version, or whenever the stored track has at least four points.
			if ((state.track>=0 && !state.online && state.trackWidthVersion<=0 && state.customTrack!=null) || state.customTrack!=null && state.customTrack.points!=null && state.customTrack.points.Length>=4) return state.customTrack;
			if (state.trackGeometryVersion>=1) {
				// For geometry version 1 or above, the stock track is rebuilt through
				// RRTrackGeometry.Stock and stored in the save.
				var stockGeometry=RRTrackGeometry.Stock(Catalog.Tracks.First(t=>t.id==state.track));
				state.customTrack=stockGeometry; return stockGeometry;
			}
			var stock=Catalog.Tracks.First(t=>t.id==state.track);
			if (state.trackWidthVersion<=0 || !Supported(stock.id)) return stock;
			// The JSON round trip gives a separate object, so Configure does not change the shared
			// Catalog entry.
			var clone=JsonUtility.FromJson<TrackDef>(JsonUtility.ToJson(stock)); Configure(clone); state.customTrack=clone; return clone;
		}
		public static bool Fits(TrackDef track, float distance, RRCarPose pose) {
			if (!track.VariableWidth) return true;
			// factor turns world distance into lap units; right is the horizontal perpendicular of
			// the car's heading.
			float factor=track.lap/track.length; Vector3 right=new Vector3(-pose.forward.z,0,pose.forward.x);
			for (int front=-1;front<=1;front+=2) for (int side=-1;side<=1;side+=2) {
				// The four wheel points lie 0.98 ahead or behind and 0.39 to each side of the
				// car's position.
				Vector3 wheel=pose.position+pose.forward*front*.98f+right*side*.39f;
				float guess=distance;
				// Three refinement passes move the guess by the wheel's offset along the track
				// direction, so the check uses the road point level with the wheel rather than the
				// car's own distance.
				for (int i=0;i<3;i++) { Vector3 p,f; RRReplayMotion.Pose(track,guess,0,out p,out f); guess+=Vector3.Dot(wheel-p,f)*factor; }
				Vector3 point,forward; RRReplayMotion.Pose(track,guess,0,out point,out forward);
				// The wheel's sideways offset must stay 0.025 inside the half width at that point.
				if (Mathf.Abs(Vector3.Dot(wheel-point,new Vector3(-forward.z,0,forward.x)))>track.HalfWidth(guess)-.025f) return false;
			}
			return true;
		}
		// A swept continuation must satisfy both ends of its corridor and every sampled point between them.
		public static bool ClearPath(TrackDef track, float from,float to,float first,float last) {
			if (!track.VariableWidth) return true;
			// Checks the endpoint with the road pose at `to` before any sampling.
			if (!Fits(track,to,RRTrafficGeometry.Road(track,to,last))) return false;
			// Samples at most every 0.45 world units with at least 4 steps, inclusive of both
			// ends; a 3-unit sweep gives ceil(6.67) = 7 steps and 8 checks.
			int steps=Mathf.Max(4,Mathf.CeilToInt(Mathf.Abs(to-from)*track.length/track.lap/.45f));
			for (int i=0;i<=steps;i++) {
				float amount=(float)i/steps;
				if (!Fits(track,Mathf.Lerp(from,to,amount),RRRacingLine.Travel(track,from,to,first,last,amount))) return false;
			}
			return true;
		}
	}
}
