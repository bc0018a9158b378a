// Stand-in for the host game: MaterialMan, which sets shader values on an object's materials.
using UnityEngine;

public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;

    public void Awake() => instance = this;
    public void SetValue<T>(GameObject go, int nameID, T value, bool forceUpdate = true) { }
}
