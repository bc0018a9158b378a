using System.Reflection;
using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

public class SelfTestMends49HTests
{
    private const BindingFlags Any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    // SelfTest.72.2.cs (built twin of SelfTest.99.cs): with no Greydwarf to spawn, T2179Step still
    // prints its summary and stops the error capture.
    [Fact]
    public void T2179WithoutAGreydwarfStillReports()
    {
        Assert.Contains("t2179: 1 FAIL(s); errors: ", SelfTestChecksTests.Run("newtry:t2179"));
    }

    // SelfTest.37.2.cs (built twin of SelfTest.Harvest.cs): an item record in the zone that holds
    // the +140 m edge of the slot's square is counted too.
    [Fact]
    public void HallsItemCountReachesTheFarEdgeZone()
    {
        Game.Start();
        var slot = new Vector3(30f, 0f, 0f);
        var count = typeof(SelfTest).GetMethod("HItemZdos", Any);
        int before = (int)count.Invoke(null, new object[] { slot });
        // 135 m out along x: x = 165 lies in the zone past the last 32 m sample (x = 146).
        var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(165f, 2900f, 0f), "Wood".GetStableHashCode());
        try
        {
            Assert.Equal(before + 1, (int)count.Invoke(null, new object[] { slot }));
        }
        finally { ZDOMan.instance.DestroyZDO(zdo); }
    }
}
