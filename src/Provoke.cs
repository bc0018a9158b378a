using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
	/// <summary>Provoke on hit: landing a hit marks the struck creature as hostile to the hitter for a
	/// few seconds, and while the mark holds the creature's monster AI targets the hitter. Marks are
	/// shared with every peer through a routed RPC.</summary>
	public static class Provoke
	{
		const string Rpc = "PT_Provoke"; // (ZDOID target, ZDOID by, float seconds)
		const float Reach = 60f;         // farthest a provoker may be from its victim

		/// <summary>Who the victim is hostile to and until when — network time where available.
		/// Stored on every client (the RPC reaches the sender too).</summary>
		struct Mark { public ZDOID By; public double Until; }

		/// <summary>
		/// Keyed by ZDO id so every peer refers to the same creature.
		/// </summary>
		static readonly Dictionary<ZDOID, Mark> marks = ZdoSession.Forget(new Dictionary<ZDOID, Mark>());
		/// <summary>
		/// Send times use local Time.time; only a one-second gap per creature matters here.
		/// </summary>
		static readonly Dictionary<ZDOID, float> sent  = ZdoSession.Forget(new Dictionary<ZDOID, float>()); // stops a multi-hit spell from hammering the RPC

		static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

		static ZRoutedRpc registered;

		static void Register()
		{
			// Comparing against the live instance re-registers once per network session and never
			// twice on the same one.
			if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
			ZRoutedRpc.instance.Register<ZDOID, ZDOID, float>(Rpc,
				(long sender, ZDOID target, ZDOID by, float seconds) => Remember(target, by, seconds));
			registered = ZRoutedRpc.instance;
		}

		static void Remember(ZDOID target, ZDOID by, float seconds)
		{
			// Zero or negative durations and empty ids are dropped, so no mark ever starts out
			// expired or points at nothing.
			if (target.IsNone() || by.IsNone() || seconds <= 0f) return;
			marks[target] = new Mark { By = by, Until = Now + seconds };
		}

		/// <summary>The provoker of <paramref name="c"/> while the mark holds and the provoker is alive and
		/// within reach, else null. An expired mark is dropped.</summary>
		public static Character ProvokerOf(Character c)
		{
			if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return null;
			ZDOID id = c.m_nview.GetZDO().m_uid;
			if (!marks.TryGetValue(id, out Mark m)) return null;
			// Expired marks are removed only when looked up, not on a timer.
			if (Now > m.Until) { marks.Remove(id); return null; }
			GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(m.By) : null;
			Character by = go != null ? go.GetComponent<Character>() : null;
			// A dead or out-of-reach provoker returns null but keeps the mark, so it applies again
			// once the provoker comes back within 60 units before it expires.
			if (by == null || by.IsDead() || Vector3.Distance(by.transform.position, c.transform.position) > Reach) return null;
			return by;
		}

		/// <summary>Marks <paramref name="c"/> provoked by <paramref name="by"/> for <paramref name="seconds"/>,
		/// by RPC to every peer (or locally without a network), as a hit with ProvokeOnHit does.</summary>
		public static void Taunt(Character c, Character by, float seconds)
		{
			if (c == null || by == null || c.m_nview == null || !c.m_nview.IsValid()) return;
			ZDOID id = c.m_nview.GetZDO().m_uid;
			Register();
			if (ZRoutedRpc.instance != null)
				ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, id, by.GetZDOID(), seconds);
			else
				Remember(id, by.GetZDOID(), seconds);
		}

		/// <summary>The local player's own hit on a living, untamed non-player creature marks it, at most
		/// once a second per creature, by RPC to every peer (or locally without a network).</summary>
		[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
		static class Hit
		{
			static void Postfix(Character __instance, HitData hit)
			{
				Player me = Player.m_localPlayer;
				if (me == null || hit == null || __instance == null || __instance is Player || __instance.IsTamed() || __instance.IsDead()) return;
				if (Phantoms.Is(hit) || hit.GetAttacker() != me) return;
				if (Progress.Current?.Stats?.Has(Stat.ProvokeOnHit) != true) return;
				ZNetView nv = __instance.m_nview;
				if (nv == null || !nv.IsValid()) return;
				ZDOID id = nv.GetZDO().m_uid;
				// At most one RPC per creature per second, however many hits land.
				if (sent.TryGetValue(id, out float last) && Time.time - last < 1f) return;
				sent[id] = Time.time;
				// Clearing everything past 256 entries bounds memory; at worst a creature is
				// marked again a little early.
				if (sent.Count > 256) sent.Clear();
				float seconds = Mathf.Max(0f, Tunables.Of("provoke.duration"));
				Register();
				if (ZRoutedRpc.instance != null)
					ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, id, ((Character)me).GetZDOID(), seconds);
				else
					Remember(id, ((Character)me).GetZDOID(), seconds);
			}
		}

		/// <summary>A provoked monster adopts its provoker as target, drops any static target, and is
		/// alerted.</summary>
		[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
		static class Target
		{
			static void Prefix(MonsterAI __instance)
			{
				Character by = Provoke.ProvokerOf(__instance.m_character);
				// Checking IsEnemy keeps a marked creature from turning on someone it isn't
				// hostile to.
				if (by == null || !__instance.IsEnemy(by)) return;
				__instance.m_targetCreature = by;
				__instance.m_targetStatic = null;
				// Holding the timer at least half a second stops the native update from replacing
				// the target right away.
				__instance.m_updateTargetTimer = Mathf.Max(__instance.m_updateTargetTimer, 0.5f);
				if (!__instance.IsAlerted()) __instance.SetAlerted(true);
			}
		}

		/// <summary>A new game starts with an empty store.</summary>
		[HarmonyPatch(typeof(Game), nameof(Game.Start))]
		static class HookGame
		{
			/// <summary>
			/// Clearing registered forces the RPC to be registered again for the new game.
			/// </summary>
			static void Postfix() { registered = null; marks.Clear(); sent.Clear(); }
		}

		[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
		static class HookSpawn
		{
			static void Postfix() => Register();
		}

		/// <summary>A new network session needs the RPC registered again.</summary>
		[HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
		static class HookNet
		{
			static void Postfix() => registered = null;
		}
	}
}
