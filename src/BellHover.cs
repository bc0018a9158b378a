namespace PassiveTree;

using UnityEngine;

// The bell under the cursor: what it is, how long it stands and what the strike costs.
public sealed class BellHover : MonoBehaviour, Hoverable
{
    private CreatedTarget c;

    private void Awake() => c = GetComponent<CreatedTarget>();

    public string GetHoverName() => Bells.Name;

    public float GetHoverOffset() => 2.0f;

    public string GetHoverText()
    {
        // Without a CreatedTarget there is no time or reserve to show, so only the name is given.
        if (c == null) return Bells.Name;
        return Bells.Name + "\n" + string.Format(L.Id("bell.hover",
            "Strike it with a weapon to ring it. {0} s left, {1} eitr reserved."),
            Mathf.CeilToInt(Bells.Left(c)), Mathf.CeilToInt(Bells.ReserveHeld(c)));
    }
}
