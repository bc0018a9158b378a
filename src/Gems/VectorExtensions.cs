// Small vector helpers the gem spells share.
using UnityEngine;

namespace PassiveTree.Gems
{
	internal static class VectorExtensions
	{
		/// <summary>The unit direction from one point to another; zero when they coincide.</summary>
		internal static Vector3 DirTo(Vector3 from, Vector3 to) => (to - from).normalized;
	}
}
