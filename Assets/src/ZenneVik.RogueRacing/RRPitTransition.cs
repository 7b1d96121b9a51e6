/*
 * Builds the point path a car follows from the racing line into its team's pit bay, or from the
 * bay back to the track, and samples poses along it. Enter and Exit join RRRacingLine and
 * RRPitRoute points. The constructor accumulates arc lengths, and AtDistance interpolates position
 * and heading, blending in the stored end headings near each end.
 */
using System;using System.Collections.Generic;using UnityEngine;namespace ZenneVik.RogueRacing{
// Pit movement is one deterministic route: racing line, then the bay.
[Serializable]public sealed class PitApproach{public float start;public float entry;public float lane;public int turns;}
public sealed class RRPitTransition{
 public readonly List<Vector3> points;public readonly float[] lengths;readonly TrackDef track;readonly float roadStart,roadLane;readonly Vector3 firstHeading,lastHeading;
 public float Length{get{return lengths[lengths.Length-1];}}
 RRPitTransition(TrackDef track,List<Vector3> points,float roadStart,float roadLane,Vector3 first,Vector3 last){this.track=track;this.points=points;this.roadStart=roadStart;this.roadLane=roadLane;firstHeading=first;lastHeading=last;lengths=new float[points.Count];for(int i=1;i<points.Count;i++)lengths[i]=lengths[i-1]+Vector3.Distance(points[i-1],points[i]);}
 /// <summary>
 /// team%6 picks one of six bays. For example, team 2 gives .45*120=54 and team 5 gives .75*120=90.
 /// </summary>
 public static int BayIndex(int team){return Mathf.RoundToInt((.25f+team%6*.1f)*120f);}
 public static Vector3 Bay(TrackDef track,Racer c){return RRPitRoute.Build(track,c.pitEntry,c.pitExit)[BayIndex(c.team)];}
 public static RRPitTransition Enter(TrackDef track,Racer old,Racer now){
  RRCarPose Road(float t){return RRRacingLine.Travel(track,old.pos,now.pitEntry,old.lane,now.lane,t);}
  // Takes about one sample per .15 units of the road run, with at least 2 segments.
  var road=new List<Vector3>();float run=Mathf.Max(0,now.pitEntry-old.pos);int n=Mathf.Max(2,Mathf.CeilToInt(run*track.length/track.lap/.15f));for(int i=0;i<=n;i++)road.Add(Road(i/(float)n).position);
  var bay=RRPitRoute.Build(track,now.pitEntry,now.pitExit);
  var start=road[road.Count-1];var offset=start-bay[0];int bayIndex=BayIndex(now.team);
  // Shifts bay points onto the road end. The shift fades out over the first 30 bay points.
  for(int i=1;i<=bayIndex;i++){float f=Mathf.SmoothStep(0,1,i/30f);road.Add(bay[i]+offset*(1-f));}
  return new RRPitTransition(track,road,old.pos,old.lane,Road(0).forward,(bay[bayIndex+1]-bay[bayIndex-1]).normalized);}
 public static RRPitTransition Exit(TrackDef track,Racer old,Racer now){
  var bay=RRPitRoute.Build(track,old.pitEntry,old.pitExit);int bayIndex=BayIndex(old.team);RRReplayMotion.Pose(track,now.pos,now.lane,out var target,out var heading);
  var last=bay[bay.Count-1];Vector3 offset=target-last;var road=new List<Vector3>();
  // The shift toward the track pose grows from bay point 90 over 30 points. SmoothStep clamps, so
  // earlier points stay unshifted.
  for(int i=bayIndex;i<bay.Count;i++){float f=Mathf.SmoothStep(0,1,(i-90)/30f);road.Add(bay[i]+offset*f);}
  return new RRPitTransition(track,road,old.pitEntry,0,(bay[bayIndex+1]-bay[bayIndex-1]).normalized,heading);
 }
 Vector3 Point(float distance){Vector3 h;return RRPitRoute.Sample(points,lengths,distance,out h);}
 public RRCarPose AtDistance(float distance){
  // A negative distance extends backward along the first heading.
  if(distance<0)return new RRCarPose(points[0]+firstHeading*distance,firstHeading,true,false);
  // Heading is a central difference taken .18 units either side.
  float d=Mathf.Clamp(distance,0,Length);var a=Point(d);Vector3 b=Point(Mathf.Min(Length,d+.18f))-Point(Mathf.Max(0,d-.18f));
  if(d<.35f)b=Vector3.Slerp(firstHeading,b.normalized,Mathf.SmoothStep(0,1,d/.35f));
  if(Length-d<.35f)b=Vector3.Slerp(lastHeading,b.normalized,Mathf.SmoothStep(0,1,(Length-d)/.35f));
  // routeBehind samples this same route at an earlier distance.
  return new RRCarPose(a,b,true,false){routeBehind=delegate(float behind){return AtDistance(d-behind);}};}
 public RRCarPose At(float progress){return AtDistance(Mathf.Clamp01(progress)*Length);}}}
