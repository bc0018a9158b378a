/*
 * Numbers blows so per-hit effects fire once per swing. A local player's attack trigger takes a
 * fresh number, which is held in trigger while OnAttackTrigger runs and then restored by the
 * finalizer. Outside a trigger, Current looks up HitContext.ActionOverride in a 16-slot ring that
 * maps attack ids to blows. Failing that, it hands out one number per frame. Triggers counts the
 * triggers opened.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
	/// <summary>One local attack trigger = one blow. Hits outside a trigger
	/// share one blow per frame, or the blow of their bound attack.</summary>
	public static class Blows
	{
		private static int last;
		[ThreadStatic] private static int trigger;
		private static int frameBlow;
		private static readonly int[] attackOf = new int[16];
		private static readonly int[] blowOf = new int[16];
		private static int ringNext;
		public static int Triggers;

		/// <summary>
		/// Wraps to 1 on overflow, so 0 always means no blow.
		/// </summary>
		private static int Next()
		{
			last++;
			if (last <= 0)
			{
				last = 1;
			}
			return last;
		}

		public static int Current
		{
			get
			{
				if (trigger != 0)
				{
					return trigger;
				}
				// Queued lunge tails run after the trigger closes: an RC
				// share resolved there must still count as the swing.
				int action = HitContext.ActionOverride;
				if (action != 0)
				{
					for (var i = 0; i < attackOf.Length; i++)
					{
						if (attackOf[i] == action)
						{
							return blowOf[i];
						}
					}
				}
				// All hits in one frame outside a trigger share one number, made fresh on that
				// frame's first request.
				if (frameOf != Time.frameCount || frameBlow == 0)
				{
					frameOf = Time.frameCount;
					frameBlow = Next();
				}
				return frameBlow;
			}
		}

		private static int frameOf = -1;

		/// <summary>
		/// Updates the slot an attack already has, or else overwrites the oldest slot, so only the
		/// 16 most recent attacks resolve; 0 is ignored as no attack.
		/// </summary>
		private static void Bind(int attack, int blow)
		{
			if (attack == 0)
			{
				return;
			}
			for (var i = 0; i < attackOf.Length; i++)
			{
				if (attackOf[i] == attack)
				{
					blowOf[i] = blow;
					return;
				}
			}
			attackOf[ringNext] = attack;
			blowOf[ringNext] = blow;
			ringNext = (ringNext + 1) % attackOf.Length;
		}

		/// <summary>Every damage hit dealt inside the local player's attack
		/// trigger carries this blow's number.</summary>
		[HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
		private static class OpenOnTrigger
		{
			[HarmonyPriority(Priority.First)]
			private static void Prefix(Attack __instance, out int __state)
			{
				// Saving the outer value lets nested triggers restore it; attacks by other
				// characters leave it unchanged.
				__state = trigger;
				if (__instance == null || __instance.m_character == null || __instance.m_character != Player.m_localPlayer)
				{
					return;
				}
				trigger = Next();
				Triggers++;
				Bind(Series.CurrentAttack, trigger);
			}
			/// <summary>
			/// Runs even when the original throws, restoring trigger and passing the exception on
			/// unchanged.
			/// </summary>
			private static System.Exception Finalizer(System.Exception __exception, int __state)
			{
				trigger = __state;
				return __exception;
			}
		}
	}
}
