using System.Collections.Generic;
using PassiveTree.Encounters.Halls;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>Run records in the world: every ZDO of the halls run prefab, loaded or not.</summary>
    internal static int HRecordCount()
    {
        var found = new List<ZDO>();
        int index = 0;
        if (ZDOMan.instance == null) return 0;
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(HallsRun.PrefabId, found, ref index)) { }
        return found.Count;
    }
}
