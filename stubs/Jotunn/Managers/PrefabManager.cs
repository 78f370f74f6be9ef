// Stand-in for Jotunn: mod prefabs (cloned or empty), prefab lookup, and their registration in ZNetScene
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager s_instance;
        internal readonly List<CustomPrefab> Prefabs = new List<CustomPrefab>();

        public static PrefabManager Instance
        {
            get { return s_instance ?? (s_instance = new PrefabManager()); }
        }

        public static event Action OnVanillaPrefabsAvailable;

        internal static void RaiseVanillaPrefabsAvailable()
        {
            ManagerEvents.SafeInvoke(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject basePrefab = GetPrefab(baseName);
            if (basePrefab == null)
            {
                Logger.LogWarning("Failed to clone prefab " + baseName + " as " + name + ": base prefab not found");
                return null;
            }
            return CreateClonedPrefab(name, basePrefab);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (prefab == null)
            {
                Logger.LogWarning("Failed to clone prefab as " + name + ": base prefab is null");
                return null;
            }
            if (GetPrefab(name) != null)
            {
                Logger.LogWarning("Failed to clone prefab " + prefab.name + " as " + name + ": a prefab with that name exists");
                return null;
            }

            // The copy is a prefab asset from the start, so nothing in it wakes.
            GameObject clone = UnityEngine.Object.InstantiateAsPrefab(prefab);
            clone.name = name;
            return clone;
        }

        public GameObject CreateEmptyPrefab(string name, bool addMesh = true)
        {
            if (GetPrefab(name) != null)
            {
                Logger.LogWarning("Failed to create empty prefab " + name + ": a prefab with that name exists");
                return null;
            }

            GameObject prefab = addMesh ? GameObject.CreatePrimitive(PrimitiveType.Cube) : new GameObject(name);
            prefab.IsPrefabAsset = true;
            prefab.name = name;
            prefab.AddComponent<ZNetView>().m_persistent = true;
            return prefab;
        }

        public void AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab.Prefab == null)
            {
                Logger.LogWarning("Custom prefab has no GameObject, not added");
                return;
            }
            string name = customPrefab.Prefab.name;
            if (Prefabs.Any(p => p.Prefab != null && p.Prefab.name == name))
            {
                Logger.LogWarning("Custom prefab " + name + " already added");
                return;
            }
            Prefabs.Add(customPrefab);
        }

        // Mod prefabs first, then the game's ZNetScene and ObjectDB, then any loaded prefab asset.
        public GameObject GetPrefab(string name)
        {
            CustomPrefab custom = Prefabs.FirstOrDefault(p => p.Prefab != null && p.Prefab.name == name);
            if (custom != null) return custom.Prefab;

            GameObject item = ItemManager.Instance.GetItemPrefab(name);
            if (item != null) return item;

            if (ZNetScene.instance != null)
            {
                GameObject fromScene = ZNetScene.instance.GetPrefab(name);
                if (fromScene != null) return fromScene;
            }

            if (ObjectDB.instance != null)
            {
                GameObject fromDb = ObjectDB.instance.m_items.FirstOrDefault(go => go != null && go.name == name);
                if (fromDb != null) return fromDb;
            }

            return Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(go => go.IsPrefabAsset && go.name == name);
        }

        // Puts the mod prefabs and mod item prefabs into the scene's registry; adding twice changes nothing.
        internal void RegisterPrefabs(ZNetScene scene)
        {
            IEnumerable<GameObject> prefabs = Prefabs.Select(p => p.Prefab)
                .Concat(ItemManager.Instance.Items.Select(i => i.ItemPrefab));
            foreach (GameObject prefab in prefabs)
            {
                if (prefab == null) continue;
                int hash = prefab.name.GetStableHashCode();
                if (scene.m_namedPrefabs.ContainsKey(hash)) continue;
                scene.m_prefabs.Add(prefab);
                scene.m_namedPrefabs[hash] = prefab;
            }
        }
    }
}
