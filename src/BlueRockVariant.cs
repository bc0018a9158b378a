/*
 * Shows exactly one of Choices, picked by hashing the position rounded to a third of a unit, so a
 * rock at the same spot always gets the same variant.
 */
using UnityEngine;

namespace PassiveTree
{
	public sealed class BlueRockVariant : MonoBehaviour
	{
		public GameObject[] Choices;

		private void Awake()
		{
			if (Choices == null || Choices.Length == 0)
			{
				return;
			}
			int x = Mathf.RoundToInt(transform.position.x * 3f);
			int z = Mathf.RoundToInt(transform.position.z * 3f);
			unchecked
			{
				uint h = (uint)(x * 73856093 ^ z * 19349663);
				int pick = (int)(h % (uint)Choices.Length);
				for (int i = 0; i < Choices.Length; i++)
				{
					if (Choices[i] != null)
					{
						Choices[i].SetActive(i == pick);
					}
				}
			}
		}
	}
}
