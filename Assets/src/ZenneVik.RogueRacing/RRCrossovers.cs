using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public static class RRCrossovers
    {
        /// <summary>
        /// The order pairs each edge with its opposite three steps on, which Next relies on via
        /// (edge+3)%6.
        /// </summary>
        static readonly Vector2Int[] dirs =
        {
            new Vector2Int(1, 0), new Vector2Int(0, 1), new Vector2Int(-1, 1),
            new Vector2Int(-1, 0), new Vector2Int(0, -1), new Vector2Int(1, -1)
        };
        public const float Height = 2.4f;      // raised road
        public const float Clearance = 1.65f;
        public const float RampReach = 25f;
        /// <summary>Whether two pieces share one hex cell.</summary>
        public static bool SameCell(HexPiece a,HexPiece b){return a.q==b.q&&a.r==b.r;}
        public static bool SeparatePorts(HexPiece a,HexPiece b){return a.entry!=b.entry&&a.entry!=b.exit&&a.exit!=b.entry&&a.exit!=b.exit;}
        /// <summary>Number of crossover cells in the draft.</summary>
        public static int Count(HexDraft draft)
        {
            return draft.pieces.GroupBy(p=>new Vector2Int(p.q,p.r)).Count(g=>g.Count()>1);
        }
        /// <summary>Which piece's entry matches the given piece's exit (or which piece's exit matches our entry, going backwards).</summary>
        public static HexPiece Next(HexDraft d,HexPiece p,bool backwards=false){
            int edge=backwards?p.entry:p.exit; var at=new Vector2Int(p.q,p.r)+dirs[edge];
            return d.pieces.FirstOrDefault(x=>x.q==at.x&&x.r==at.y&&(backwards?x.exit:x.entry)==(edge+3)%6);
        }
        static float Length(HexPiece p){var pts=RRHexEditor.Path(p); float len=0f;
            for(int i=1;i<pts.Count;i++)len+=Vector3.Distance(pts[i-1],pts[i]);return len;}
        /// <summary>Clearance profile for a point `d` metres along the road (signed by direction).</summary>
        static float Shape(float d){return Height*(1f-Mathf.SmoothStep(0f,1f,(Mathf.Abs(d)-3f)/22f));} // 3m at full height, then 22m ramp
        /// <summary>Path samples with raised Y for a crossover. The middle of each nearby `overpass` piece
        /// is at Height, and the road ramps down on either side of it.</summary>
        public static List<Vector3> Path(HexDraft d,HexPiece p){
            var pts=RRHexEditor.Path(p); var flat=pts.ToArray(); var crossovers=d.pieces.Where(x=>x.overpass).ToArray();
            if(crossovers.Length==0) return pts;
            float len=Length(p);
            var spots=new List<float>(); if(p.overpass) spots.Add(len*0.5f);
            foreach(bool backwards in new[]{false,true}){
                // Spots use p's own distance axis: forward pieces start at len, backward ones
                // count below 0.
                var q=p; float t=backwards?0f:len;
                for(int i=0;i<6;i++){
                    // Stops at a gap or when the walk loops back to p, so a short circuit isn't
                    // counted twice.
                    q=Next(d,q,backwards); if(q==null||ReferenceEquals(q,p)) break;
                    float ql=Length(q);
                    if(q.overpass) spots.Add(t+(backwards?-1:1)*ql*0.5f);
                    t+=(backwards?-1:1)*ql;
                    // Stop once past RampReach beyond p; Shape is 0 from 25m on (3m plateau plus
                    // 22m ramp), e.g. 2.4 at 3m, 1.2 at 14m.
                    if(backwards?-t>RampReach:t-len>RampReach) break;
                }
            }
            float travel=0f;
            for(int i=0;i<pts.Count;i++){
                // Distance comes from the flat copy so raised Y values written back into pts never
                // lengthen travel.
                if(i>0)travel+=Vector3.Distance(flat[i-1],flat[i]);
                // Max rather than sum keeps overlapping ramps at Height; with no spots nearby the
                // road stays at 0.
                var v=pts[i];v.y=spots.Select(s=>Shape(travel-s)).DefaultIfEmpty(0f).Max();pts[i]=v;
            }
            return pts;
        }
        /// <summary>Returns an error message, or an empty string when the draft's crossovers are valid.</summary>
        public static string Validate(HexDraft d)
        {
            var cells=d.pieces.GroupBy(p=>new Vector2Int(p.q,p.r)).ToList();
            if(cells.Count(g=>g.Count()>1)>2) return "At most two crossovers are allowed per circuit.";
            foreach(var cell in cells){
                var roads=cell.ToList();
                if(roads.Count>2) return "A crossover can contain only two roads.";
                if(roads.Count==1){
                    if(roads[0].overpass) return "A raised crossing must have a road beneath it.";
                    continue;
                }
                if(!SeparatePorts(roads[0],roads[1])||roads.Count(p=>p.overpass)!=1) return "A crossover needs four distinct ports and exactly one upper road.";
                if(roads.Any(p=>d.pieces.IndexOf(p)<5)) return "The start/pit section cannot be a crossover.";
            }
            // Any ramp reaching the first five pieces fails; 0.001 ignores float noise.
            if(d.pieces.Any(p=>p.overpass)&&d.pieces.Take(5).Any(p=>Path(d,p).Any(v=>v.y>0.001f)))
                return "Move the crossover farther from the start/pit section to leave room for its ramps.";
            return "";
        }
    }
}
