/*
 * Builds and paints the racing card visuals. RRCardBody.Fit builds one chamfered card mesh on
 * first use, gives it to a renderer's MeshFilter and adds a textured quad as the card back.
 * RRCardPainter draws card faces with Unity's immediate-mode GUI, so its drawing methods only
 * render when called during OnGUI. It creates its frame and rounded-box textures once and caches
 * obstacle art as it loads. Title and Effect turn a CardDef into short label text, and Draw lays
 * the full card out in a 118×190 design space scaled to the target rect.
 */
using UnityEngine;
using System.Collections.Generic;
namespace ZenneVik.RogueRacing
{
public static class RRCardBody
{
    /// <summary>
    /// Built on the first Fit call and then shared by every card renderer.
    /// </summary>
    private static Mesh mesh;
    public static void Fit(Renderer renderer)
    {
        if(mesh==null)
        {
            // Octagonal outline: a 0.92 by 0.84 rectangle with 0.06 chamfers cut from its corners.
            Vector2[] corners={new Vector2(-.4f,-.42f),new Vector2(.4f,-.42f),new Vector2(.46f,-.36f),
                new Vector2(.46f,.36f),new Vector2(.4f,.42f),new Vector2(-.4f,.42f),new Vector2(-.46f,.36f),new Vector2(-.46f,-.36f)};
            List<Vector3> vertices=new List<Vector3>();List<int> triangles=new List<int>();
            // Three rings of eight vertices, each at index ring*8+corner: back z=-.5 at 96% size,
            // middle z=0 at full size, front z=.5 at 96%, so the sides bulge slightly.
            for(int ring=0;ring<3;ring++)foreach(Vector2 c in corners)
            {
                float scale=ring==1?1f:.96f;float z=ring==0?-.5f:ring==1?0:.5f;
                vertices.Add(new Vector3(c.x*scale,c.y*scale,z));
            }
            // Each band joins one ring to the next with two triangles per side, and (i+1)%8 wraps
            // the last corner back to the first.
            for(int band=0;band<2;band++)for(int i=0;i<8;i++)
            {
                int a=band*8+i,b=band*8+(i+1)%8;
                triangles.AddRange(new[]{a,b,a+8,b,b+8,a+8});
            }
            // Fans cap the two end rings from vertices 0 and 16 with opposite winding, so both
            // faces point outward; i=1..6 gives six triangles per octagon, the first front one
            // being 0,2,1.
            for(int i=1;i<7;i++)triangles.AddRange(new[]{0,i+1,i,16,16+i,17+i});
            // Caps share vertices with the sides, so RecalculateNormals smooths shading across the
            // chamfer edges.
            mesh=new Mesh{name="Chamfered hybrid card body"};mesh.SetVertices(vertices);mesh.SetTriangles(triangles,0);mesh.RecalculateNormals();mesh.RecalculateBounds();
        }
        renderer.GetComponent<MeshFilter>().sharedMesh=mesh;
        // Each call adds another back quad as a child of the renderer, and its collider is removed
        // so it cannot catch clicks.
        GameObject back=GameObject.CreatePrimitive(PrimitiveType.Quad);back.name="Carbon card back";Object.Destroy(back.GetComponent<Collider>());back.transform.SetParent(renderer.transform,false);
        // Sits just beyond the z=.5 face, turned 180° to face outward and sized to the full
        // outline of 0.92 by 0.84.
        back.transform.localPosition=new Vector3(0,0,.51f);back.transform.localRotation=Quaternion.Euler(0,180,0);back.transform.localScale=new Vector3(.92f,.84f,1);
        back.GetComponent<Renderer>().sharedMaterial=new Material(Shader.Find("Sprites/Default")){mainTexture=Resources.Load<Texture2D>("UI/card-carbon-back")};
    }
}
public sealed class RRCardPainter
{
    public static readonly RRCardPainter Shared=new RRCardPainter();
    /// <summary>
    /// Stores null when no art is found, so a missing texture is looked up only once.
    /// </summary>
    private readonly Dictionary<string,Texture2D> obstacleArt=new Dictionary<string,Texture2D>();
    private readonly Color cyan=new Color(.20f,.83f,1f),lime=new Color(.70f,1f,.08f);
    private void Solid(Rect r,Color c){Color old=GUI.color;GUI.color=c;GUI.DrawTexture(r,Texture2D.whiteTexture);GUI.color=old;}
    private Texture2D metalFrame;
    private void MetalFrame(Rect r)
    {
        if(metalFrame==null)
        {
            // Pixels map into a 64×64 shape space (x*.5, y*.25), so the rounded corners stay round
            // when the 1:2 texture fills a tall card rect.
            metalFrame=new Texture2D(128,256,TextureFormat.RGBA32,false){wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear};
            for(int y=0;y<256;y++)for(int x=0;x<128;x++)
            {
                float dx=Mathf.Max(0,Mathf.Abs((x+.5f)*.5f-32f)-22);
                float dy=Mathf.Max(0,Mathf.Abs((y+.5f)*.25f-32f)-22);
                // Alpha fades over the last unit of a radius-10 corner; at x=127, dy=0:
                // 63.75-32-22=9.75, giving alpha .25.
                float a=Mathf.Clamp01(10-Mathf.Sqrt(dx*dx+dy*dy));
                // Faint horizontal banding that varies with y gives a brushed-metal look.
                float brush=.68f+.035f*Mathf.Sin(y*1.45f);
                metalFrame.SetPixel(x,y,new Color(brush,brush+.05f,brush+.06f,a));
            }
            // Uploads once and drops the CPU-side copy, so the pixels can't be rewritten later.
            metalFrame.Apply(false,true);
        }
        Color old=GUI.color;GUI.color=Color.white;GUI.DrawTexture(r,metalFrame);GUI.color=old;
    }
    private Texture2D roundBox;
    private void Round(Rect r,Color c)
    {
        if(roundBox==null)
        {
            roundBox=new Texture2D(64,64,TextureFormat.RGBA32,false);
            for(int y=0;y<64;y++)for(int x=0;x<64;x++)
            {
                // Same rounded shape in plain white, so GUI.color alone sets its tint.
                float dx=Mathf.Max(0,Mathf.Abs(x-31.5f)-22),dy=Mathf.Max(0,Mathf.Abs(y-31.5f)-22);
                roundBox.SetPixel(x,y,new Color(1,1,1,Mathf.Clamp01(10-Mathf.Sqrt(dx*dx+dy*dy))));
            }
            roundBox.Apply();
        }
        Color old=GUI.color;GUI.color=c;GUI.DrawTexture(r,roundBox);GUI.color=old;
    }
    private void Txt(Rect r,string v,int size,Color color)
    {
        GUIStyle sty=new GUIStyle(GUI.skin.label){fontSize=size,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter,wordWrap=false,padding=new RectOffset(0,0,0,0),normal={textColor=color}};
        while(sty.fontSize>9&&(sty.CalcSize(new GUIContent(v)).x>r.width||sty.CalcSize(new GUIContent(v)).y>r.height))sty.fontSize--;
        GUI.Label(r,v,sty);
    }
    private void Stroke(Vector2 a,Vector2 b,Color color,float width=3)
    {
        Matrix4x4 old=GUI.matrix;Vector2 d=b-a;
        // Rotates the GUI around a so that a bar drawn along local x, centred on the line, joins a
        // to b.
        GUI.matrix=old*Matrix4x4.TRS(a,Quaternion.Euler(0,0,Mathf.Atan2(d.y,d.x)*Mathf.Rad2Deg),Vector3.one);
        Solid(new Rect(0,-width/2,d.magnitude,width),color);GUI.matrix=old;
    }
    private void Battery(Rect r,Color color)
    {
        // The border t is at least 2 px: outer fill, dark inset, terminal nub on the right and a
        // charge bar at 18% width.
        float t=Mathf.Max(2,r.height*.14f);Round(r,color);Round(new Rect(r.x+t,r.y+t,r.width-t*2,r.height-t*2),new Color(.015f,.025f,.03f));
        Solid(new Rect(r.xMax,r.y+r.height*.30f,t,r.height*.40f),color);Solid(new Rect(r.x+t*2,r.y+t*2,r.width*.18f,r.height-t*4),color);
    }
    private Texture2D illustratedIcons;
    private void ArtIcon(int index,Rect r)
    {
        // A failed load is not remembered, so it is retried on every call, and nothing is drawn
        // until it succeeds.
        if(illustratedIcons==null)illustratedIcons=Resources.Load<Texture2D>("UI/illustrated-racing-icons");
        if(illustratedIcons==null)return;
        // Pixel column bounds of nine icons side by side in the atlas; index must be 0–8.
        float[] left={2,250,483,704,924,1140,1364,1630,1823},right={249,482,703,923,1139,1363,1629,1822,2047};
        Rect uv=new Rect(left[index]/2048,648f/2049f,(right[index]-left[index])/2048,771f/2049f);
        // The aspect ratio comes from atlas pixels, so the icon fits r undistorted and centred; at
        // aspect .5 in 94×58, fitW=29 and fitH=58.
        float sourceAspect=uv.width*illustratedIcons.width/(uv.height*illustratedIcons.height);
        float fitW=Mathf.Min(r.width,r.height*sourceAspect),fitH=fitW/sourceAspect;
        Rect fit=new Rect(r.center.x-fitW/2,r.center.y-fitH/2,fitW,fitH);
        Color old=GUI.color;GUI.color=Color.white;GUI.DrawTextureWithTexCoords(fit,illustratedIcons,uv,true);GUI.color=old;
    }
    private void Glyph(CardDef c,Rect r,Color color)
    {
        if(RRObstacles.Is(c.name)){HazardGlyph(c,r);return;}ArtIcon(IconIndex(c),r);
    }
    public void HazardGlyph(CardDef c,Rect r)
    {
        // Maps normalised 0–1 coordinates into r.
        Vector2 P(float x,float y)=>new Vector2(r.x+x*r.width,r.y+y*r.height);
        if(!obstacleArt.TryGetValue(c.art,out Texture2D art)){art=Resources.Load<Texture2D>("UI/ObstacleArt/"+c.art);obstacleArt[c.art]=art;}
        if(art!=null){Color old2=GUI.color;GUI.color=Color.white;GUI.DrawTexture(r,art,ScaleMode.ScaleToFit,true);GUI.color=old2;return;}
        // Fallback when no art loads: an amber warning triangle with strokes about 3.5% of the
        // width, then a mark chosen by art.
        Color amber=RRObstacles.Amber;float w=Mathf.Max(2,r.width*.035f);
        Stroke(P(.5f,.04f),P(.95f,.92f),amber,w);Stroke(P(.95f,.92f),P(.05f,.92f),amber,w);Stroke(P(.05f,.92f),P(.5f,.04f),amber,w);
        if(c.art=="debris")foreach(Vector2 p in new[]{new Vector2(.34f,.71f),new Vector2(.53f,.58f),new Vector2(.68f,.77f)}){Stroke(P(p.x-.065f,p.y),P(p.x,p.y-.1f),amber,w);Stroke(P(p.x,p.y-.1f),P(p.x+.065f,p.y+.03f),amber,w);Stroke(P(p.x+.065f,p.y+.03f),P(p.x-.065f,p.y),amber,w);}
        else if(c.art=="oil"){Stroke(P(.5f,.36f),P(.34f,.69f),amber,w);Stroke(P(.5f,.36f),P(.66f,.69f),amber,w);Stroke(P(.34f,.69f),P(.39f,.82f),amber,w);Stroke(P(.39f,.82f),P(.61f,.82f),amber,w);Stroke(P(.61f,.82f),P(.66f,.69f),amber,w);}
        else{Stroke(P(.49f,.39f),P(.49f,.77f),amber,w*1.5f);Round(new Rect(r.x+r.width*.41f,r.y+r.height*.71f,r.width*.16f,r.height*.15f),amber);for(int i=0;i<3;i++)Stroke(P(.56f,.43f+i*.11f),P(.64f,.43f+i*.11f),amber,w*.7f);}
    }
    public static int IconIndex(CardDef c)
    {
        // Order decides ties: the Braking category wins over any art, then battery, grip and fuel
        // art, then the name Boost, and otherwise the sign of speed.
        if(c.Category=="Braking")return 1;
        if(c.art=="battery")return 4;if(c.art=="grip")return 3;if(c.art=="fuel")return 5;if(c.name=="Boost")return 2;return c.speed>0?0:6;
    }
    private static bool BasicSpeed(CardDef c,string family)=>
        c.name==family+" 20"||c.name==family+" 40"||c.name==family+" 60"||c.name==family+" 20 +";
    private static string TwoLineTitle(string name)
    {
        // Names with fewer than three words put one word per line, such as "BRAKE\nHARVEST".
        string[] words=name.ToUpperInvariant().Split(' ');
        if(words.Length<3)return string.Join("\n",words);
        int break_=1;int best=int.MaxValue;
        // Picks the break that makes the longer line shortest; for "A BB CCC" that is "A BB"/"CCC"
        // (score 4 against 6), and ties keep the earlier break.
        for(int i=1;i<words.Length;i++)
        {
            string a=string.Join(" ",words,0,i),b=string.Join(" ",words,i,words.Length-i);
            int score=System.Math.Max(a.Length,b.Length);if(score<best){best=score;break_=i;}
        }
        return string.Join(" ",words,0,break_)+"\n"+string.Join(" ",words,break_,words.Length-break_);
    }
    public static string Title(CardDef c)
    {
        // Tuned variants take their base card's title; Draw adds the " +" marker.
        if(RRCardUpgrades.IsTuned(c.name))return Title(Catalog.Card(RRCardUpgrades.BaseName(c.name)));
        if(BasicSpeed(c,"Accelerate"))return "ACCEL";
        if(BasicSpeed(c,"Brake"))return "BRAKE";
        if(c.name=="Charge"||c.name=="Charge 1")return "CHARGE";
        return c.name=="Oil on the Line"?"OIL ON\nTHE LINE":TwoLineTitle(c.name);
    }
    public static string Effect(CardDef c)
    {
        if(RRCardUpgrades.IsEndurance(c.name))return Effect(Catalog.Card(RRCardUpgrades.BaseName(c.name)));
        if(c.name=="Grip +")return "+30% GRIP";
        if(c.name=="Brake Harvest")return "−60 km/h\n+2 BAT";
        if(c.name=="Charge")return "+3 BAT";if(c.name=="Charge 1")return "+1 BAT";if(c.name=="Grip")return "+20% GRIP";if(c.name=="Fuel")return "+750 FUEL";
        // Cards that draw extra cards show e.g. "NEXT +2".
        if(c.draw>0)return "NEXT +"+c.draw;
        // Basic speed cards show signed speed: 40 becomes "+40 km/h" and -40 stays "-40 km/h".
        if((BasicSpeed(c,"Accelerate")||BasicSpeed(c,"Brake"))&&c.speed!=0)return(c.speed>0?"+":"")+c.speed+" km/h";
        // Uses lines when present, else the description, and turns each " / " into a line break.
        return string.Join("\n",c.lines??new[]{c.description}).Replace(" / ","\n");
    }
    public void DrawSummary(Rect r,CardDef c,int order)
    {
        // Two rounded boxes one pixel apart form a thin border. Title and effect are flattened
        // onto single lines, with effect lines joined by " · ".
        Round(r,new Color(.30f,.45f,.49f));Round(new Rect(r.x+1,r.y+1,r.width-2,r.height-2),new Color(.015f,.035f,.045f));
        Glyph(c,new Rect(r.x+15,r.y+12,48,45),Color.white);
        Txt(new Rect(r.x+3,r.y+1,22,22),order.ToString(),14,cyan);
        Txt(new Rect(r.x+70,r.y+8,r.width-78,23),Title(c).Replace("\n"," "),16,Color.white);
        Txt(new Rect(r.x+70,r.y+34,r.width-78,28),Effect(c).Replace("\n"," · "),16,c.speed<0?new Color(1,.24f,.25f):c.art=="battery"?lime:cyan);
    }
    public void Draw(Rect rect,CardDef c,bool raised,bool locked)
    {
        // A 236×380 rect gives sx=sy=2, so R(12,50,94,58) lands at offset (24,100) with size
        // 188×116.
        float sx=rect.width/118,sy=rect.height/190;
        Rect R(float x,float y,float w,float h)=>new Rect(rect.x+x*sx,rect.y+y*sy,w*sx,h*sy);
        void TextAt(float x,float y,float w,float h,string text,int size,Color ink)
        {
            // Font size scales by the smaller axis and never drops below 8.
            Txt(R(x,y,w,h),text,Mathf.Max(8,Mathf.RoundToInt(size*Mathf.Min(sx,sy))),ink);
        }
        void Edge(float x,float y,float w,float h,Color ink)
        {
            Solid(R(x,y,w,h),ink);
        }
        Round(R(0,0,118,190),new Color(.12f,.17f,.19f));
        MetalFrame(R(1,1,116,188));
        // && binds tighter than ||, so stint data is consulted only while the stint preview is
        // enabled.
        bool oncePerRace=c.raceLimited||RRStintPreview.Enabled&&RRStintCards.OncePerRace(c.name);
        // The gold fill is later covered by the 3-unit inset, leaving a 2-unit gold rim.
        if(oncePerRace)Round(R(1,1,116,188),new Color(.95f,.69f,.22f));
        Round(R(3,3,112,184),new Color(.025f,.055f,.065f));Round(R(5,5,108,180),new Color(.012f,.026f,.035f));
        bool obstacle=RRObstacles.Is(c.name);
        Color ink=obstacle?RRObstacles.Amber:cyan;
        if(obstacle){Edge(7,39,2,123,ink);Edge(109,39,2,123,ink);}
        Color effect=obstacle?RRObstacles.Amber:c.speed<0?new Color(1,.24f,.25f):c.art=="battery"?lime:cyan;
        // The card's own maxUses wins; otherwise non-obstacle cards in stint preview use the stint
        // maximum and show every pip as available.
        int maxUses=c.maxUses>0?c.maxUses:RRStintPreview.Enabled&&!obstacle?RRStintCards.Maximum(c.name):0;
        int available=c.maxUses>0?c.availableUses:maxUses;
        if(maxUses>0)for(int i=0;i<maxUses;i++)
        {
            // Pips are 7 wide on a 10 pitch, centred on x=59; for maxUses=3 they start at 45.5,
            // 55.5 and 65.5.
            float x=59-(maxUses*10-3)*.5f+i*10;
            Round(R(x,8,7,7),new Color(.50f,.58f,.60f));
            Round(R(x+1,9,5,5),i<available?(oncePerRace?new Color(1,.75f,.26f):cyan):new Color(.035f,.045f,.05f));
        }
        string useLabel=c.useLabel;
        if(string.IsNullOrEmpty(useLabel)&&RRStintPreview.Enabled&&!obstacle)
        {
            useLabel=oncePerRace?"1 / RACE":RRStintCards.Maximum(c.name)+" USES / STINT";
        }
        // With pips shown, the title moves down and its box shrinks.
        TextAt(12,maxUses>0?21:13,94,maxUses>0?26:32,Title(c)+(RRCardUpgrades.IsTuned(c.name)?" +":""),20,Color.white);
        Glyph(c,R(12,50,94,58),effect);
        // Brake Harvest gets its two effect lines coloured separately.
        if(c.name=="Brake Harvest")
        {
            TextAt(12,110,94,18,"−60 km/h",18,effect);
            TextAt(12,129,94,17,"+2 BAT",16,lime);
        }
        else TextAt(12,112,94,36,Effect(c),20,effect);
        // Obstacles show MUST PLAY, zero-cost cards show FREE, and others show the battery icon
        // with the cost in lime.
        if(obstacle)TextAt(9,152,100,24,"MUST PLAY",13,RRObstacles.Amber);
        else if(c.cost==0)TextAt(10,150,98,24,"FREE",17,Color.white);
        else{ArtIcon(4,R(32,151,23,25));TextAt(62,150,30,26,c.cost.ToString(),18,lime);}
        // Raised cards show play requirements.
        if(raised)
        {
            string need=c.name=="Calculated Risk"?"NEEDS 40% GRIP":c.name=="Regenerative Braking"?"NEEDS 60 km/h":c.name=="Charge"?"AFTER COST":"";
            if(need!="")TextAt(6,143,106,12,need,10,Color.white);
            if(c.name=="Brake Harvest"&&!locked)TextAt(6,175,106,12,"NEEDS 80 km/h",10,Color.white);
        }
        // When the card is locked, the use label becomes a yellow KEEP that keeps any
        // once-per-race note.
        if(!string.IsNullOrEmpty(useLabel))
            TextAt(6,175,106,12,locked?(oncePerRace?"KEEP · 1 / RACE":"KEEP"):useLabel,10,
                locked?Color.yellow:oncePerRace?new Color(1,.76f,.30f):new Color(.68f,.80f,.83f));
        else if(locked)TextAt(15,175,88,12,"KEEP",10,Color.yellow);
    }
    /// <summary>
    /// Semi-transparent dark rounded overlay.
    /// </summary>
    public void Dim(Rect r)=>Round(r,new Color(.02f,.035f,.04f,.55f));
}
}
