using System;
using HarmonyLib;
using PassiveTree.FX;
using PassiveTree.Net;
using UnityEngine;

namespace PassiveTree.Gems
{
	// A lightning bolt between two points, drawn for every client through a routed RPC.
	public static class GemBolts
	{
		private const string Rpc = "PT_GemBolt";
		private static ZRoutedRpc registered;
		public static int Received;

		// Pale blue for the core, a deeper blue for the edge.
		private static readonly Color Core = new Color(0.78f, 0.9f, 1f, 1);
		private static readonly Color Edge = new Color(0.5f, 0.72f, 1f, 0.85f);

		// Sends the bolt to everyone when the RPC is up, else draws it locally unless headless.
		public static void Show(Vector3 a, Vector3 b)
		{
			Ensure();
			if (ZRoutedRpc.instance != null)
			{
				// Target 0 routes the bolt to every peer, the sender included, so the local draw
				// happens in the handler rather than here.
				ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, new object[] { a, b });
			}
			else if (!Env.Headless)
			{
				Smite.DrawBolt(a, b, Core, Edge, 0.2f, 0.09f);
			}
			// The sound plays on the caller only, whichever path drew the bolt.
			WaveFx.Play(WaveFx.Cue.LinkBreak, b, Vector3.up, 0.5f);
		}

		private static void Ensure()
		{
			// Registers at most once per RPC instance; a new instance after a reconnect gets its
			// own handler, and with no instance the call waits for a later one.
			if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance)
			{
				return;
			}
			registered = ZRoutedRpc.instance;
			ZRoutedRpc.instance.Register(Rpc, new Action<long, Vector3, Vector3>((_, x, y) =>
			{
				Received++;
				if (!Env.Headless)
				{
					Smite.DrawBolt(x, y, Core, Edge, 0.2f, 0.09f);
				}
			}));
		}

		// Registering again for the same RPC instance changes nothing.
		[HarmonyPatch(typeof(Player), "OnSpawned")]
		private static class Spawn
		{
			private static void Postfix()
			{
				Ensure();
			}
		}
	}
}
