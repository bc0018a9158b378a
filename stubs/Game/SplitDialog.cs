// Stand-in for the host game: SplitDialog, the dialog that splits a stack.
using UnityEngine;

public class SplitDialog : MonoBehaviour
{
    public void UpdateLimits(int maxValue, bool resetValue) { }
}
