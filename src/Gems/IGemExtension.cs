// What a gem registered by another mod does when the gem system fires, supports or pulses it.
using System.Collections.Generic;

namespace PassiveTree.Gems
{
	/// <summary>
	/// A mod's own gem: Run fires an effect, Support adds to the gem it supports, Pulse and
	/// AuraForm give an aura's buffs.
	/// </summary>
	public interface IGemExtension
	{
		void Run(Node e, GemEvent ev, Player me, List<float> self);
		void Support(SupportMods m, GemDef target, int rank);
		void Pulse(Node a, Player me, float radius, float strength, float pulse, float hold);
		Mod[] AuraForm(int rank, float strength);
	}
}
