using System;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    // Placed cells and seams of a hall map.
    public sealed class PlacedCell
    {
        public int C, R, Index;
        public Theme Biome;
        public RoomDef Room;      // null for cells without a fight
        public bool Entry;
        public CellCtx Ctx;
        public Vector3 At;
        public bool Detached;     // a pocket reached only through a secret portal
        public int From = -1;     // for a pocket: the index of the cell whose portal leads here
        public string Name => Entry ? "entry" : Room != null ? Room.Id : "?";
        public bool Fight => Room != null;
    }
    public sealed class PlacedSeam
    {
        public Vector3 At;
        public float Yaw;
        public Theme A, B;
        public int CellA, CellB;
        public Side Side;
    }
}
