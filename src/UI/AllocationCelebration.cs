/*
 * Draws a short celebration for each newly allocated node. A gold spark runs along the incoming
 * link for TravelTime seconds, then glowing rings and two rotating sparkles pulse around the node
 * until Duration. Play registers a burst and re-enables the graphic. The owner must then call Tick
 * every frame with the time, zoom and progress; Tick fires Impact once per burst when the spark
 * arrives and retires bursts that are expired or no longer held. OnPopulateMesh rebuilds the whole
 * mesh from the shared clock that Play and Tick set, and retired Burst objects go back to a pool
 * for reuse.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI {
    internal sealed class AllocationCelebration:MaskableGraphic {
        /// <summary>
        /// Per-node effect state, recycled through the pool, so Play overwrites every field before
        /// use; only Lengths survives reuse and may be longer than Path.
        /// </summary>
        private sealed class Burst {
            public bool SoundPlayed;
            public string Id;
            public Vector2 Center;
            public float Radius;
            public float Start;
            public bool Diamond, Square, Reverse;
            public Vector2[] Path;
            /// <summary>
            /// Lengths[i] is the cumulative distance from Path[0] to Path[i], and Length is the
            /// total path length.
            /// </summary>
            public float[] Lengths;
            public float Length;
        }
        private readonly List<Burst> bursts=new List<Burst>();
        /// <summary>
        /// Mirrors the Ids in bursts, so Contains and Play's duplicate check need no list scan.
        /// </summary>
        private readonly HashSet<string> active=new HashSet<string>();
        /// <summary>
        /// Invoked with the node id at most once per burst, when the spark reaches the node and the
        /// node is still held.
        /// </summary>
        public Action<string> Impact;
        private readonly Stack<Burst> pool=new Stack<Burst>();
        /// <summary>
        /// Reused as Tick's return value, so its contents are overwritten by the next Tick or
        /// Clear; callers that keep the ids must copy them.
        /// </summary>
        private readonly List<string> finished=new List<string>();
        /// <summary>
        /// clock is the time the mesh is drawn at; zoom is kept at 0.1 or more so the 1/sqrt(zoom)
        /// widths stay finite.
        /// </summary>
        private float clock, zoom=1f;
        public const float TravelTime=0.2f, Duration=1.18f;
        /// <summary>
        /// Consulted only when Tick gets no progress; if both are null, every burst is retired on
        /// the next Tick.
        /// </summary>
        public Func<string,bool> Held;
        public bool Contains(string id) { return active.Contains(id); }

        public void Play(Node node,LinkView incoming,float now) {
            // Clicking a node repeatedly must not erase or multiply an effect already underway.
            if(active.Contains(node.Id)) return;
            Burst b=pool.Count>0?pool.Pop():new Burst();
            b.SoundPlayed=false;
            b.Id=node.Id;
            b.Center=node.Pos;
            // Gates use a fixed radius; other nodes use their drawn size scaled down, with
            // diamonds scaled a little more: if TreeStyle.Size returns 100, a diamond gets 60 and
            // a round node gets 52.
            b.Radius=Tree.IsGate(node.Id)?61.44f:TreeStyle.Size(node.Size)*(node.IsDiamond?0.6f:0.52f);
            b.Diamond=node.IsDiamond;
            // The square outline applies only to diamond nodes while SquareMastery is on.
            b.Square=node.IsDiamond&&TreeWindow.SquareMastery;
            b.Start=now;
            b.Path=incoming!=null?incoming.Path:null;
            b.Length=0f;
            // When the node is the link's A end, the spark must run from the far end of Path back
            // toward the node, so Travel walks the path backwards.
            b.Reverse=incoming!=null&&incoming.A.Id==node.Id;
            // A path of fewer than two points leaves Length at 0, and Travel then draws no spark.
            if(b.Path!=null&&b.Path.Length>1) {
                if(b.Lengths==null||b.Lengths.Length<b.Path.Length) b.Lengths=new float[b.Path.Length];
                b.Lengths[0]=0f;
                // Example: Path (0,0),(3,4),(3,10) gives Lengths 0,5,11 and Length 11.
                for(int i=1;i<b.Path.Length;i++) { b.Length+=Vector2.Distance(b.Path[i-1],b.Path[i]); b.Lengths[i]=b.Length; }
            }
            bursts.Add(b);
            active.Add(b.Id);
            // Setting clock here makes the next mesh rebuild draw the new burst at age 0, not
            // relative to a stale time.
            clock=now;
            // Re-enables the graphic that Tick switches off once no bursts remain.
            enabled=true;
            SetVerticesDirty();
        }

        private bool IsHeld(Progress progress,string id) {
            // With progress, a node counts as held only while it is allocated; without progress,
            // the Held callback decides, and a missing callback means not held.
            return progress==null?Held!=null&&Held(id):progress.IsAllocated(id);
        }
        public List<string> Tick(float now,float currentZoom,Progress progress) {
            finished.Clear();
            clock=now;
            zoom=Mathf.Max(0.1f,currentZoom);
            // The sound fires once per burst, only within the window from TravelTime to Duration
            // and only while the node is held; a burst whose whole window falls between two Ticks
            // plays nothing.
            foreach(Burst b in bursts)
                if(!b.SoundPlayed&&now-b.Start>=TravelTime&&now-b.Start<Duration&&IsHeld(progress,b.Id)) {
                    b.SoundPlayed=true;
                    if(Impact!=null)Impact(b.Id);
                }
            // Walking backwards keeps RemoveAt from shifting entries that have not been visited
            // yet.
            for(int i=bursts.Count-1;i>=0;i--) {
                Burst b=bursts[i];
                // A burst retires once it reaches Duration or its node stops being held; its id is
                // reported in finished and the object returns to the pool.
                if(!(now-b.Start<Duration)||!IsHeld(progress,b.Id)) { finished.Add(b.Id); active.Remove(b.Id); bursts.RemoveAt(i); pool.Push(b); }
            }
            // Disabling the graphic stops the mesh from being rebuilt while nothing is playing.
            if(bursts.Count>0) SetVerticesDirty(); else enabled=false;
            return finished;
        }

        /// <summary>
        /// Drops every burst at once, without reporting them as finished and without firing Impact.
        /// </summary>
        public void Clear() { foreach(Burst b in bursts) pool.Push(b); bursts.Clear(); active.Clear(); finished.Clear(); enabled=false; }
        private static Color Gold(float a) { return new Color(1f,0.72f,0.30f,Mathf.Clamp01(a)); }
        private static Color Light(float a) { return new Color(1f,0.95f,0.76f,Mathf.Clamp01(a)); }
        /// <summary>
        /// Angle 0 points to +y and grows toward +x. For diamonds, dividing by |x|+|y| moves the
        /// point onto the diamond's edge: at 45 degrees the point is (0.5,0.5)*radius instead of
        /// (0.707,0.707)*radius.
        /// </summary>
        private static Vector2 Shape(float angle,float radius,bool diamond) {
            Vector2 p=new Vector2(Mathf.Sin(angle),Mathf.Cos(angle));
            if(diamond) p/=Mathf.Abs(p.x)+Mathf.Abs(p.y);
            return p*radius;
        }
        /// <summary>
        /// The square outline divides by the larger coordinate instead, which puts the point on a
        /// square whose half-side is 0.84 radius; at 45 degrees the point is (0.84,0.84)*radius.
        /// </summary>
        private static Vector2 Shape(Burst b,float angle,float radius) {
            if(!b.Square) return Shape(angle,radius,b.Diamond);
            Vector2 p=new Vector2(Mathf.Sin(angle),Mathf.Cos(angle));
            return p/Mathf.Max(Mathf.Abs(p.x),Mathf.Abs(p.y))*radius*0.84f;
        }
        /// <summary>
        /// Fills the band between the inner and outer outline over the arc from start to
        /// start+length, one quad per step. Colours blend from inside to outside across the band's
        /// width.
        /// </summary>
        private void Band(VertexHelper vh,Burst b,float inner,float outer,Color inside,Color outside,float start=0f,float length=Mathf.PI*2f) {
            // Always use the high-resolution outline and shape it afterwards.
            int steps=Mathf.Max(4,Mathf.CeilToInt(64f*length/(Mathf.PI*2f)));
            for(int i=0;i<steps;i++) {
                float a=start+length*i/steps,b1=start+length*(i+1)/steps;
                int s=vh.currentVertCount;
                vh.AddVert((Vector3)(b.Center+Shape(b,a,inner)),inside,Vector2.zero);
                vh.AddVert((Vector3)(b.Center+Shape(b,a,outer)),outside,Vector2.zero);
                vh.AddVert((Vector3)(b.Center+Shape(b,b1,outer)),outside,Vector2.zero);
                vh.AddVert((Vector3)(b.Center+Shape(b,b1,inner)),inside,Vector2.zero);
                vh.AddTriangle(s,s+1,s+2); vh.AddTriangle(s,s+2,s+3);
            }
        }
        private void Ribbon(VertexHelper vh,Vector2 a,Vector2 b,float width,Color ca,Color cb) {
            // n is perpendicular to the segment and half the width long; a zero-length segment
            // gives a zero offset and so a flat, invisible quad.
            Vector2 n=new Vector2(-(b-a).y,(b-a).x).normalized*width*0.5f;
            int s=vh.currentVertCount;
            vh.AddVert((Vector3)(a-n),ca,Vector2.zero); vh.AddVert((Vector3)(a+n),ca,Vector2.zero);
            vh.AddVert((Vector3)(b+n),cb,Vector2.zero); vh.AddVert((Vector3)(b-n),cb,Vector2.zero);
            vh.AddTriangle(s,s+1,s+2); vh.AddTriangle(s,s+2,s+3);
        }
        private Vector2 Along(Burst b,float distance) {
            // Finds the first segment whose cumulative end reaches the distance and interpolates
            // inside it. With Lengths 0,5,11, a distance of 8 falls in the second segment at
            // (8-5)/6=0.5, which gives (3,7). The 0.001 floor avoids dividing by zero at repeated
            // points.
            distance=Mathf.Clamp(distance,0f,b.Length);
            for(int i=1;i<b.Path.Length;i++) if(distance<=b.Lengths[i]) return Vector2.Lerp(b.Path[i-1],b.Path[i],(distance-b.Lengths[i-1])/Mathf.Max(0.001f,b.Lengths[i]-b.Lengths[i-1]));
            return b.Path[b.Path.Length-1];
        }
        private void Travel(VertexHelper vh,Burst b,float age) {
            // The spark exists only during the travel time plus a 0.12 s fade after it arrives.
            if(b.Path==null||b.Length<0.1f||age>TravelTime+0.12f) return;
            // stop is the head's progress from 0 to 1, and the tail trails up to 0.3 behind it;
            // fade falls from 1 to 0 over the 0.12 s after arrival. At age 0.1 the head is at 0.5
            // and the tail is at 0.2.
            float stop=Mathf.Clamp01(age/TravelTime), tail=Mathf.Max(0f,stop-0.3f), fade=1f-Mathf.Clamp01((age-TravelTime)/0.12f);
            // The spark stops at the node's rim instead of its centre; a path shorter than the
            // radius gives a zero-length spark.
            float target=Mathf.Max(0f,b.Length-b.Radius);
            // Eighteen slices, with alpha rising from tail to head, give the streak its gradient.
            for(int i=0;i<18;i++) {
                float ta=Mathf.Lerp(tail,stop,i/18f), tb=Mathf.Lerp(tail,stop,(i+1)/18f);
                float a=ta*target,c=tb*target;
                Vector2 pa=Along(b,b.Reverse?b.Length-a:a), pb=Along(b,b.Reverse?b.Length-c:c);
                float ga=i/18f*fade, gb=(i+1)/18f*fade;
                // Three layered ribbons form the spark: a wide faint halo, a mid-width gold stroke
                // and a thin bright core, all with widths scaled by 1/sqrt(zoom).
                Ribbon(vh,pa,pb,8f/Mathf.Sqrt(zoom),Gold(ga*0.07f),Gold(gb*0.07f));
                Ribbon(vh,pa,pb,3f/Mathf.Sqrt(zoom),Gold(ga*0.42f),Gold(gb*0.42f));
                Ribbon(vh,pa,pb,1.2f/Mathf.Sqrt(zoom),Light(ga*0.94f),Light(gb*0.94f));
            }
        }

        protected override void OnPopulateMesh(VertexHelper vh) {
            vh.Clear();
            foreach(Burst b in bursts) {
                float age=clock-b.Start;
                Travel(vh,b,age);
                // impact counts time since the spark arrived; the node glow only starts once it is
                // positive.
                float impact=age-TravelTime;
                if(impact<0f) continue;
                // t runs from 0 to 1 over the remaining 0.98 s. bright rises to about 63% within
                // 1/38 s, and fade eases toward 0. At impact 0.49, t is 0.5 and fade is 0.5^1.65,
                // about 0.32.
                float t=Mathf.Clamp01(impact/(Duration-TravelTime)), bright=1f-Mathf.Exp(-impact*38f), fade=Mathf.Pow(1f-t,1.65f);
                float a=bright*fade,r=b.Radius;
                // Line width shrinks with zoom but never drops below 0.65.
                float line=Mathf.Max(0.65f,1.05f/Mathf.Sqrt(zoom));
                // Three soft bands form a halo from 0.86r out to 1.65r, brightest at 1.02r.
                Band(vh,b,r*0.86f,r*1.02f,Gold(0f),Gold(a*0.34f));
                Band(vh,b,r*1.02f,r*1.23f,Gold(a*0.34f),Gold(a*0.11f));
                Band(vh,b,r*1.23f,r*1.65f,Gold(a*0.11f),Gold(0f));
                // A thin bright rim straddles the node's outline at r.
                Band(vh,b,r-line*1.8f,r,Gold(0f),Light(a*0.68f));
                Band(vh,b,r,r+line*1.8f,Light(a*0.68f),Gold(0f));
                // An eased ring expands from 1.03r to 1.45r; at t=0.5 it sits at
                // 1.03+0.42*0.75=1.345r.
                float outer=r*(1.03f+0.42f*(1f-Mathf.Pow(1f-t,2f)));
                Band(vh,b,outer-line,outer,Gold(0f),Gold(a*0.34f));
                Band(vh,b,outer,outer+line,Gold(a*0.34f),Gold(0f));
                // Two opposite trails of ten short arcs sweep 2.1 half-turns... that is, 2.1π
                // radians over the effect, and sine weighting makes each trail brightest in its
                // middle.
                for(int group=0;group<2;group++) for(int i=0;i<10;i++) {
                    float ratio=i/10f, strength=Mathf.Sin(ratio*Mathf.PI)*a, direction=t*Mathf.PI*2.1f+group*Mathf.PI+ratio*0.95f;
                    Band(vh,b,r-line*0.55f,r+line*0.55f,Light(strength),Light(strength),direction,0.095f);
                }
            }
        }
    }
}
