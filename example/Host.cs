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
    public sealed partial class Host
    {
        /// <summary>
        /// Start sets World through World.Layout, and it stays null on a Host made any other way.
        /// Player, Find and almost every command reach the game through it.
        /// </summary>
        public World World { get; private set; }
        public Plugin Plugin { get; private set; }
        public Player Player => World.Player;
        public string Data { get; private set; }
        public string ConfigFile => Path.Combine(Paths.ConfigPath, "WispShovel.cfg");
        /// <summary>
        /// The clock and frames together pace RunFrames. frames counts every frame since this Host
        /// was made, so each frame's due time is measured from the start rather than from the frame
        /// before, and a late frame does not push the later ones back.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private long frames;
        /// <summary>
        /// The number of MessageHud messages that Execute has already returned. Each Execute
        /// appends only the entries from this index on, so every message is shown exactly once.
        /// </summary>
        private int shownMessages;

        /// <summary>
        /// Start accepts only single, server, host and client. Start, Status and Execute's default
        /// spawn choice all branch on this string.
        /// </summary>
        public string Role { get; private set; }
        // The server's port (the one listened on, or joined).
        public int Port { get; private set; }

        // Starts the game for a role: single, server (dedicated: no graphics device, no player), host
        // (a server with its own player) or client (joins 127.0.0.1 at port; port 0 for a server picks one).
        public static Host Start(string role, string data, int seed = 1, int port = 0)
        {
            // An unknown role throws before any static state (graphics device, config paths,
            // random seed) is touched, so no Stop is needed after the failure.
            if (Array.IndexOf(new[] { "single", "server", "host", "client" }, role) < 0) throw new ArgumentException("no role " + role);
            // "host" counts as a server too, so it listens and also keeps a player. Only "client"
            // joins.
            bool server = role == "server" || role == "host", client = role == "client";
            var host = new Host { Data = Path.GetFullPath(data), Role = role, Port = port };
            // Stop puts the device back to Null, so each Start must set it again here.
            EngineHost.GraphicsDeviceType = role == "server" ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
            EngineHost.DeclareShader("Custom/Creature", "_EmissionColor");
            // Seeding Unity's random generator first makes the layout and population repeatable
            // for the same seed.
            UnityEngine.Random.InitState(seed);
            // The paths must be set before the plug-in is created, so that its config file lands
            // under data/config. ConfigFile and Config look it up at this same location.
            Paths.ConfigPath = Path.Combine(host.Data, "config");
            Paths.CachePath = Path.Combine(host.Data, "cache");
            host.World = World.Layout(host.Data, seed, !client, server);
            // BepInEx loads the plug-in; Jotunn then announces the game's prefabs.
            host.Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            // Raised only after AddComponent has created the plug-in, so anything the plug-in
            // subscribes to when it is added receives the event.
            PrefabManager.RaiseVanillaPrefabsAvailable();
            // This subscribes before Initialize, so the first language setup already receives the
            // registered words.
            Localization.OnLanguageChange += FeedTranslations;
            Localization.Initialize("English");
            host.World.Populate(!client);
            // StartServer's return replaces Port, so with port 0 Port ends up holding the port
            // actually chosen. Its second argument is true only for the dedicated role.
            if (server) host.Port = ZNet.instance.StartServer(port, role == "server");
            if (client) host.Join();
            // Clients spawn with 2000 plus the data path's hash modulo 1000, always within
            // 2000..2999. The uint cast keeps a negative hash from giving a negative remainder,
            // and two clients with different data folders usually get different ids. Single and
            // host use 1000 + seed, so seed 1 gives 1001.
            if (role != "server") host.World.Spawn(client ? 2000 + (int)((uint)host.Data.GetStableHashCode() % 1000) : 1000 + seed);
            // Three frames let start-up settle before the host is handed back.
            host.RunFrames(3);
            return host;
        }

        // Joins the server at Port; done once the server peer (world id, admin-only settings) is there.
        private void Join()
        {
            // The second argument is the data folder's last name, e.g. "runs/a" gives "a".
            ZNet.instance.Connect(Port, Path.GetFileName(Data));
            // This waits up to 600 frames, about ten seconds at the 60-a-second pace, and stops
            // early once the server peer appears.
            for (int i = 0; i < 600 && ZNet.instance.GetServerPeer() == null; i++) RunFrames(1);
            // Stop runs before the throw, so the statics it resets (localization, sync manager,
            // engine, input) are clean for the next Start in the same process.
            if (ZNet.instance.GetServerPeer() == null) { Stop(); throw new InvalidOperationException("could not join 127.0.0.1:" + Port); }
        }

        // What the role's network shows: the port listened on, or the server joined.
        public string Status() => Role == "client" ? "joined 127.0.0.1:" + Port + " (world " + ZNet.instance.GetWorldUID() + ")"
            : Role == "single" ? "" : "listening on 127.0.0.1:" + Port + (Role == "server" ? " (dedicated, no player)" : " (with a local player)");

        // What the mod loader does for the game's language: the registered texts become its words.
        private static void FeedTranslations()
        {
            var words = LocalizationManager.Instance.GetLocalization();
            // English comes first and the selected language second, so for a key present in both,
            // the selected language's word is added last. When English is selected, the same words
            // are simply added twice.
            foreach (var language in new[] { "English", Localization.instance.GetSelectedLanguage() })
                foreach (var pair in words.GetTranslations(language)) Localization.instance.AddWord(pair.Key, pair.Value);
        }

        public bool Stopped { get; private set; }
        public void Stop()
        {
            // Stop may be called again (by quit, by a failed Join, or by a test) and does nothing
            // after the first time.
            if (Stopped) return;
            Stopped = true;
            // The game saves the character when it quits.
            if (World?.Player) { var profile = Game.instance.GetPlayerProfile(); profile.SavePlayerData(World.Player); profile.Save(); }
            // Unsubscribing and resetting these statics is what lets another Host Start in the
            // same process, as the tests do.
            Localization.OnLanguageChange -= FeedTranslations;
            Localization.Shutdown();
            SynchronizationManager.Instance.Reset();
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
                // The due time for frame n is n*1000/60 ms in integer division, e.g. frame 30 is
                // due at 500 ms. If the clock reads 480 the loop sleeps 20 ms. If the clock is
                // already past the due time, due is zero or less and the frame runs at once, which
                // is how lagging frames catch up.
                long due = ++frames * 1000 / 60 - clock.ElapsedMilliseconds;
                if (due > 0) Thread.Sleep((int)due);
            }
        }

        // Runs frames until the seconds have passed on the game's clock (frames that lag behind catch up fast).
        public void Wait(float seconds) { float end = Time.unscaledTime + seconds; do RunFrames(1); while (Time.unscaledTime < end); }

        /// <summary>
        /// Last picks the most recently registered config for this file, so a later ConfigFile for
        /// the same path wins. Enumerable.Last throws when none is registered.
        /// </summary>
        public ConfigFile Config => SynchronizationManager.Instance.CustomConfigs.Last(c => c.ConfigFilePath == Path.GetFullPath(ConfigFile));
        /// <summary>
        /// Takes the text "Section.Key", matched exactly and case-sensitively.
        /// </summary>
        public ConfigEntryBase Setting(string sectionAndKey) =>
            Config.Entries.FirstOrDefault(e => e.Definition.Section + "." + e.Definition.Key == sectionAndKey) ?? throw new ArgumentException("no setting " + sectionAndKey);
        public static string Text(string token) => Localization.instance.Localize(token);
        /// <summary>
        /// Items without a drop prefab are skipped. The result is null when none matches, which the
        /// callers turn into their own ArgumentException.
        /// </summary>
        public ItemDrop.ItemData Find(string prefab) => Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab);
        // Items without a word in the game's table show their prefab name.
        private static string Name(ItemDrop.ItemData item) { var t = Text(item.m_shared.m_name); return t.StartsWith("$") ? item.m_dropPrefab.name : t; }
        /// <summary>
        /// quality is the level being made. Resources needing 0 at that level are left out, and the
        /// rest read as "prefab amount" joined by commas.
        /// </summary>
        private static string Costs(Recipe recipe, int quality) =>
            string.Join(", ", recipe.m_resources.Where(r => r.GetAmount(quality) > 0).Select(r => r.m_resItem.name + " " + r.GetAmount(quality)));

        // Runs one script command, then a few frames; returns what it shows.
        public string Execute(string line)
        {
            // Blank and # lines return "" without running any frames or collecting messages.
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) return "";
            var o = new StringBuilder();
            // Commands joined by ';' run in the same moment (e.g. an attack and a pick-up before its answer).
            foreach (var part in line.Split(';'))
            {
                // A null separator splits on any whitespace and drops empty entries, so "give
                // Stone 5" gives give, Stone and 5.
                var f = part.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0) continue;
                // Each part's output goes on its own line.
                if (o.Length > 0) o.Append('\n');
                // quit joined to other commands ends the game at once, without another frame.
                if (f[0] == "quit") { if (report != null) o.Append(report().TrimStart('\n') + '\n'); Stop(); return o.Append("quit").ToString(); }
                // The listed exceptions become a "command: message" line and the remaining parts
                // still run. Any other exception leaves Execute.
                try { Command(f, o); }
                catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException || e is FormatException || e is NullReferenceException)
                {
                    o.Append(f[0] + ": " + e.Message);
                }
            }
            // Three frames run once per line, not once per part, which is why parts joined by ';'
            // happen in the same moment.
            RunFrames(3);
            Answer(o);
            // MessageHud is absent on a dedicated server, and an empty list then adds nothing.
            var messages = MessageHud.instance ? MessageHud.instance.m_messages : new List<KeyValuePair<MessageHud.MessageType, string>>();
            for (; shownMessages < messages.Count; shownMessages++) o.Append("\nmessage: " + messages[shownMessages].Value);
            return o.ToString().Trim('\n');
        }

        private void Command(string[] f, StringBuilder o)
        {
            switch (f[0])
            {
                case "give":
                    // The amount defaults to 1, and text that is not a number throws
                    // FormatException, caught by Execute.
                    int amount = f.Length > 2 ? int.Parse(f[2]) : 1;
                    var prefab = PrefabManager.Instance.GetPrefab(f[1]) ?? throw new ArgumentException("no item " + f[1]);
                    // AddItem returns null when the inventory has no room.
                    o.Append(Player.GetInventory().AddItem(prefab, amount) != null ? "gave " + amount + " " + f[1] : "no room for " + f[1]);
                    break;
                case "craft":
                case "upgrade":
                    // Takes the first recipe whose item prefab name matches.
                    var recipe = ObjectDB.instance.m_recipes.Find(r => r.m_item && r.m_item.name == f[1]) ?? throw new ArgumentException("no recipe for " + f[1]);
                    var upgrade = f[0] == "upgrade" ? Find(f[1]) ?? throw new ArgumentException("no " + f[1] + " to upgrade") : null;
                    // Costs are read before crafting because DoCrafting raises the upgraded item's
                    // quality. A new item costs quality 1 amounts, and upgrading a quality 2 item
                    // shows the quality 3 amounts.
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
                    // The animation trigger count taken before the press tells whether the swing
                    // started. Stamina is kept to show what the swing cost.
                    int before = anim.Count; float stamina = Player.m_stamina;
                    var hand = Hand();
                    // Settlement snapshots ground, stone and durability before the swing, and
                    // gives null unless the shovel is in hand. attackedAt makes Answer hold frames
                    // until 0.45 s after this moment.
                    var settled = Settlement(hand); attackedAt = Time.time;
                    // The button is held for exactly one frame, like a single click.
                    ZInput.SetButton("Attack", true); RunFrames(1); ZInput.SetButton("Attack", false);
                    // The report is kept only when a swing started, so a refused attack prints no
                    // settlement.
                    if (anim.Count > before) report = settled;
                    o.Append("attack with " + (hand == null ? "bare hands" : Name(hand)) + ": " + (anim.Count > before
                        ? $"started ({anim[anim.Count - 1]}, stamina {stamina:0} -> {Player.m_stamina:0})" : "none"));
                    break;
                case "set":
                    var entry = Setting(f[1]);
                    // The text is parsed into the setting's type, and a parse error becomes the
                    // command's error line via Execute's catch. The value read back shows any
                    // clamping.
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
                    // The last child of the display point is taken as the visual just hung.
                    var display = World.Stand.m_displayPoint.GetChild(World.Stand.m_displayPoint.childCount - 1);
                    o.Append("item stand shows " + f[1] + ": " + display.GetComponents<WispStandOrientation>().Length + " alignment marker(s), visual at " + (display.Find("visual") ?? display).position);
                    break;
                case "wait": Wait(Num(f[1])); o.Append("waited " + f[1] + " s"); break;
                case "show": Show(f.Length > 1 ? f[1] : "state", o); break;
                // Shovel commands are tried first, then network ones. A word that neither knows
                // shows as "command: unknown command".
                default: if (!ShovelCommand(f, o) && !NetCommand(f, o)) throw new ArgumentException("unknown command"); break;
            }
        }

        private void Show(string what, StringBuilder o)
        {
            var shovel = PrefabManager.Instance.GetPrefab(ShovelItemFactory.PrefabName);
            if (what == "config")
            {
                o.Append("config " + Path.GetRelativePath(Environment.CurrentDirectory, ConfigFile) + ":");
                // Only section headers and "key = value" lines are kept. A header starts a new
                // indented line, and each setting follows as " key=value;".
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
                // Components the plug-in did not add are filtered out, and "none" shows when there
                // are none at all.
                o.Append("\nclient parts: " + string.Join(", ", new Component[] { Plugin.GetComponent<ShovelControls>(), Plugin.GetComponent<AreaPreview>(), Plugin.GetComponent<NetworkActions>() }.Where(c => c).Select(c => c.GetType().Name).DefaultIfEmpty("none")));
            }
            else if (what == "tool") ShowTool(o);
            else if (what == "menu")
            {
                var menu = shovel.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
                o.Append("menu: " + string.Join("; ", menu.m_pieces.Select(p => p.GetComponent<Piece>()).Select(p =>
                    Text(p.m_name) + " [" + (p.m_icon.texture.name == "" ? "shovel icon" : p.m_icon.texture.name) + "]" + string.Concat(p.m_resources.Select(r => " needs " + r.m_resItem.name + " " + r.m_amount)))));
            }
            else
            {
                // "state" and any word not handled above end up here.
                var items = Player.GetInventory().GetAllItems();
                o.Append("inventory: " + string.Join(", ", items.Select(i => i.m_dropPrefab.name +
                    (i.m_shared.m_maxStackSize > 1 ? " " + i.m_stack : $" q{i.m_quality} {i.m_durability:0}/{i.GetMaxDurability():0}") + (i.m_equipped ? " (equipped)" : "")).DefaultIfEmpty("empty")));
                // FindObjectsOfTypeAll also finds inactive objects, so the total counts every
                // clearer, whether switched on or not.
                var clearers = Resources.FindObjectsOfTypeAll<Demister>().Where(d => d.name == "WispShovelMistClear").ToList();
                o.Append($"\nmist clearing: {(shovel.transform.Find("attach/WispShovelMistClear").gameObject.activeSelf ? "on" : "off")} ({clearers.Count(d => d.gameObject.activeSelf)} of {clearers.Count} clearers active)");
            }
        }
    }
}
