// Stand-in for the game's Utils (only the members the plugins use).
using UnityEngine;

public static partial class Utils
{
    // A clone is named "<prefab>(Clone)": the prefab name is the part before the first '('.
    public static string GetPrefabName(GameObject gameObject)
    {
        return GetPrefabName(gameObject.name);
    }

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }

    public static Camera GetMainCamera()
    {
        return Camera.main;
    }
}
