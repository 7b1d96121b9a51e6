/*
 * Renders a self-built globe through a private camera into a render texture and overlays markers
 * with the game's GUI helpers. Prepare builds the texture, mesh, camera and light once; Draw and
 * Pick call it first and share the yaw, pitch, drag and current fields. Draw returns a clicked
 * destination id, and Pick a clicked latitude and longitude. The current field records what the
 * view was last seeded for, so switching modes reseeds the rotation.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace ZenneVik.RogueRacing
{
    // Self-rendered spherical map; no basemap service or downloaded asset is required.
    public sealed class RRCareerGlobe : MonoBehaviour
    {
        GlobeLand land;
        GameObject stage;
        Transform sphere;
        Camera cam;
        RenderTexture image;
        Texture2D earth;
        Material material;
        int current = -1;
        float yaw, pitch;
        bool dragging;
        /// <summary>
        /// Lat 0, lon 0 maps to (0,0,1) and lon 90 maps to (-1,0,0); Pick inverts this with asin
        /// and atan2.
        /// </summary>
        Vector3 Coordinate(float lat, float lon)
        {
            float a = lat * Mathf.Deg2Rad, b = lon * Mathf.Deg2Rad;
            return new Vector3(-Mathf.Cos(a) * Mathf.Sin(b), Mathf.Sin(a), Mathf.Cos(a) * Mathf.Cos(b));
        }
        /// <summary>
        /// Even-odd test: each edge that straddles p's y and lies right of p flips the result.
        /// </summary>
        bool Contains(Vector2 p, Vector2[] poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                Vector2 a = poly[i], b = poly[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }
        void Prepare()
        {
            if (stage) return;
            land = JsonUtility.FromJson<GlobeLand>(Resources.Load<TextAsset>("Data/globe-land").text);
            earth = new Texture2D(720,360,TextureFormat.RGB24,false);
            Color[] pixels = new Color[720*360];
            // At half a degree per pixel, pixel (x,y) samples lon x*0.5-180 and lat y*0.5-90, so x
            // 360 is lon 0. Every 60th row and column, 30 degrees apart, is a grid line drawn over
            // land.
            for (int y=0;y<360;y++)for(int x=0;x<720;x++)
            {
                Vector2 p=new Vector2(x*0.5f-180,y*0.5f-90);
                bool land=false;
                foreach(GlobePolygon s in this.land.shapes) if(Contains(p,s.points)) {land=true;break;}
                bool line=x%60==0||y%60==0;
                pixels[y*720+x]=line?new Color(.1f,.42f,.52f):land?new Color(.16f,.48f,.42f):new Color(.018f,.1f,.18f);
            }
            earth.SetPixels(pixels);earth.Apply();
            earth.wrapMode=TextureWrapMode.Repeat;
            stage=new GameObject("Career travel globe");stage.transform.SetParent(transform,false);
            stage.transform.localPosition=Vector3.down*6000;
            sphere=new GameObject("Illustrative Earth",typeof(MeshFilter),typeof(MeshRenderer)).transform;
            sphere.SetParent(stage.transform,false);sphere.gameObject.layer=14;
            var verts=new List<Vector3>();var uvs=new List<Vector2>();var tris=new List<int>();
            for(int y=0;y<=48;y++)for(int x=0;x<=96;x++)
            {
                verts.Add(Coordinate(y/48f*180-90,x/96f*360-180));uvs.Add(new Vector2(x/96f,y/48f));
                // Row stride is 97, so i-98, i-1 and i-97 are the above-left, left and above
                // vertices of the quad closed at i.
                if(x>0&&y>0){int i=y*97+x;tris.AddRange(new[]{i-98,i-1,i,i-98,i,i-97});}
            }
            var mesh=new Mesh();mesh.SetVertices(verts);mesh.SetUVs(0,uvs);mesh.SetTriangles(tris,0);mesh.RecalculateNormals();
            sphere.GetComponent<MeshFilter>().sharedMesh=mesh;
            material=new Material(Shader.Find("Standard"));material.mainTexture=earth;material.SetFloat("_Glossiness",.38f);
            material.EnableKeyword("_EMISSION");material.SetTexture("_EmissionMap",earth);material.SetColor("_EmissionColor",new Color(.55f,.7f,.75f));
            sphere.GetComponent<Renderer>().sharedMaterial=material;
            cam=new GameObject("Globe camera").AddComponent<Camera>();cam.transform.SetParent(stage.transform,false);
            // Looking along -z from z=3, the camera sees the z>=0 hemisphere with world -x as its
            // right, hence the (-x,-y) screen offsets. Size 1.14 makes the unit sphere span 1/1.14
            // of the image.
            cam.transform.localPosition=new Vector3(0,0,3);cam.transform.localRotation=Quaternion.Euler(0,180,0);cam.orthographic=true;
            cam.orthographicSize=1.14f;cam.aspect=1;cam.cullingMask=1<<14;cam.clearFlags=CameraClearFlags.SolidColor;
            // Disabled so it renders only on the explicit Render calls during Repaint.
            cam.backgroundColor=Color.clear;cam.enabled=false;
            image=new RenderTexture(700,700,24,RenderTextureFormat.ARGB32){antiAliasing=2};cam.targetTexture=image;
            Light light=new GameObject("Globe light").AddComponent<Light>();light.transform.SetParent(stage.transform,false);
            light.type=LightType.Directional;light.transform.localRotation=Quaternion.Euler(25,210,0);light.intensity=1.2f;light.cullingMask=1<<14;
        }
        public int Draw(RRGame game, Rect r, int[] schedule, int race)
        {
            // Race is clamped to the last entry, and a new destination there seeds yaw from its
            // longitude and pitch from its latitude.
            Prepare();int index=Mathf.Min(race,schedule.Length-1);
            if(current!=schedule[index]){
                current=schedule[index];
                GlobeDestination d=System.Array.Find(land.destinations,p=>p.id==current);
                if(d!=null){yaw=d.lon;pitch=d.lat;}
            }
            Event e=Event.current;int used=-1;sphere.localRotation=Quaternion.Euler(pitch,yaw,0);
            if(e.type==EventType.Repaint){cam.Render();GUI.DrawTexture(r,image,ScaleMode.ScaleToFit,true);}
            float diameter=Mathf.Min(r.width,r.height);Rect circle=new Rect(r.center.x-diameter/2,r.center.y-diameter/2,diameter,diameter);
            // Markers come four at a time from the block holding index, capped at the fourth
            // block: index 9 shows entries 8 to 11, and index 20 shows 12 to 15. A click within 22
            // pixels returns that id, otherwise -1.
            int limit=Mathf.Min(3,index/4);
            for(int i=limit*4;i<System.Math.Min(limit*4+4,schedule.Length);i++)
            {
                GlobeDestination d=System.Array.Find(land.destinations,x=>x.id==schedule[i]);if(d==null)continue;
                Vector3 w=Quaternion.Euler(pitch,yaw,0)*Coordinate(d.lat,d.lon);if(w.z<0)continue;
                Vector2 p=circle.center+new Vector2(-w.x,-w.y)*diameter/(1.14f*2);
                Color c=i<race?new Color(.35f,.7f,.7f):i==index?Color.white:new Color(1,.7f,.15f);
                game.Rect(new Rect(p.x-7,p.y-7,14,14),c);game.Text(new Rect(p.x+10,p.y-20,80,30),(i+1).ToString(),20,c,false);
                if(e.type==EventType.MouseDown&&e.button==0&&Vector2.Distance(e.mousePosition,p)<22){used=schedule[i];e.Use();}
            }
            // A marker click has already used the event, so it does not also start a drag.
            if(e.type==EventType.MouseDown&&e.button==0&&r.Contains(e.mousePosition)){dragging=true;e.Use();}
            if(e.type==EventType.MouseUp)dragging=false;
            if(e.type==EventType.MouseDrag&&dragging){yaw-=e.delta.x*.35f;pitch=Mathf.Clamp(pitch+e.delta.y*.35f,-85,85);e.Use();}
            return used;
        }
        public bool Pick(RRGame game, Rect r, ref float latitude, ref float longitude)
        {
            Prepare();
            // -999 marks pick mode: the first Pick after Draw seeds the view from the given
            // coordinates, and Draw reseeds on its next call.
            if(current!=-999){current=-999;yaw=longitude;pitch=latitude;}
            Event e=Event.current;float diameter=Mathf.Min(r.width,r.height);
            Rect circle=new Rect(r.center.x-diameter/2,r.center.y-diameter/2,diameter,diameter);bool changed=false;
            if(e.type==EventType.MouseDown&&e.button==1&&circle.Contains(e.mousePosition)){dragging=true;e.Use();}
            if(e.type==EventType.MouseUp&&e.button==1)dragging=false;
            if(e.type==EventType.MouseDrag&&dragging){yaw-=e.delta.x*.35f;pitch=Mathf.Clamp(pitch+e.delta.y*.35f,-89,89);e.Use();}
            Quaternion rotation=Quaternion.Euler(pitch,yaw,0);sphere.localRotation=rotation;
            if(e.type==EventType.MouseDown&&e.button==0&&circle.Contains(e.mousePosition))
            {
                // Scales to view units where the sphere has radius 1: in a 456 pixel circle, 100
                // pixels right of centre gives 0.5. Clicks outside the disk are ignored.
                Vector2 local=(e.mousePosition-circle.center)*(1.14f*2)/diameter;
                if(local.sqrMagnitude<=1)
                {
                    // Undoing the rotation of the front-facing surface point yields the unrotated
                    // point, whose angles invert Coordinate.
                    Vector3 surface=Quaternion.Inverse(rotation)*new Vector3(-local.x,-local.y,Mathf.Sqrt(1-local.sqrMagnitude));
                    latitude=Mathf.Asin(Mathf.Clamp(surface.y,-1,1))*Mathf.Rad2Deg;
                    longitude=Mathf.Atan2(-surface.x,surface.z)*Mathf.Rad2Deg;changed=true;e.Use();
                }
            }
            if(e.type==EventType.Repaint){cam.Render();GUI.DrawTexture(circle,image,ScaleMode.ScaleToFit,true);}
            // Computed after the click so the marker shows this event's update.
            Vector3 place=rotation*Coordinate(latitude,longitude);
            if(place.z>=0)
            {
                Vector2 p=circle.center+new Vector2(-place.x,-place.y)*diameter/(1.14f*2);
                game.Rect(new Rect(p.x-8,p.y-8,16,16),Color.white);game.Rect(new Rect(p.x-5,p.y-5,10,10),Color.cyan);
            }
            game.Text(new Rect(r.x,r.yMax-20,r.width,35),"Click to place · right-drag to rotate",18,null,true);
            return changed;
        }
        void OnDestroy()
        {
            // Destroying the stage also removes the sphere, camera and light parented under it.
            if(image){image.Release();Destroy(image);}
            if(earth)Destroy(earth);if(material)Destroy(material);if(stage)Destroy(stage);
        }
    }
}
