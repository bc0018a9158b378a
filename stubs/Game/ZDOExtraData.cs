// Stand-in for the host game: ZDOExtraData (the kinds of link between two ZDOs).

public static class ZDOExtraData
{
    public enum ConnectionType : byte { None = 0, Portal = 1, SyncTransform = 2, Target = 3, Spawned = 4 }
}
