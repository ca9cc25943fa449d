// The example host: does what the game, BepInEx and Jotunn do around the plug-in (start the game for a
// role with a data folder, load the plug-in, run frames) and what a player does at the keyboard (the
// script commands). The tests start the plug-in through this class too.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using WispShovel.Valheim;

namespace WispShovel.Example
{
    public sealed class Host
    {
        public World World { get; private set; }
        public Plugin Plugin { get; private set; }
        public Player Player => World.Player;
        public string Data { get; private set; }
        public string ConfigFile => Path.Combine(Paths.ConfigPath, "WispShovel.cfg");
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private long frames;
        private int shownMessages;

        // Starts the game for a role ("single" or "server" here; the multiplayer roles come with the network).
        public static Host Start(string role, string data, int seed = 1)
        {
            if (role != "single" && role != "server") throw new ArgumentException("role " + role + " is not yet supported");
            var host = new Host { Data = Path.GetFullPath(data) };
            EngineHost.GraphicsDeviceType = role == "server" ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
            EngineHost.DeclareShader("Custom/Creature", "_EmissionColor");
            UnityEngine.Random.InitState(seed);
            Paths.ConfigPath = Path.Combine(host.Data, "config");
            Paths.CachePath = Path.Combine(host.Data, "cache");
            host.World = World.Layout(host.Data, seed, true, role == "server");
            // BepInEx loads the plug-in; Jotunn then announces the game's prefabs.
            host.Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            Localization.OnLanguageChange += FeedTranslations;
            Localization.Initialize("English");
            host.World.Populate();
            if (role != "server") host.World.Spawn(1000 + seed);
            host.RunFrames(3);
            return host;
        }

        // What the mod loader does for the game's language: the registered texts become its words.
        private static void FeedTranslations()
        {
            var words = LocalizationManager.Instance.GetLocalization();
            foreach (var language in new[] { "English", Localization.instance.GetSelectedLanguage() })
                foreach (var pair in words.GetTranslations(language)) Localization.instance.AddWord(pair.Key, pair.Value);
        }

        public void Stop()
        {
            Localization.OnLanguageChange -= FeedTranslations;
            Localization.Shutdown();
            EngineHost.Reset();
            ZInput.Reset();
            EngineHost.GraphicsDeviceType = GraphicsDeviceType.Null;
        }

        // Runs frames at about 60 a second on the real clock.
        public void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                EngineHost.RunFrame();
                ZInput.EndFrame();
                long due = ++frames * 1000 / 60 - clock.ElapsedMilliseconds;
                if (due > 0) Thread.Sleep((int)due);
            }
        }

        public void Wait(float seconds) => RunFrames(Math.Max(1, (int)(seconds * 60f)));

        public ConfigFile Config => SynchronizationManager.Instance.CustomConfigs.Last(c => c.ConfigFilePath == Path.GetFullPath(ConfigFile));
        public ConfigEntryBase Setting(string sectionAndKey) =>
            Config.Entries.FirstOrDefault(e => e.Definition.Section + "." + e.Definition.Key == sectionAndKey) ?? throw new ArgumentException("no setting " + sectionAndKey);
        public static string Text(string token) => Localization.instance.Localize(token);
        public ItemDrop.ItemData Find(string prefab) => Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab);
        // Items without a word in the game's table show their prefab name.
        private static string Name(ItemDrop.ItemData item) { var t = Text(item.m_shared.m_name); return t.StartsWith("$") ? item.m_dropPrefab.name : t; }
        private static string Costs(Recipe recipe, int quality) =>
            string.Join(", ", recipe.m_resources.Where(r => r.GetAmount(quality) > 0).Select(r => r.m_resItem.name + " " + r.GetAmount(quality)));

        // Runs one script command, then a few frames; returns what it shows.
        public string Execute(string line)
        {
            var f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 0 || f[0].StartsWith("#")) return "";
            var o = new StringBuilder();
            try { Command(f, o); }
            catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException || e is FormatException || e is NullReferenceException)
            {
                o.Append(f[0] + ": " + e.Message);
            }
            RunFrames(3);
            var messages = MessageHud.instance ? MessageHud.instance.m_messages : new List<KeyValuePair<MessageHud.MessageType, string>>();
            for (; shownMessages < messages.Count; shownMessages++) o.Append("\nmessage: " + messages[shownMessages].Value);
            return o.ToString().Trim('\n');
        }

        private void Command(string[] f, StringBuilder o)
        {
            switch (f[0])
            {
                case "give":
                    int amount = f.Length > 2 ? int.Parse(f[2]) : 1;
                    var prefab = PrefabManager.Instance.GetPrefab(f[1]) ?? throw new ArgumentException("no item " + f[1]);
                    o.Append(Player.GetInventory().AddItem(prefab, amount) != null ? "gave " + amount + " " + f[1] : "no room for " + f[1]);
                    break;
                case "craft":
                case "upgrade":
                    var recipe = ObjectDB.instance.m_recipes.Find(r => r.m_item && r.m_item.name == f[1]) ?? throw new ArgumentException("no recipe for " + f[1]);
                    var upgrade = f[0] == "upgrade" ? Find(f[1]) ?? throw new ArgumentException("no " + f[1] + " to upgrade") : null;
                    string costs = Costs(recipe, upgrade == null ? 1 : upgrade.m_quality + 1);
                    var item = InventoryGui.DoCrafting(Player, recipe, upgrade, out var error);
                    o.Append(item == null ? "cannot " + f[0] + " " + f[1] + ": " + error
                        : (upgrade == null ? "crafted " : "upgraded ") + Name(item) + " to quality " + item.m_quality + $" (durability {item.m_durability:0}/{item.GetMaxDurability():0}) using " + costs);
                    break;
                case "equip":
                    var equip = Find(f[1]) ?? throw new ArgumentException("no " + f[1] + " in the inventory");
                    o.Append(Player.EquipItem(equip) ? "equipped " + Name(equip) : "cannot equip " + f[1]);
                    break;
                case "attack":
                    var anim = Player.GetZAnim().m_triggers;
                    int before = anim.Count; float stamina = Player.m_stamina;
                    ZInput.SetButton("Attack", true); RunFrames(1); ZInput.SetButton("Attack", false);
                    var hand = Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_equipped);
                    o.Append("attack with " + (hand == null ? "bare hands" : Name(hand)) + ": " + (anim.Count > before
                        ? $"started ({anim[anim.Count - 1]}, stamina {stamina:0} -> {Player.m_stamina:0})" : "none"));
                    break;
                case "set":
                    var entry = Setting(f[1]);
                    entry.SetSerializedValue(f[2]);
                    o.Append(f[1] + " = " + entry.GetSerializedValue());
                    break;
                case "language":
                    Localization.instance.SetLanguage(f[1]);
                    o.Append("language " + f[1] + ": " + Text(ShovelItemFactory.NameToken));
                    break;
                case "stand":
                    var hang = Find(f[1]) ?? throw new ArgumentException("no " + f[1] + " in the inventory");
                    World.Stand.SetItem(hang);
                    var display = World.Stand.m_displayPoint.GetChild(World.Stand.m_displayPoint.childCount - 1);
                    o.Append("item stand shows " + f[1] + ": " + display.GetComponents<WispStandOrientation>().Length + " alignment marker(s), visual at " + (display.Find("visual") ?? display).position);
                    break;
                case "wait": Wait(float.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture)); o.Append("waited " + f[1] + " s"); break;
                case "show": Show(f.Length > 1 ? f[1] : "state", o); break;
                default: throw new ArgumentException("unknown command");
            }
        }

        private void Show(string what, StringBuilder o)
        {
            var shovel = PrefabManager.Instance.GetPrefab(ShovelItemFactory.PrefabName);
            if (what == "config")
            {
                o.Append("config " + Path.GetRelativePath(Environment.CurrentDirectory, ConfigFile) + ":");
                foreach (var line in File.ReadAllLines(ConfigFile).Select(l => l.Trim()).Where(l => l.StartsWith("[") || l.Contains(" = ")))
                    o.Append(line.StartsWith("[") ? "\n  " + line : " " + line.Replace(" = ", "=") + ";");
            }
            else if (what == "item")
            {
                var s = shovel.GetComponent<ItemDrop>().m_itemData.m_shared;
                var hoe = PrefabManager.Instance.GetPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.m_shared;
                var attach = shovel.transform.Find("attach");
                var model = attach.Find("visual/WispShovelModel");
                o.Append($"item {shovel.name} ({s.m_name} \"{Text(s.m_name)}\", {s.m_description}): icon {s.m_icons.Length}, stack {s.m_maxStackSize}, max quality {s.m_maxQuality}, animation {s.m_attack.m_attackAnimation} ({s.m_animationState}), damage {s.m_damages.GetTotalDamage()}");
                o.Append($"\nhoe unchanged: {hoe.m_name}, max quality {hoe.m_maxQuality}, animation {hoe.m_attack.m_attackAnimation}, damage {hoe.m_damages.GetTotalDamage()}");
                o.Append("\nmodel: " + string.Join(", ", model.GetComponentsInChildren<Renderer>(true).Select(r => r.name + " (" + r.sharedMaterial.name + ")")));
                var light = shovel.GetComponentInChildren<Light>(true);
                o.Append("\nlight under " + light.transform.parent.name + "; mist clearer under " + attach.Find("WispShovelMistClear")?.parent.name + "; back anchor " + (shovel.transform.Find("attach_back") ? "copied" : "missing"));
                o.Append("\nclient parts: " + string.Join(", ", new Component[] { Plugin.GetComponent<ShovelControls>(), Plugin.GetComponent<AreaPreview>(), Plugin.GetComponent<NetworkActions>() }.Where(c => c).Select(c => c.GetType().Name).DefaultIfEmpty("none")));
            }
            else if (what == "menu")
            {
                var menu = shovel.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
                o.Append("menu: " + string.Join("; ", menu.m_pieces.Select(p => p.GetComponent<Piece>()).Select(p =>
                    Text(p.m_name) + " [" + (p.m_icon.texture.name == "" ? "shovel icon" : p.m_icon.texture.name) + "]" + string.Concat(p.m_resources.Select(r => " needs " + r.m_resItem.name + " " + r.m_amount)))));
            }
            else
            {
                var items = Player.GetInventory().GetAllItems();
                o.Append("inventory: " + string.Join(", ", Player.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name +
                    (i.m_shared.m_maxStackSize > 1 ? " " + i.m_stack : $" q{i.m_quality} {i.m_durability:0}/{i.GetMaxDurability():0}") + (i.m_equipped ? " (equipped)" : "")).DefaultIfEmpty("empty")));
                var clearers = Resources.FindObjectsOfTypeAll<Demister>().Where(d => d.name == "WispShovelMistClear").ToList();
                o.Append($"\nmist clearing: {(shovel.transform.Find("attach/WispShovelMistClear").gameObject.activeSelf ? "on" : "off")} ({clearers.Count(d => d.gameObject.activeSelf)} of {clearers.Count} clearers active)");
            }
        }
    }
}
