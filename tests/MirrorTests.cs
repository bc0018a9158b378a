using System.Collections.Generic;
using PassiveTree.Encounters.Mirror;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>The Looking-Glass as the player sees it: the haze's hold on the screen, the shroud over a body.</summary>
public class MirrorTests
{
    // Without the bundle's veil shader the hold is shown by the plain ring and lid: a hold just
    // begun leaves the screen clear, and the ring is clear at its middle.
    [Fact]
    public void FreshHazeHoldDoesNotBlackOutTheScreen()
    {
        Game.Start();
        var me = Player.m_localPlayer;
        var haze = MirrorHaze.Spawn(me.transform.position, MirrorHaze.Kind.Cloud, 6f, 60f);
        Assert.NotNull(haze);
        var was = me.transform.position;
        try
        {
            Game.Frame();
            me.transform.position = haze.transform.position;    // the cloud sits on the ground
            for (int i = 0; i < 120 && MirrorHaze.Dread <= 0.001f; i++) Game.Frame();
            Assert.InRange(MirrorHaze.Dread, 0.001f, 0.1f);
            var screen = GameObject.Find("PoV_MirrorHazeScreen").transform;
            Assert.True(screen.Find("lid").GetComponent<RawImage>().color.a < 0.05f);
            var ring = (Texture2D)screen.Find("ring").GetComponent<RawImage>().texture;
            Assert.Equal(0f, ring.GetPixel(128, 128).a);
        }
        finally { me.transform.position = was; ZNetScene.instance.Destroy(haze.gameObject); MirrorHaze.Release(); Game.Frame(); }
    }

    // A body whose mesh object is off when it is wrapped shows its shroud once that object is on.
    [Fact]
    public void ShroudShowsOnAPartSwitchedOnAfterTheWrap()
    {
        Game.Start();
        var body = new GameObject("Boar");
        var limb = new GameObject("limb");
        limb.transform.SetParent(body.transform, false);
        limb.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        limb.AddComponent<MeshRenderer>();
        limb.SetActive(false);
        var look = new Material(Shader.Find("PoV/MirrorShroud"));
        var made = new List<Renderer>();
        try
        {
            Assert.Equal(1, MirrorShroud.Wrap(body, made, look));
            limb.SetActive(true);
            Assert.True(made[0].gameObject.activeInHierarchy);
        }
        finally { Object.Destroy(body); Object.Destroy(look); Game.Frame(); }
    }
}
