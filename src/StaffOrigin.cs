/*
 * Three Harmony patches that act for the local player only. The first moves magic projectile
 * spawns to a point 0.9 m along the aim from the right hand, when that point is at least 0.4 m
 * above the feet, and recomputes the aim from there. The second diverts adrenaline gain to
 * TrinketAdrenaline, and the third reports each spell attack once to the cast trigger systems.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
	/// <summary>
	/// Where projectiles from magic weapons come out: at the staff tip in the right
	/// hand, fore-aimed along the player's aim, and only when that point is
	/// comfortably above the player's feet.
	/// </summary>
	internal static class StaffOrigin
	{
		/// <summary>Fore-aim reach along the hand bone's aim — about a staff's length.</summary>
		private const float Reach = .9f;

		[HarmonyPatch(typeof(Attack), nameof(Attack.GetProjectileSpawnPoint))]
		private static class SpawnAtStaff
		{
			private static void Postfix(Attack __instance, ref Vector3 spawnPoint, ref Vector3 aimDir)
			{
				// Other characters, facing-aimed attacks and non-projectile attacks keep the
				// game's spawn point untouched.
				if (!(__instance.m_character is Player p) || p != Player.m_localPlayer
					|| __instance.m_useCharacterFacing || !ProjectileMods.IsProjectileAttack(__instance)) return;
				// Magic weapons only.
				WeaponKind wk = WeaponAffixes.For(__instance).Kind;
				if (wk != WeaponKind.ElementalMagic && wk != WeaponKind.BloodMagic) return;
				Transform hand = p.m_visEquipment != null ? p.m_visEquipment.m_rightHand : null;
				if (hand == null) return;
				Vector3 aim = p.GetAimDir(hand.position);
				Vector3 tip = hand.position + aim * Reach;
				// Only when the fore-aimed point reads as a staff's tip; otherwise
				// the game's own spawn stays.
				if (tip.y < p.transform.position.y + .4f) return;
				// With the feet at y 10 and the hand at 11.2, a 60° downward aim puts the tip near
				// 10.42, just passing. A steeper aim falls under 10.4 and keeps the game's point.
				spawnPoint = tip;
				// Re-derive the aim from the spawn point itself.
				aimDir = p.GetAimDir(tip);
			}
		}
	}
}
