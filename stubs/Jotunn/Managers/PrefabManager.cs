// Stand-in for Jotunn's PrefabManager: prefab lookup by name and the "vanilla prefabs available" event.
using System;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class PrefabManager
    {
        private bool vanillaFired;

        public static PrefabManager Instance { get; private set; } = new PrefabManager();

        /// <summary>
        /// The inactive parent of the prefabs made by the managers, so that they never wake or show in the world.
        /// </summary>
        internal GameObject PrefabContainer { get; } = NewContainer();

        private static GameObject NewContainer()
        {
            GameObject container = new GameObject("_JotunnPrefabs");
            container.SetActive(false);
            return container;
        }

        /// <summary>
        /// Fires once, as soon as both the game's ZNetScene and ObjectDB exist.
        /// </summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>
        /// A custom item's prefab, else the game's prefab (ZNetScene), else the game's item prefab (ObjectDB).
        /// </summary>
        public GameObject GetPrefab(string name)
        {
            GameObject go = ItemManager.Instance.Items.Find(i => i.ItemPrefab.name == name)?.ItemPrefab;
            if (go == null && ZNetScene.instance != null)
            {
                go = ZNetScene.instance.GetPrefab(name);
            }
            if (go == null && ObjectDB.instance != null)
            {
                go = ObjectDB.instance.GetItemPrefab(name);
            }
            return go;
        }

        internal void CheckVanillaPrefabs()
        {
            if (vanillaFired || ObjectDB.instance == null || ZNetScene.instance == null)
            {
                return;
            }
            vanillaFired = true;
            OnVanillaPrefabsAvailable?.Invoke();
        }

        internal static void Reset()
        {
            Instance = new PrefabManager();
            OnVanillaPrefabsAvailable = null;
        }
    }
}
