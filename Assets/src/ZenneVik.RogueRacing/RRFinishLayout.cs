/*
 * Finds room beside the pit lane for a three-step podium and plans a walkable grid path to each
 * step. Build samples the lap at 501 points and places six garage spots between pit entry and
 * exit. It then tries candidate centres at growing depths and forward shifts, rejecting any whose
 * steps come near road or garages. For each candidate it runs an A* search from the pit route's
 * 91st point to a spot beside each step. The first candidate with all three paths wins. Its
 * reserved list gathers the path points and podium strips; if no candidate fits, Build throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
public sealed class RRFinishLayout {
    public Vector3[] podium=new Vector3[3];
    public List<Vector3>[] approaches=new List<Vector3>[3];
    public readonly List<Vector3> reserved=new List<Vector3>();
    /// <summary>
    /// Cells are 0.8 world units on x and z, and y is dropped: (1.7, 5, -0.9) maps to cell (2, -1),
    /// which ToWorld returns as (1.6, 0, -0.8).
    /// </summary>
    static Vector2Int ToCell(Vector3 p)=>new Vector2Int(Mathf.RoundToInt(p.x/.8f),Mathf.RoundToInt(p.z/.8f));
    static Vector3 ToWorld(Vector2Int p)=>new Vector3(p.x*.8f,0,p.y*.8f);

    public static RRFinishLayout Build(TrackDef track){
        var road=Enumerable.Range(0,501).Select(i=>track.At(i/500f*track.lap)).ToArray();
        var route=RRPitRoute.Build(track,-track.PitEntryOffset,track.PitExitOffset);
        var side=track.PitSideDirection;var forward=track.Tangent(0);
        var start=route[90];
        var a=track.At(-track.PitEntryOffset)+side*6;
        var b=track.At(track.PitExitOffset)+side*6;
        // The six garages sit at 25%, 35% … 75% of the way from entry to exit, 3.5 further out
        // than the pit line.
        var garages=Enumerable.Range(0,6).Select(i=>Vector3.Lerp(a,b,.25f+i*.1f)+side*3.5f).ToArray();
        // A point is clear when, on x/z only, it lies over 3.1 from every road sample and over
        // 2.15 from every garage, each widened by the margin.
        bool clear(Vector3 p,float margin=0)=>!road.Any(q=>new Vector2(q.x-p.x,q.z-p.z).sqrMagnitude<(3.1f+margin)*(3.1f+margin))&&!garages.Any(q=>new Vector2(q.x-p.x,q.z-p.z).sqrMagnitude<(2.15f+margin)*(2.15f+margin));
        // Expand(90) grows the box's size by 90, which is 45 beyond each edge, and limits the path
        // search area.
        var bounds=new Bounds(road[0],Vector3.zero);foreach(var p in road)bounds.Encapsulate(p);bounds.Expand(90);
        List<Vector3> Path(Vector3 goal){
            var cells=new Dictionary<Vector2Int,bool>();
            // Results are cached per Path call, so each cell's distance test runs once per search.
            bool valid(Vector2Int p){if(cells.TryGetValue(p,out var ok))return ok;var w=ToWorld(p);ok=w.x>=bounds.min.x&&w.x<=bounds.max.x&&w.z>=bounds.min.z&&w.z<=bounds.max.z&&clear(w);return cells[p]=ok;}
            var stack=ToCell(start);var target=ToCell(goal);
            var frontier=new List<Vector2Int>{stack};var distance=new Dictionary<Vector2Int,float>{[stack]=0};var prior=new Dictionary<Vector2Int,Vector2Int>();var closed=new HashSet<Vector2Int>();
            // A* with a linear scan for the lowest distance-plus-straight-line score, capped at
            // 22000 expansions; null means no path was found.
            for(int step=0;step<22000&&frontier.Count>0;step++){
                int bestIndex=0;float bestScore=float.MaxValue;
                for(int i=0;i<frontier.Count;i++){float score=distance[frontier[i]]+Vector2Int.Distance(frontier[i],target);if(score<bestScore){bestScore=score;bestIndex=i;}}
                var current=frontier[bestIndex];frontier.RemoveAt(bestIndex);
                // The path runs from the exact start, through cell centres, to the exact goal.
                if(current==target){var p=new List<Vector3>{goal};while(current!=stack){p.Add(ToWorld(current));current=prior[current];}p.Add(start);p.Reverse();return p;}
                closed.Add(current);
                for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++){
                    if(dx==0&&dz==0)continue;var next=current+new Vector2Int(dx,dz);if(closed.Contains(next)||!valid(next))continue;
                    // A diagonal step needs both orthogonal neighbours open, so paths never cut a
                    // blocked corner.
                    if(dx!=0&&dz!=0&&(!valid(current+new Vector2Int(dx,0))||!valid(current+new Vector2Int(0,dz))))continue;
                    float cost=distance[current]+(dx!=0&&dz!=0?1.4143f:1);
                    if(!distance.ContainsKey(next)||cost<distance[next]){distance[next]=cost;prior[next]=current;if(!frontier.Contains(next))frontier.Add(next);}
                }
            }
            return null;
        }
        // Shallower depths are tried first, and at each depth the shifts alternate sides, starting
        // from the centred spot.
        foreach(var deepening in new[]{9f,12f,16f,22f,30f})foreach(var shift in new[]{0f,12,-12,24,-24,36,-36}){
            var center=(a+b)*.5f+side*deepening+forward*shift;bool ok=true;var podium=new Vector3[3];
            // Step 0 is at the centre, step 1 is 3.6 back and step 2 is 3.6 ahead. Each step is
            // checked across a strip from -1.4 to 6 sideways with an extra margin of 1.25.
            for(int i=0;i<3;i++){var p=center+forward*(i==1?-3.6f:i==0?0:3.6f);podium[i]=p;for(float sx=-1.4f;sx<=6;sx+=.5f)if(!clear(p+side*sx,1.25f)){ok=false;break;}}
            if(!ok)continue;
            // Each path ends 4.95 outward from its step.
            var approaches=new List<Vector3>[3];for(int i=0;i<3;i++){approaches[i]=Path(podium[i]+side*4.95f);if(approaches[i]==null){ok=false;break;}}
            if(!ok)continue;
            // Reserves every path point plus a strip from -1.5 to 5.5 sideways at each step.
            var reserved=new List<Vector3>();for(int i=0;i<3;i++){reserved.AddRange(approaches[i]);for(float sx=-1.5f;sx<5.5f;sx+=.5f)reserved.Add(podium[i]+side*sx);}
            var layout=new RRFinishLayout{podium=podium,approaches=approaches};layout.reserved.AddRange(reserved);return layout;
        }
        throw new InvalidOperationException("No clear three-car podium extension fits "+track.name);
    }
}
}
