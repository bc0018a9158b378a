/*
 * Plays the inventory panel's own effect sets as the tree's interface sounds. Each action passes a
 * ranked list of candidate sets, and the first set holding any prefab is fired. The sound is
 * placed at the game camera, else the main camera, else the local player, else the world origin.
 */
using UnityEngine;

namespace PassiveTree.UI;

/// <summary>
/// Sound for the tree's actions. Every sound is one of the game's own effect sets (EffectList) off the inventory panel.
/// A sound is played at the camera, or at the player when there is no camera.
/// </summary>
public static class Sfx
{
    /// <summary>
    /// Set the first time no candidate has a prefab, so the warning is written once per session
    /// rather than on every click.
    /// </summary>
    static bool warned;

    /// <summary>
    /// A set counts only with at least one prefab; a null set from a missing panel (G? gives null)
    /// is skipped the same way.
    /// </summary>
    static bool Has(EffectList fx) => fx != null && fx.m_effectPrefabs != null && fx.m_effectPrefabs.Length > 0;

    static Vector3 Ear
    {
        get
        {
            Transform ear = GameCamera.instance != null ? GameCamera.instance.transform
                : Camera.main != null ? Camera.main.transform : null;
            if (ear != null) return ear.position;
            Player p = Player.m_localPlayer;
            return p != null ? p.transform.position : Vector3.zero;
        }
    }

    /// <summary>The first set the game actually has - starting from the most fitting one.</summary>
    static void Play(params EffectList[] candidates)
    {
        // With the setting off or no local player nothing plays, and the warning below is not
        // reached either.
        if (!Plugin.TreeSounds.Value || Player.m_localPlayer == null) return;
        foreach (EffectList fx in candidates)
        {
            if (!Has(fx)) continue;
            fx.Create(Ear, Quaternion.identity);
            return;
        }
        if (warned) return;
        warned = true;
        Plugin.Log?.LogWarning("Tree sounds: the game gave no UI effect sets, there will be no sound");
    }

    /// <summary>The inventory panel that holds the effect sets.</summary>
    static InventoryGui G => InventoryGui.instance;

    /// <summary>Picking a node on the tree.</summary>
    public static void Pick() => Play(G?.m_moveItemEffects, G?.m_setActiveGroupEffects, G?.m_openInventoryEffects);

    /// <summary>Putting it back.</summary>
    public static void Unpick() => Play(G?.m_setActiveGroupEffects, G?.m_closeInventoryEffects, G?.m_moveItemEffects);

    /// <summary>Apply.</summary>
    public static void Apply() => Play(G?.m_craftItemEffects, G?.m_moveItemEffects);

    /// <summary>Levelling up.</summary>
    public static void LevelUp() => Play(G?.m_craftItemDoneEffects, G?.m_craftItemEffects,
        G?.m_openInventoryEffects);

    /// <summary>Placing a rune.</summary>
    public static void RuneFlip() => PassiveTree.UI.RuneSfx.Flip();

    /// <summary>The rune's burst.</summary>
    public static void PortalBurst() => PassiveTree.UI.RuneSfx.Burst();
}
