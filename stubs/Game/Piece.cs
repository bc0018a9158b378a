// Stand-in for the host game: Piece, a buildable piece (its cost, station, category and builder).
using System;
using System.Collections.Generic;
using Splatform;
using UnityEngine;

public class Piece : StaticTarget
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }

    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_isUpgrade;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public bool m_canBeRemoved = true;
    public bool m_randomInitBuildRotation;
    public bool m_cultivatedGroundOnly;
    public Heightmap.Biome m_onlyInBiome;
    public float m_extraPlacementDistance;
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public string m_dlc = "";
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    public ZNetView m_nview;
    public long m_creator;

    public void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    public void OnDestroy() => s_allPieces.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece != null && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    /// <summary>
    /// Both GetSnapPoints overloads find no snap points in this stub; the game collects the
    /// snap-point transforms of nearby pieces.
    /// </summary>
    public static void GetSnapPoints(Vector3 point, float radius, List<Transform> points, List<Piece> pieces) { }
    public void GetSnapPoints(List<Transform> points) { }

    public void SetCreator(long uid, PlatformUserID platformUserID = default)
    {
        m_creator = uid;
        m_nview?.GetZDO()?.Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator) : m_creator;
    public bool IsPlacedByPlayer() => GetCreator() != 0L;
    /// <summary>
    /// This stub counts a piece as the player's own only when its creator is 0, that is, not placed
    /// by a player; the game compares the creator with the local player's ID.
    /// </summary>
    public bool IsCreator() => GetCreator() == 0L;
    public bool CanBeRemoved() => m_canBeRemoved;
    public void DropResources(HitData hitData = null) { }
    public void SetInvalidPlacementHeightlight(bool enabled) { }
    public string FreeBuildKey() => "NoBuildCost";
}
