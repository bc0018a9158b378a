using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using PassiveTree.Encounters.Mirror;
using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

public class SelfTestMendsTests
{
    private const BindingFlags Any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    private static Type Probe => typeof(SelfTest).GetNestedType("DupProbe", BindingFlags.NonPublic);

    // Watches a fresh character with the damage probe, runs the hit, and returns the stack text of
    // the Damage row it recorded.
    private static string DamageStack(Action<Character> hit)
    {
        Game.Start();
        var go = new GameObject("Boar");
        go.AddComponent<ZNetView>();
        var boar = go.AddComponent<Character>();
        try
        {
            Probe.GetMethod("Start", Any).Invoke(null, new object[] { boar });
            hit(boar);
            var rows = (IList)Probe.GetMethod("Stop", Any).Invoke(null, null);
            var row = rows.Cast<object>().First(r => (string)r.GetType().GetField("Kind").GetValue(r) == "Damage");
            return (string)row.GetType().GetField("Stack").GetValue(row);
        }
        finally
        {
            Probe.GetMethod("Stop", Any).Invoke(null, null);
            UnityEngine.Object.Destroy(go);
            Game.Frame();
        }
    }

    // SelfTest.130.cs: the probe's own patch classes are nested in DupProbe, so their frames are
    // left out of the recorded stack.
    [Fact]
    public void DamageProbeStackLeavesOutItsOwnPatchFrames()
    {
        var stack = DamageStack(c => c.Damage(new HitData()));
        Assert.DoesNotContain("Prefix", stack);
    }

    // SelfTest.130.cs: a hit started from a SelfTest coroutine leaves its MoveNext frame out.
    [Fact]
    public void DamageProbeStackLeavesOutSelfTestCoroutineFrames()
    {
        var stack = DamageStack(c =>
            ((IEnumerator)typeof(SelfTest).GetMethod("Kill", Any, new[] { typeof(Character) }).Invoke(null, new object[] { c })).MoveNext());
        Assert.DoesNotContain("<Kill>", stack);
    }

    // SelfTest.124.cs: a key reading that came in after the start ends the wait at once.
    [Fact]
    public void KeyWaitEndsOnAReadingNewerThanItsStart()
    {
        Game.Start();
        float was = MirrorRoom.KeyRead;
        try
        {
            var wait = (IEnumerator)typeof(SelfTest).GetMethod("jcn", Any).Invoke(null, new object[] { 0f });
            Assert.True(wait.MoveNext());
            MirrorRoom.KeyRead = Time.unscaledTime + 0.1f;
            Assert.False(wait.MoveNext());
        }
        finally { MirrorRoom.KeyRead = was; }
    }
}
