// Stand-in for Jotunn (the modding library), not Jotunn itself: only the types and members that src/
// calls. CustomItem clones its base prefab from ObjectDB, ItemManager.AddItem registers the item and its
// recipe in ObjectDB, and the translations added go to the game's Localization stand-in.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount, AmountPerLevel;
        public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
    }

    public class ItemConfig
    {
        public string Name, Description, CraftingStation;
        public int MinStationLevel;
        public RequirementConfig[] Requirements;
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        // the clones are kept as prefabs, outside the live scene
        static GameObject prefabs;
        static Transform Prefabs
        {
            get
            {
                if (!prefabs) { prefabs = new GameObject("JotunnPrefabs"); prefabs.SetActive(false); }
                return prefabs.transform;
            }
        }
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public Configs.ItemConfig Config { get; }

        public CustomItem(string name, string basePrefabName, Configs.ItemConfig config)
        {
            GameObject source = ObjectDB.instance.GetItemPrefab(basePrefabName);
            ItemPrefab = UnityEngine.Object.Instantiate(source, Prefabs);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            ItemDrop.m_itemData.m_shared.m_name = config.Name;
            ItemDrop.m_itemData.m_shared.m_description = config.Description;
            Config = config;
        }
    }

    public class CustomLocalization
    {
        public void AddTranslation(ref string language, Dictionary<string, string> tokens)
        {
            foreach (var t in tokens) Localization.AddWord(language, t.Key, t.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public static class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;
        /// <summary>Raised by the host once the game's prefabs exist.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public readonly List<Entities.CustomItem> Items = new List<Entities.CustomItem>();
        public bool AddItem(Entities.CustomItem item)
        {
            Items.Add(item);
            ObjectDB.instance.m_items.Add(item.ItemPrefab);
            return true;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        readonly Entities.CustomLocalization loc = new Entities.CustomLocalization();
        public Entities.CustomLocalization GetLocalization() => loc;
    }
}

namespace Jotunn.Extensions { }
namespace Jotunn.Utils { }
