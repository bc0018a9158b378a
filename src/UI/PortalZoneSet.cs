/*
 * Holds one screen's zones, halos and flows, plus the callbacks that rate nodes and links. A
 * missing callback or a null id reads as state 2. Each zone's geometry comes from its Fade and
 * Want through PortalZone, so an opening zone eases out while a closing one shrinks on the slower
 * curve.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.UI;

public class PortalZoneSet
{
    public readonly List<Zone> Zones=new List<Zone>();
    public readonly List<Halo> Halos=new List<Halo>();
    public readonly List<Flow> Flows=new List<Flow>();
    public Func<string,int> NodeState;
    public Func<object,int> LinkState;
    public bool Live;

    public bool Flat;
    public bool Quiet;

    public int StateOfNode(string id)
        => NodeState==null||id==null ? 2 : NodeState(id);
    public int StateOfLink(object link)
        => LinkState==null||link==null ? 2 : LinkState(link);

    /// <summary>
    /// The unsigned casts turn away negative and too-large indices together, and both return 0.
    /// </summary>
    public float FadeOf(int zone)
        => (uint)zone >= (uint)Zones.Count ? 0f : Zones[zone].Body;
    public float ReachOf(int zone,Vector2 p)
        => (uint)zone >= (uint)Zones.Count ? 0f : Zones[zone].Reach(p);

    public class Zone
    {
        public string Id;
        public Vector2 At;
        public float Radius,Phase;
        public float Fade;
        /// <summary>Whether the ring means to be lit; the wave settles to
        /// `Want ? 1 : 0`.</summary>
        public bool Want;
        public bool Crimson,Emerald;
        /// <summary>
        /// Optional per-zone palette override.
        /// </summary>
        public PortalZone.Tinted Palette;
        public float Inner;
        public float Front => PortalZone.Front(Radius,Fade,Want);
        public float Rim => PortalZone.Rim(Radius,Fade,Want);
        public float Reach(Vector2 p) => PortalZone.Reach(At,Radius,Fade,p,Want);
        public float Body => PortalZone.Body(Fade);
        /// <summary>
        /// True once Fade has reached the end that Want points to: at least 1 when lit, at most 0
        /// when not.
        /// </summary>
        public bool Settled => Want ? Fade>=1 : Fade<=0;
    }
    public struct Flow
    {
        public Vector2[] Pts;
        public float Len,Phase;
        public int Zone;

        public object Link;
    }
    public struct Halo
    {
        public Vector2 At;
        public float Size,Coverage,Phase;
        public int Zone,Overlaps;
        public string Node; // the node a cap sits on, so its modifier can be read
    }
}
