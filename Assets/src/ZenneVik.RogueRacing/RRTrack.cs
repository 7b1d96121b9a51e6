/*
 * Turns a hex-piece circuit draft into a drivable track definition. Compile puts the pieces in
 * driving order, joins their paths into one closed polyline, and resamples and smooths it into the
 * guide line. DistAt and OffsetAt then turn raw path distances into metres from the start line.
 * The per-piece distance ranges are grouped into corners with entry, apex and exit gates. Profile
 * then sets widths, curvatures and corner limits, and ValidateRoad rejects overlapping road or
 * spots where the reference car does not fit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
public static class RRTrackGenerator {
    public const int Revision = 1;
    /// <summary>
    /// Metres per world unit: √3·6 world units measure 30 m, so one unit is about 2.89 m.
    /// </summary>
    public static readonly float MetresPerWorld = 30f / (Mathf.Sqrt(3f) * 6f);
    /// <summary>
    /// Neighbour offsets for the six hex edges; edge e and edge (e+3)%6 point opposite ways, which
    /// Example uses to turn one piece's exit into the next piece's entry.
    /// </summary>
    static readonly Vector2Int[] Directions = new Vector2Int[] { new(1,0), new(0,1), new(-1,1), new(-1,0), new(0,-1), new(1,-1) };
    public static readonly string[] Names = { "Open bends", "Extended loop", "Tightening return", "Hairpin", "Linked chicane" };
    public static readonly string[] Descriptions = { "Two straights separate each broad bend.", "Single straights link three apex zones into one sweeping return.", "A broad bend feeds a tighter section; its lower limit remains visible.", "Three matching bends form one sustained 180-degree arc.", "Left, right, left stays one complex, with a check at each lobe." };
    /// <summary>
    /// Each character is one piece: S is kind 0, L is -1, R is 1 and l is -2, and any other letter
    /// becomes kind 2. Names and Descriptions share these indices.
    /// </summary>
    static readonly string[] Motifs = { "SSSSSLSSLSSL", "SSSSSLSLSL", "SSSSSLl", "SSSSSLLL", "SSSSSLrLSSSLLL" };

    public static HexDraft Example(int index) {
        var d = new HexDraft { name = Names[index], laps = 2 };
        int x = -2, y = 0, e = 3;
        // The motif is walked twice, starting in cell (-2,0) and entering through edge 3.
        foreach (char c in Motifs[index] + Motifs[index]) {
            int k = c == 'S' ? 0 : c == 'l' ? -2 : c == 'R' ? 1 : c == 'L' ? -1 : 2;
            // The exit edge picks the next cell, and the next entry is the opposite edge of that
            // cell, so the pieces join edge to edge.
            var p = RRHexEditor.Piece(x,y,k,e); d.pieces.Add(p); x += Directions[p.exit].x; y += Directions[p.exit].y; e = (p.exit+3)%6;
        }
        return d;
    }
    /// <summary>
    /// Starts from the first stored piece and steps with RRCrossovers.Next once per piece; any
    /// validation result not starting with CONNECTED is thrown as the message.
    /// </summary>
    static List<HexPiece> Ordered(HexDraft draft) {
        string valid = RRHexEditor.Validate(draft);
        if (!valid.StartsWith("CONNECTED")) throw new InvalidOperationException(valid);
        var cur = draft.pieces[0]; var o = new List<HexPiece>();
        for (int i = 0; i < draft.pieces.Count; i++) { o.Add(cur); cur = RRCrossovers.Next(draft, cur, false); }
        return o;
    }
    static Vector3 Interpolate(List<Vector3> points, List<float> lengths, float at) {
        // A miss returns the complement of the insertion index, and the clamp keeps j-1 valid at
        // both ends. Example: lengths 0, 2, 5 and at = 3 give j = 2 and a blend one third of the
        // way from point 1 to point 2.
        int j = lengths.BinarySearch(at); if (j < 0) j = ~j;
        j = Mathf.Clamp(j, 1, points.Count - 1);
        return Vector3.Lerp(points[j - 1], points[j], Mathf.InverseLerp(lengths[j - 1], lengths[j], at));
    }
    sealed class PieceRange { public int kind; public float start, end; }
    /// <summary>
    /// Signed curvature of the circle through three points flattened to the ground: three points on
    /// a circle of radius 4 give magnitude 0.25. The sign follows turn direction, and the 1e-6
    /// floor avoids division by zero for repeated points.
    /// </summary>
    static float Curvature(Vector3 a, Vector3 b, Vector3 c) { a.y = b.y = c.y = 0; float ab = Vector3.Distance(a,b), bc = Vector3.Distance(b,c), ca = Vector3.Distance(a,c); float cross = Vector3.Cross(b-a,c-a).y; return 2f*cross/Mathf.Max(1e-6f,ab*bc*ca); }

    public static RRTrackGeneration Compile(HexDraft draft) {
        // With stint preview on, everything below works on the draft returned by
        // RRTrackFlow.CopyOriented.
        if (RRStintPreview.Enabled) draft = RRTrackFlow.CopyOriented(draft);
        var ordered = Ordered(draft); var raw = new List<Vector3>(); var dist = new List<float>(); var ranges = new List<PieceRange>(); float total = 0;
        foreach (var p in ordered) {
            float pieceStart = total;
            var path = RRCrossovers.Path(draft, p);
            // Points within 1e-4 of the previous one, such as the shared point where two pieces
            // meet, are dropped so the distances keep rising for the binary search in Interpolate.
            foreach (var q in path) { if (raw.Count>0) { float d = Vector3.Distance(raw[^1],q); if (d<1e-4f) continue; total += d; } raw.Add(q); dist.Add(total); }
            ranges.Add(new PieceRange { kind=p.kind, start=pieceStart,end=total });
        }
        // The polyline must close because the sampling and smoothing below wrap indices around the
        // loop.
        if (Vector3.Distance(raw[0],raw[^1])>0.01f) throw new InvalidOperationException("Road endpoints do not meet.");
        // At least 256 samples, about one per 0.3 units; sample i sits at i·total/n, so the
        // closing point is not repeated.
        int n = Mathf.Max(256,Mathf.CeilToInt(total/.3f)); var samp = new Vector3[n];
        for (int i=0;i<n;i++) samp[i] = Interpolate(raw,dist,i*total/n);
        var centre = (Vector3[])samp.Clone(); int rad = Mathf.Max(2,Mathf.RoundToInt(2.4f/(total/n)));
        var task = new Vector3[n];
        // Three passes of a wrapped Gaussian average, whose weight falls to about 0.08 at the
        // window edge. Each result is measured from the original sample and capped at 0.65 units,
        // so repeated passes cannot drift further.
        for (int pass=0;pass<3;pass++) { for(int i=0;i<n;i++){ Vector3 s=Vector3.zero; float wt=0; for(int k=-rad;k<=rad;k++){ float ww=Mathf.Exp(-2.5f*k*k/(rad*rad)); s += centre[(i+k+n)%n]*ww; wt+=ww; } task[i]=samp[i]+Vector3.ClampMagnitude(s/wt-samp[i],.65f);} var tmp=centre; centre=task; task=tmp; }
        var guide = new Vector3[n+1]; var accum = new float[n+1]; float maxShift=0;
        // guide repeats the first sample at index n to close the loop; accum holds the smoothed
        // arc length.
        for (int i=0;i<=n;i++) { guide[i]=centre[i%n]; if(i>0) accum[i]=accum[i-1]+Vector3.Distance(guide[i],guide[i-1]); if(i<n) maxShift=Mathf.Max(maxShift,Vector3.Distance(samp[i],centre[i])); }
        float length=accum[n];
        // Raw distance becomes a fractional sample index whose accum values are blended. Example:
        // with total 100 and n 400, raw 50 lands on sample 200.
        float DistAt(float old){ float u = Mathf.Repeat(old,total)/total*n; int i=Mathf.FloorToInt(u); return Mathf.Lerp(accum[i],accum[i+1],u-i)*MetresPerWorld; }
        // The start line sits √3·6·2.5 raw units along the path, which the scale above makes 75 m
        // before smoothing.
        float start = DistAt(Mathf.Sqrt(3f)*6f*2.5f);
        // lap is in metres, while length, points and lengths stay in world units.
        var t = new TrackDef { elevatedCrossings = RRCrossovers.Count(draft)>0, hillCrossings=draft.pieces.Any(p=>p.hillCrossing), id=-130,pitSide=-1,name=draft.name,region=string.IsNullOrWhiteSpace(draft.country)?"Private circuit":draft.country, city=draft.city,country=draft.country,latitude=draft.latitude,longitude=draft.longitude, panoramaTrackId=draft.panoramaTrackId, laps=Mathf.Clamp(draft.laps,1,10),length=length,lap=length*MetresPerWorld,startOffset=length-start/MetresPerWorld, points=guide,lengths=accum,roadHalfWidth=1.75f };
        float OffsetAt(float old) => Mathf.Repeat(DistAt(old)-start,t.lap);
        t.finish=t.lap*t.laps; t.pitEntryOffset=t.pitExitOffset=RRHexEditor.StartPitSpan*MetresPerWorld;
        // Each overpass piece is paired with the first other piece in its cell, and both heights
        // are placed at the pieces' midpoints.
        t.crossingLayouts = ordered.Where(p=>p.overpass).Select(p=>{ int oi=ordered.IndexOf(p), under=ordered.FindIndex(q=>!ReferenceEquals(q,p)&&RRCrossovers.SameCell(p,q)); return new RRCrossingLayout{upper=OffsetAt((ranges[oi].start+ranges[oi].end)*.5f),lower=OffsetAt((ranges[under].start+ranges[under].end)*.5f), hill=p.hillCrossing}; }).ToArray();

        // first marks a straight followed by another straight; starting the walk there keeps a
        // corner from splitting across the array's wrap.
        int first=ranges.FindIndex(p=>p.kind==0 && ranges[(ranges.IndexOf(p)+1)%ranges.Count].kind==0);
        var sequences=new List<List<int>>(); var sequence=new List<int>();
        // A straight beside another straight closes the current corner after its trailing
        // straights are trimmed. A lone straight between bends stays inside the corner, and
        // leading lone straights are skipped. Example: SSSSSLSLSL yields one corner holding all
        // three Ls, while SSSSSLSSLSSL gives one corner per L.
        for (int j=0;j<ranges.Count;j++){ int i=(Mathf.Max(0,first)+j)%ranges.Count; var p=ranges[i]; bool straightRun=p.kind==0&&(ranges[(i+1)%ranges.Count].kind==0||ranges[(i+ranges.Count-1)%ranges.Count].kind==0); if(straightRun){ if(sequence.Count>0){ while(sequence.Count>0&&ranges[sequence[^1]].kind==0)sequence.RemoveAt(sequence.Count-1); if(sequence.Count>0)sequences.Add(sequence); sequence=new List<int>(); } continue; } if(p.kind==0&&sequence.Count==0)continue; sequence.Add(i); }
        while(sequence.Count>0&&ranges[sequence[^1]].kind==0)sequence.RemoveAt(sequence.Count-1);
        if(sequence.Count>0)sequences.Add(sequence);
        if(sequences.Count==0) throw new InvalidOperationException("The circuit has no bends.");
        var corners=new List<GeneratedCorner>(); var gates=new List<GeneratedGate>();
        foreach (var seq in sequences) {
            var first_piece=ranges[seq[0]]; var last_piece=ranges[seq[^1]];
            float entry = OffsetAt(first_piece.start)-7f; float span=OffsetAt(last_piece.end)+7f;
            // Corners reach 7 m either side of their pieces; with no double straight, the whole
            // circuit becomes one corner just short of a lap.
            float extent=first<0?t.lap-0.01f:Mathf.Repeat(span-entry,t.lap); entry=Mathf.Repeat(entry,t.lap);
            var groups=new List<List<int>>(); var cur=new List<int>(); int sideChanges=0, side=0;
            // Groups split at straights and at changes of turning sign; sideChanges counts sign
            // flips between bends, even across a straight.
            foreach(int i in seq){ var pr=ranges[i]; if(pr.kind==0){ if(cur.Count>0){groups.Add(cur);cur=new List<int>();} continue; } if(side!=0&&Math.Sign(pr.kind)!=side)sideChanges++; side=Math.Sign(pr.kind); if(cur.Count>0&&Math.Sign(ranges[cur[0]].kind)!=side){groups.Add(cur);cur=new List<int>();} cur.Add(i); }
            if(cur.Count>0)groups.Add(cur);
            var apexes=new List<float>();
            // Each apex is the midpoint from the start of the first tightest piece to the end of
            // the last, wrapped by total in case it crosses the path origin. Example: for L then
            // l, the apex is the middle of the l piece.
            foreach(var g in groups){ int severity=g.Max(i=>Math.Abs(ranges[i].kind)); var tight=g.Where(i=>Math.Abs(ranges[i].kind)==severity).ToList(); float ts=ranges[tight[0]].start,te=ranges[tight[^1]].end; float add=Mathf.Repeat(ts+Mathf.Repeat(te-ts,total)*.5f,total); apexes.Add(OffsetAt(add)); }
            int oldGroups=corners.Count;
            // oldGroups is the corner count so far and also serves as this corner's gate group.
            string cornerType = sideChanges>1?"Chicane":sideChanges==1?"S-bend":groups.Count>1?"Linked turn":"Continuous turn";
            corners.Add(new GeneratedCorner { name=cornerType+" "+(oldGroups+1), entry=entry, span=extent, apexes=apexes.ToArray(), reversals=sideChanges });
            // Apex labels are numbered only when a corner has more than one apex.
            gates.Add(new GeneratedGate { group=oldGroups, phase=0, distance=entry, label="ENTRY"}); for(int pi=0;pi<apexes.Count;pi++) gates.Add(new GeneratedGate { group=oldGroups,phase=1,distance=apexes[pi],label=apexes.Count>1?"APEX "+(pi+1):"APEX"}); gates.Add(new GeneratedGate { group=oldGroups,phase=2,distance=Mathf.Repeat(entry+extent,t.lap),label="EXIT"}); }
        t.generatedCorners=corners.ToArray(); t.generatedGates=gates.OrderBy(g=>g.distance).ToArray();
        // Adding start back turns start-line offsets into guide distances; Profile replaces min
        // and max.
        t.corners=corners.Select(c => new CornerDef { name=c.name, entry=Mathf.Repeat(c.entry+start,t.lap), exit=Mathf.Repeat(c.entry+c.span+start,t.lap), min=0, max=240 }).ToArray();
        t.decorations = RRDecorations.Copy(draft.decorations);
        Profile(t,1.75f,true); ValidateRoad(t);
        // An invalid tunnel shape on any hill crossing fails the whole compile.
        foreach(RRCrossingLayout c in t.crossingLayouts.Where(c=>c.hill)) if(!RRHillTunnelShape.FromTrack(t,c).Valid)throw new InvalidOperationException("This hill has too little cover for a tunnel. Move the crossing away from nearby bends or choose a bridge.");
        // Kinds outside -2 to 1 are written as r; maxShift is the largest smoothing displacement
        // in metres.
        return new RRTrackGeneration { track=t, rawPoints=raw.ToArray(), sequence=string.Concat(ordered.Select(p=>p.kind==0?"S":p.kind==-1?"L":p.kind==1?"R":p.kind==-2?"l":"r")), maxShift=maxShift*MetresPerWorld, warnings=new[]{"Local prototype: calibrated limits, not final balance.", "Scenery is a test environment; location submission follows this test."} };
    }
    public static void Profile(TrackDef t,float baseWidth,bool narrow){
        int n=Mathf.CeilToInt(t.lap/1.5f);float[] w=Enumerable.Range(0,n).Select(i=>t.HalfWidth(i*t.lap/n)).ToArray();
        t.generatedWidths=new float[n];t.generatedCentreCurvature=new float[n];
        // Dividing by MetresPerWorld turns curvature per world unit into curvature per metre.
        for(int i=0;i<n;i++){float d=i*t.lap/n;float c=Curvature(t.At(d-2,0),t.At(d,0),t.At(d+2,0))/MetresPerWorld;t.generatedCentreCurvature[i]=c;
        // Width stays at baseWidth below curvature 0.012 and narrows linearly to 1.22 at 0.07, so
        // |c| = 0.041 gives about 1.485 with a base of 1.75; it never rises above w.
        t.generatedWidths[i] = narrow ? Mathf.Min(w[i],Mathf.Lerp(baseWidth,1.22f,Mathf.InverseLerp(0.012f,0.07f,Mathf.Abs(c)))) : baseWidth; }
        for(int pass=0;pass<14;pass++){var a=(float[])t.generatedWidths.Clone();for(int i=0;i<n;i++)t.generatedWidths[i]=(a[(i+n-1)%n]+2*a[i]+a[(i+1)%n])*.25f;}
        const float rollOutZone=58f, rollOutMetres=25f;
        // Within 58 m of position 0 either way, the width returns fully to baseWidth, and this
        // fades over the next 25 m.
        for(int i=0;i<n;i++){float d=i*t.lap/n;float near=Mathf.Min(d,t.lap-d);float gentle=1f-Mathf.SmoothStep(0,1,(near-rollOutZone)/rollOutMetres);t.generatedWidths[i]=Mathf.Lerp(t.generatedWidths[i],baseWidth,gentle);}
        float change=.02f*t.lap/n;
        // Width may fall by at most 0.02 per metre in either direction. Forward then backward
        // sweeps raise samples that drop too fast, and four rounds carry the limit across the
        // wrap.
        for(int pass=0;pass<4;pass++){for(int i=0;i<n;i++)t.generatedWidths[(i+1)%n]=Mathf.Max(t.generatedWidths[(i+1)%n],t.generatedWidths[i]-change);for(int i=n-1;i>=0;i--)t.generatedWidths[i]=Mathf.Max(t.generatedWidths[i],t.generatedWidths[(i+1)%n]-change);}
        if(t.roadWidths==null || t.roadWidths.Length == 0) t.roadWidths=new[]{new RoadWidthSection{start=0,end=t.lap-.01f,halfWidth=baseWidth,taper=1,painted=false}};
        t.generatedCurvature=new float[n];for(int i=0;i<n;i++){float d=i*t.lap/n;t.generatedCurvature[i]=Curvature(t.At(d-2,RRRacingLine.At(t,d-2)),t.At(d,RRRacingLine.At(t,d)),t.At(d+2,RRRacingLine.At(t,d+2)))/MetresPerWorld;}
        t.geometryRules=1;
        // max is the lowest GeneratedLimit sampled every 1.5 m across the span, capped at 240, and
        // min is 65% of it. The indices line up because t.corners is built from generatedCorners.
        for(int ci=0;ci<t.corners.Length;ci++){float sev=240;GeneratedCorner g=t.generatedCorners[ci];for(float d=0;d<=g.span;d+=1.5f)sev=Mathf.Min(sev,t.GeneratedLimit(g.entry+d,60,RRRacingLine.At(t,g.entry+d)));t.corners[ci].max=sev;t.corners[ci].min=sev*.65f;}
    }
    public static void ValidateRoad(TrackDef t){
        const float samples=0.8f; int n=Mathf.CeilToInt(t.length/samples); var p=new Vector3[n]; var w=new float[n]; for(int i=0;i<n;i++){float d=i*t.lap/n;p[i]=t.At(d);w[i]=t.HalfWidth(d);}
        // Pairs under 10 units apart along the loop are skipped because neighbouring samples
        // always touch.
        for(int a=0;a<n;a++)for(int b=a+1;b<n;b++){float sep=Mathf.Min(b-a,n-(b-a))*t.length/n;if(sep<10)continue;
        // On tracks with elevated crossings, points at least 1.65 apart in height pass over each
        // other.
        if(t.elevatedCrossings&&Mathf.Abs(p[a].y-p[b].y)>=1.65f)continue;
        if(Vector3.Distance(p[a],p[b])<w[a]+w[b]+0.1f)throw new InvalidOperationException("Finished road overlaps near "+Mathf.RoundToInt(a*t.lap/n)+" m. Move the nearby pieces apart.");}
        // The reference car is checked every 2 m on the racing line.
        for(float d=0;d<t.lap;d+=2)if(!RRTrackWidths.Fits(t,d,RRTrafficGeometry.Road(t,d,RRRacingLine.At(t,d))))throw new InvalidOperationException("The reference car does not fit at "+Mathf.RoundToInt(d)+" m.");
    }
}
}
