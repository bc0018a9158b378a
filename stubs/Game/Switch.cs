// Stand-in for the host game: Switch, a lever or slot that hands a use on to a callback.
using UnityEngine;

public class Switch : MonoBehaviour
{
    public System.Func<string> m_onHover;
    public string m_hoverText = "";
    public string m_name = "";
}
