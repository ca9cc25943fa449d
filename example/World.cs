// The example host's layout of the stand-in game: the managers, the vanilla prefabs the plug-in asks for,
// and a small world (terrain around the player, a forge, an item stand, a no-build location, another
// player's ward). It is the host's part, not the plug-in's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;

namespace WispShovel.Example
{
    public sealed class World
    {
        public const long OtherPlayerId = 4242;
        public GameObject Main;
        public ItemStand Stand;
        public PrivateArea Ward;
        public Location Ruin;
        public Player Player;
        private GameObject compiler;
        private readonly Func<float, float, float> heightAt;

        private World(int seed)
        {
            // Gentle hills around height 30, shifted by the seed.
            heightAt = (x, z) => 30f + 2f * MathF.Sin((x + seed * 13f) / 19f) + 1.5f * MathF.Cos((z - seed * 7f) / 23f);
        }

        public float GroundAt(float x, float z) => heightAt(x, z);

        // The game's managers and vanilla prefabs; the plug-in registers its item into these.
        public static World Layout(string data, int seed, bool isServer, bool openServer)
        {
            var w = new World(seed);
            w.Main = new GameObject("_GameMain");
            var net = w.Main.AddComponent<ZNet>();
            net.m_isServer = isServer; net.m_openServer = openServer;
            net.m_worldUID = 1 + ((long)Path.GetFullPath(data).GetStableHashCode() & 0x7fffffff) * 1000 + seed;
            net.m_worldSavePath = Path.Combine(data, "worlds", "world.db");
            w.Main.AddComponent<ZNetScene>();
            w.Main.AddComponent<ObjectDB>();
            w.Main.AddComponent<ZoneSystem>();
            w.Main.AddComponent<ClutterSystem>();
            w.Main.AddComponent<Game>().m_playerProfile = new PlayerProfile { m_filename = Path.Combine(data, "characters", "player.fch") };
            w.Main.AddComponent<MessageHud>();
            var hud = w.Main.AddComponent<Hud>();
            hud.m_buildHud = new GameObject("BuildHud");
            hud.m_buildHud.transform.SetParent(w.Main.transform, false);
            hud.m_buildHud.SetActive(false);
            var label = new GameObject("PieceDescription");
            label.transform.SetParent(hud.m_buildHud.transform, false);
            hud.m_pieceDescription = label.AddComponent<TMP_Text>();
            w.Vanilla();
            return w;
        }

        private static GameObject Prefab(string name, params Type[] types)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            foreach (var t in types) go.AddComponent(t);
            ZNetScene.instance.AddPrefab(go);
            return go;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 position, Vector3 euler)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = position;
            go.transform.localRotation = Quaternion.Euler(euler.x, euler.y, euler.z);
            return go;
        }

        private static void Box(GameObject go, Vector3 center, Vector3 size, Material material)
        {
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name, bounds = new Bounds(center, size) };
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        private static ItemDrop.ItemData.SharedData Item(string name, int stack)
        {
            var go = Prefab(name, typeof(ItemDrop));
            var data = go.GetComponent<ItemDrop>().m_itemData;
            data.m_dropPrefab = go;
            data.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            data.m_shared.m_maxStackSize = stack;
            ObjectDB.instance.m_items.Add(go);
            return data.m_shared;
        }

        private static Sprite Icon(string name) =>
            Sprite.Create(new Texture2D(64, 64) { name = name }, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));

        private void Vanilla()
        {
            foreach (var (name, stack) in new[] { ("Stone", 50), ("Silver", 30), ("Iron", 30), ("RoundLog", 50), ("Demister", 1) }) Item(name, stack);
            var shader = Shader.Find("Custom/Creature");

            // The hoe: a tool with an attack, a visual of two named renderers and a terrain build table.
            var hoe = Item("Hoe", 1);
            hoe.m_maxQuality = 3; hoe.m_useDurability = true;
            hoe.m_attack = new Attack { m_attackAnimation = "swing_hoe", m_attackStamina = 10f };
            hoe.m_damages.m_blunt = 5f;
            var visual = Child(Child(ZNetScene.instance.GetPrefab("Hoe".GetStableHashCode()), "attach", Vector3.zero, Vector3.zero), "visual", Vector3.zero, Vector3.zero);
            Box(Child(visual, "blade", new Vector3(0f, 0f, 0.9f), Vector3.zero), Vector3.zero, new Vector3(0.25f, 0.03f, 0.15f), new Material(shader) { name = "hoe_blade" });
            Box(Child(visual, "handle", new Vector3(0f, 0f, 0.4f), Vector3.zero), Vector3.zero, new Vector3(0.04f, 0.04f, 1f), new Material(shader) { name = "hoe_handle" });
            var table = new GameObject("_HoePieceTable");
            table.SetActive(false);
            hoe.m_buildPieces = table.AddComponent<PieceTable>();
            foreach (var (name, text) in new[] { ("raise_v2", "Raise the ground."), ("paved_road_v2", "Pave the ground."), ("mud_road_v2", "Level the ground."), ("path_v2", "Clear a path.") })
            {
                var piece = Prefab(name, typeof(Piece));
                var p = piece.GetComponent<Piece>();
                p.m_name = "$piece_" + name; p.m_description = text; p.m_icon = Icon(name);
                if (name == "raise_v2") piece.AddComponent<TerrainOp>().m_settings.m_raise = true;
                hoe.m_buildPieces.m_pieces.Add(piece);
            }

            // The snow shovel: the attack animation the plug-in borrows and a visual with a mesh.
            var shovel = Item("Shovel", 1);
            shovel.m_animationState = ItemDrop.ItemData.AnimationState.TwoHanded;
            shovel.m_attack = new Attack { m_attackAnimation = "shovel_dig", m_attackChainLevels = 2 };
            var shovelVisual = Child(Child(ZNetScene.instance.GetPrefab("Shovel".GetStableHashCode()), "attach", Vector3.zero, Vector3.zero), "Visual", Vector3.zero, new Vector3(90f, 0f, 0f));
            Box(shovelVisual, new Vector3(0f, 0.6f, 0f), new Vector3(0.3f, 1.4f, 0.05f), new Material(shader) { name = "shovel" });

            // A weapon with a mist clearer among its children.
            var sword = Item("SwordMistwalker", 1);
            sword.m_attack = new Attack { m_attackAnimation = "swing_longsword", m_attackStamina = 15f };
            sword.m_damages.m_slash = 55f;
            Child(Child(ZNetScene.instance.GetPrefab("SwordMistwalker".GetStableHashCode()), "attach", Vector3.zero, Vector3.zero), "demister", Vector3.zero, Vector3.zero).AddComponent<Demister>();

            var forge = Prefab("forge", typeof(Piece), typeof(CraftingStation));
            forge.GetComponent<CraftingStation>().m_name = "$piece_forge";
            var stand = Prefab("itemstand", typeof(ZNetView), typeof(ItemStand));
            stand.GetComponent<ItemStand>().m_displayPoint = Child(stand, "display", new Vector3(0f, 1f, 0.1f), Vector3.zero).transform;
            compiler = Prefab("_TerrainCompiler", typeof(ZNetView), typeof(TerrainComp));
            // The world's location table exists before the plug-in starts (its server indexes it then).
            var ruin = Prefab("RuinedTower", typeof(Location));
            ruin.GetComponent<Location>().m_exteriorRadius = 8f;
            ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefab = new ZoneSystem.AssetRef(ruin) });
            Prefab("guard_stone", typeof(ZNetView), typeof(Piece), typeof(PrivateArea)).GetComponent<PrivateArea>().m_radius = 8f;
            Prefab("Player", typeof(ZNetView), typeof(Player), typeof(ZSyncAnimation));
        }

        // A networked object that the world's save holds gets its instance bound to the saved ZDO, not a new one.
        private GameObject Place(string prefab, float x, float z, float yaw = 0f) =>
            ZNetScene.instance.CreateObject(ZNetScene.instance.GetPrefab(prefab.GetStableHashCode()), new Vector3(x, heightAt(x, z), z), Quaternion.Euler(0f, yaw, 0f), Saved(prefab, new Vector3(x, 0f, z)));

        // The saved ZDO of that prefab in the zone at point that has no instance yet (null: none).
        private static ZDO Saved(string prefab, Vector3 point) => ZDOMan.instance.GetAllZDOs().FirstOrDefault(zdo => zdo.GetPrefab() == prefab.GetStableHashCode() &&
            ZoneSystem.GetZone(zdo.GetPosition()) == ZoneSystem.GetZone(point) && !ZNetScene.instance.FindInstance(zdo.m_uid));

        // Loads the world's saved objects, as the game does at start: characters are not kept (their
        // players bring them), the server owns the rest.
        private static void Load(string path)
        {
            if (!File.Exists(path)) return;
            ZDOMan.instance.Load(File.ReadAllBytes(path));
            foreach (var zdo in ZDOMan.instance.GetAllZDOs().ToList())
                if (ZNetScene.instance.GetPrefab(zdo.GetPrefab())?.GetComponent<Player>()) ZDOMan.instance.DestroyZDO(zdo); else zdo.SetOwner(ZNet.GetUID());
        }

        // Terrain in the 5 x 5 zones around the origin (an edit needs the zones 64 m around it loaded), and
        // the world's objects, from the world's save where it has them. A client lays out only what is not
        // networked: the item stand, the ward and the terrain ZDOs arrive from the server.
        public void Populate(bool networked = true)
        {
            if (networked) Load(ZNet.instance.m_worldSavePath);
            var maps = new List<Heightmap>();
            for (int i = -2; i <= 2; i++)
                for (int j = -2; j <= 2; j++)
                {
                    var go = new GameObject("Heightmap " + i + "," + j);
                    go.transform.position = ZoneSystem.GetZonePos(new Vector2s(i, j));
                    var map = go.AddComponent<Heightmap>();
                    map.m_terrainCompilerPrefab = compiler;
                    map.Generate(heightAt);
                    maps.Add(map);
                    // A zone's saved terrain compiler shows its saved edits on the map.
                    if (Saved(compiler.name, go.transform.position) is { } edits)
                        ZNetScene.instance.CreateObject(compiler, edits.GetPosition(), Quaternion.identity, edits);
                }
            Place("forge", 4f, 6f);
            Ruin = Place("RuinedTower", 15f, 0f).GetComponent<Location>();
            ZoneSystem.instance.RegisterLocation(ZoneSystem.instance.m_locations[0], Ruin.transform.position);
            if (!networked) return;
            Stand = Place("itemstand", -3f, 5f, 30f).GetComponent<ItemStand>();
            Ward = Place("guard_stone", -15f, 0f).GetComponent<PrivateArea>();
            Ward.GetComponent<Piece>().SetCreator(OtherPlayerId);
            Ward.SetEnabled(true);
            // A server keeps every zone's terrain ZDO, at first without owner: it goes to the first
            // player standing in the zone.
            if (ZNet.instance.m_openServer)
                foreach (var map in maps) map.GetAndCreateTerrainCompiler().GetComponent<ZNetView>().GetZDO().SetOwner(0L);
        }

        // The local player at the origin, looking north, with the camera at their eyes; a saved
        // character (id, position, inventory) is loaded into it, as the game does.
        public Player Spawn(long playerId)
        {
            Player = Place("Player", 0f, 0f).GetComponent<Player>();
            Player.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_playerID, playerId);
            Player.SetLocalPlayer();
            var profile = Game.instance.GetPlayerProfile();
            if (profile.Load()) profile.LoadPlayerData(Player);
            Player.SetLookDir(Vector3.forward);
            var camera = new GameObject("GameCamera").AddComponent<GameCamera>();
            camera.transform.position = Player.GetEyePoint();
            return Player;
        }
    }
}
