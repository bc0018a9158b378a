// Stand-in for the host game: RandomFlyingBird, a bird that flies about on its own.
using System.Collections.Generic;
using UnityEngine;

public class RandomFlyingBird : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();
    public void OnEnable() => Instances.Add(this);
    public void OnDisable() => Instances.Remove(this);
}
