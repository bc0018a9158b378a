// Stand-in for the host game: PieceTable, the pieces a tool (hammer, hoe, cultivator) can build.
using System;
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public bool m_useCategories = true;
    public bool m_canRemovePieces = true;
    public bool m_canRemoveFeasts;
    public Piece.PieceCategory m_selectedCategory;
    public Skills.SkillType m_skill;
    public List<Piece> m_availablePieces = new List<Piece>();
    public List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();

    /// <summary>
    /// UpdateAvailable leaves the available piece lists empty in this stub; the game fills them
    /// from the pieces the player knows.
    /// </summary>
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost) { }
    public void SetCategory(int index) => m_selectedCategory = (Piece.PieceCategory)index;
}
