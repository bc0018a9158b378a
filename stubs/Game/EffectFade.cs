// Stand-in for the host game: EffectFade, an effect that fades out before it goes.
using UnityEngine;

public class EffectFade : MonoBehaviour { }
