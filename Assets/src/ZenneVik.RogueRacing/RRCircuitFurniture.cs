/*
 * Derives trackside furniture from a track's geometry: whether a distance gets kerbs, and where
 * braking boards stand before each corner.
 */
using System.Collections.Generic;using System.Linq;using UnityEngine;
namespace ZenneVik.RogueRacing
{
    public static class RRCircuitFurniture
    {
        /// <summary>
        /// A distance is kerbed if curvature exceeds 0.0035 at distance-4, distance or distance+4.
        /// Without generated data, curvature is estimated as heading change over 6 units, so just
        /// over 1.2 degrees qualifies.
        /// </summary>
        public static bool Kerb(TrackDef t, float distance)
        {
            for(int i=-1;i<=1;i++)
            {
                float d=distance+i*4;
                if(t.Generated && t.generatedCentreCurvature!=null)
                {if(Mathf.Abs(t.SampleGenerated(t.generatedCentreCurvature,d))>.0035f)return true;}
                else if(Mathf.Abs(Vector3.SignedAngle(t.Tangent(d-3),t.Tangent(d+3),Vector3.up))*Mathf.Deg2Rad/6>.0035f)return true;
            }
            return false;
        }
        public static List<RRDistanceBoard> Boards(TrackDef t)
        {
            Vector2[] corners=t.corners.Select(c=>new Vector2(t.Entry(c),Mathf.Repeat(c.exit-c.entry,t.lap))).OrderBy(c=>c.x).ToArray();
            var boards=new List<RRDistanceBoard>();
            for(int i=0;i<corners.Length;i++)
            {
                Vector2 corner=corners[i],previous=corners[(i+corners.Length-1)%corners.Length];
                // This is the gap from the previous corner's exit to this entry. Boards at 200,
                // 150, 100 and 50 need 10 to spare, so a 160 gap gets 150, 100 and 50, skipping
                // any that fall inside a corner.
                float length=Mathf.Repeat(corner.x-(previous.x+previous.y),t.lap);
                if(previous.y>=t.lap-.1f)continue;
                float turn=Vector3.SignedAngle(t.Tangent(corner.x),t.Tangent(corner.x+Mathf.Min(corner.y*.5f,25)),Vector3.up);
                foreach(int metres in new[]{200,150,100,50})
                    if(metres+10<=length)
                    {
                        float distance=Mathf.Repeat(corner.x-metres,t.lap);
                        if(t.InCorner(distance))continue;
                        boards.Add(new RRDistanceBoard{distance=distance,entry=corner.x,metres=metres,side=turn>=0?1:-1});
                    }
            }
            return boards;
        }
    }
}
