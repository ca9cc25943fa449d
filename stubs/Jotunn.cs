// Stand-in for the Jotunn modding library (namespaces Jotunn, .Entities, .Managers, .Configs, .Utils,
// .Extensions): a small working replacement written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Extensions
{
    // The plug-in imports this namespace but calls none of its members.
    public static class ExtensionsNamespace { }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        // Prefab name of the station.
        public const string Forge = "forge";
    }

    public sealed class ItemConfig
    {
        internal readonly List<(string Item, int Amount, int AmountPerLevel)> Requirements = new List<(string, int, int)>();
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public string RepairStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public int StackSize { get; set; } = 1;
        public Sprite Icon { get; set; }
        public void AddRequirement(string item, int amount, int amountPerLevel) => Requirements.Add((item, amount, amountPerLevel));
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomRecipe
    {
        public CustomRecipe(Recipe recipe) { Recipe = recipe; }
        public Recipe Recipe { get; }
    }

    // An item cloned from a vanilla prefab, renamed, with the recipe built from its ItemConfig.
    public sealed class CustomItem
    {
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            if (itemConfig == null) throw new ArgumentNullException(nameof(itemConfig));
            var basePrefab = PrefabManager.Instance.GetPrefab(basePrefabName);
            if (!basePrefab) { System.Console.WriteLine($"[Warning:    Jotunn] CustomItem {name}: base prefab {basePrefabName} not found"); return; }
            ItemPrefab = Object.Instantiate(basePrefab, (Transform)null, false);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (!ItemDrop) return;
            // Instantiate copies serializable data, so the clone's shared item data is its own.
            if (ReferenceEquals(ItemDrop.m_itemData?.m_shared, basePrefab.GetComponent<ItemDrop>().m_itemData?.m_shared))
                throw new InvalidOperationException($"CustomItem {name}: the clone shares item data with {basePrefabName}");
            ItemDrop.m_itemData = ItemDrop.m_itemData.Clone();
            var shared = ItemDrop.m_itemData.m_shared;
            if (itemConfig.Name != null) shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null) shared.m_description = itemConfig.Description;
            if (itemConfig.Icon) shared.m_icons = new[] { itemConfig.Icon };
            shared.m_maxStackSize = itemConfig.StackSize;
            var resources = new List<Piece.Requirement>();
            foreach (var (item, amount, perLevel) in itemConfig.Requirements)
            {
                var prefab = PrefabManager.Instance.GetPrefab(item);
                resources.Add(new Piece.Requirement { m_resItem = prefab ? prefab.GetComponent<ItemDrop>() : null, m_amount = amount, m_amountPerLevel = perLevel, m_recover = true });
            }
            Recipe = new CustomRecipe(new Recipe
            {
                name = "Recipe_" + name, m_item = ItemDrop, m_resources = resources.ToArray(), m_minStationLevel = itemConfig.MinStationLevel,
                m_craftingStation = Station(itemConfig.CraftingStation), m_repairStation = Station(itemConfig.RepairStation)
            });
        }
        private static CraftingStation Station(string prefabName)
        {
            var prefab = string.IsNullOrEmpty(prefabName) ? null : PrefabManager.Instance.GetPrefab(prefabName);
            return prefab ? prefab.GetComponent<CraftingStation>() : null;
        }
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }
    }

    public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

    public sealed class CustomRPC
    {
        internal CustomRPC(string name, CoroutineHandler onServerReceive, CoroutineHandler onClientReceive)
        {
            Name = name; OnServerReceive = onServerReceive; OnClientReceive = onClientReceive;
        }
        public string Name { get; }
        // Host-facing: the coroutine a package arriving on the server / on a client runs.
        public CoroutineHandler OnServerReceive { get; }
        public CoroutineHandler OnClientReceive { get; }
        // Carries the package to the peer with that uid, where its receive coroutine runs.
        public void SendPackage(long target, ZPackage package)
        {
            if (!ZNet.instance) throw new InvalidOperationException("No network is running.");
            ZNet.instance.SendRpc(target, Name, package);
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        private readonly Dictionary<string, GameObject> custom = new Dictionary<string, GameObject>();

        public static event Action OnVanillaPrefabsAvailable;
        // Host-facing: the host raises this once the game's prefabs exist.
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        // Custom prefabs first, then the game's scene registry (keyed by the name's stable hash).
        public GameObject GetPrefab(string name)
        {
            if (custom.TryGetValue(name, out var prefab) && prefab) return prefab;
            return ZNetScene.instance ? ZNetScene.instance.GetPrefab(name.GetStableHashCode()) : null;
        }

        internal bool AddPrefab(GameObject prefab)
        {
            if (!prefab || (custom.TryGetValue(prefab.name, out var old) && old)) return false;
            custom[prefab.name] = prefab;
            return true;
        }
    }

    public sealed class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        private static readonly FieldInfo NamedPrefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");

        // Registers the item's prefab (refusing an incomplete item or a taken name), adds it and its recipe to
        // the game's item database and to the scene's prefab table (by name hash) when those exist.
        public bool AddItem(CustomItem item)
        {
            if (item == null || !item.ItemPrefab || !item.ItemDrop || !PrefabManager.Instance.AddPrefab(item.ItemPrefab)) return false;
            if (ZNetScene.instance && NamedPrefabs?.GetValue(ZNetScene.instance) is Dictionary<int, GameObject> named)
                named[item.ItemPrefab.name.GetStableHashCode()] = item.ItemPrefab;
            if (ObjectDB.instance)
            {
                ObjectDB.instance.m_items.Add(item.ItemPrefab);
                if (item.Recipe?.Recipe != null) ObjectDB.instance.m_recipes.Add(item.Recipe.Recipe);
            }
            return true;
        }
    }

    public sealed class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> languages = new Dictionary<string, Dictionary<string, string>>();

        // Later additions for the same language and key win.
        public void AddTranslation(ref string language, Dictionary<string, string> texts)
        {
            if (!languages.TryGetValue(language, out var table)) languages[language] = table = new Dictionary<string, string>();
            foreach (var pair in texts) table[pair.Key] = pair.Value;
        }

        // Host-facing: the texts registered for a language (empty if none).
        public IReadOnlyDictionary<string, string> GetTranslations(string language) =>
            languages.TryGetValue(language, out var table) ? table : new Dictionary<string, string>();
    }

    public sealed class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => localization;
    }

    public sealed class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();
        private readonly List<ConfigFile> configs = new List<ConfigFile>();
        // The registered files; entries tagged IsAdminOnly are the ones a server sends to clients.
        public IReadOnlyList<ConfigFile> CustomConfigs => configs;
        public void RegisterCustomConfig(ConfigFile config) { if (!configs.Contains(config)) configs.Add(config); }
        // Host-facing: forgets every registered file when the game stops, so a restarted game registers anew.
        public void Reset() => configs.Clear();

        // Server side, for a joining client: every admin-only entry as file name, section, key and value.
        internal void WriteAdminOnly(ZPackage pkg)
        {
            var list = configs.SelectMany(f => f.Entries.Where(IsAdminOnly)).ToList();
            pkg.Write(list.Count);
            foreach (var e in list)
            {
                pkg.Write(Path.GetFileName(e.ConfigFile.ConfigFilePath)); pkg.Write(e.Definition.Section);
                pkg.Write(e.Definition.Key); pkg.Write(e.GetSerializedValue());
            }
        }
        // Client side: takes the server's values for its own admin-only entries, without writing them to its file.
        internal void ApplyAdminOnly(ZPackage pkg)
        {
            for (int i = pkg.ReadInt(); i > 0; i--)
            {
                string file = pkg.ReadString(), section = pkg.ReadString(), key = pkg.ReadString(), value = pkg.ReadString();
                foreach (var e in configs.Where(f => Path.GetFileName(f.ConfigFilePath) == file).SelectMany(f => f.Entries).ToList())
                {
                    if (e.Definition.Section != section || e.Definition.Key != key || !IsAdminOnly(e)) continue;
                    bool save = e.ConfigFile.SaveOnConfigSet; e.ConfigFile.SaveOnConfigSet = false;
                    try { e.SetSerializedValue(value); } finally { e.ConfigFile.SaveOnConfigSet = save; }
                }
            }
        }
        private static bool IsAdminOnly(ConfigEntryBase e) =>
            e.Description?.Tags?.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true) == true;
    }

    public sealed class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();
        private readonly Dictionary<string, CustomRPC> rpcs = new Dictionary<string, CustomRPC>();

        // Registering a name again replaces the earlier handlers (a restarted plug-in registers anew).
        public CustomRPC AddRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive)
        {
            var rpc = new CustomRPC(name, serverReceive, clientReceive);
            rpcs[name] = rpc;
            return rpc;
        }

        public bool TryGetRPC(string name, out CustomRPC rpc) => rpcs.TryGetValue(name, out rpc);
    }
}
