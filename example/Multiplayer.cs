// The example host's multiplayer commands: what a server's or client's console shows of the network
// (peers, terrain owners, the saved world, the journal) and waiting for something to happen on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;
using WispShovel.Valheim;

namespace WispShovel.Example
{
    public sealed partial class Host
    {
        // Runs a multiplayer command; false when the command is not one.
        private bool NetCommand(string[] f, StringBuilder o)
        {
            switch (f[0])
            {
                case "peers":
                    o.Append("peers: " + string.Join(", ", ZNet.instance.GetPeers().Select(p => p.m_server ? "the server" :
                        p.m_playerName + (p.m_characterID.IsNone() ? "" : " (player " + ZDOMan.instance.GetZDO(p.m_characterID).GetLong(ZDOVars.s_playerID) + ")")).DefaultIfEmpty("none")));
                    break;
                case "goto":
                    float x = Num(f[1]), z = Num(f[2]);
                    Player.transform.position = new Vector3(x, World.GroundAt(x, z), z);
                    if (GameCamera.instance) GameCamera.instance.transform.position = Player.GetEyePoint();
                    o.Append($"player at {x:0.#} {z:0.#}");
                    break;
                case "owner": o.Append(Owner(Num(f[1]), Num(f[2]))); break;
                case "waitfor":
                    // Runs frames until the condition holds (at most 60 seconds).
                    Func<bool> done = f[1] switch
                    {
                        "peer" => () => ZNet.instance.GetPeers().Count(p => !p.m_characterID.IsNone()) >= (f.Length > 2 ? int.Parse(f[2]) : 1),
                        "owner" => () => Terrain(Num(f[2]), Num(f[3]))?.IsOwner() == true,
                        "settled" => () => !Player.GetInventory().GetAllItems().Any(i => i.m_customData.ContainsKey(PendingTerrainSettlement.Key)),
                        _ => throw new ArgumentException("waitfor peer [n] | owner x z | settled"),
                    };
                    var start = Time.unscaledTime;
                    while (!done() && Time.unscaledTime - start < 60f) RunFrames(1);
                    o.Append((done() ? "" : "timed out: ") + string.Join(" ", f.Skip(1)) + $" after {Time.unscaledTime - start:0.0} s");
                    if (f[1] == "owner") o.Append("\n" + Owner(Num(f[2]), Num(f[3])));
                    break;
                case "get":
                    o.Append(string.Join("; ", f.Skip(1).Select(k => k + " = " + Setting(k).GetSerializedValue())));
                    break;
                case "ward":
                    World.Ward.SetEnabled(f[1] == "on");
                    o.Append("ward of player " + World.OtherPlayerId + " " + (f[1] == "on" ? "enabled" : "disabled"));
                    break;
                case "freeze":
                    // The game hangs without running frames (as a busy server does); messages wait meanwhile.
                    System.Threading.Thread.Sleep((int)(Num(f[1]) * 1000f));
                    o.Append("froze " + f[1] + " s");
                    break;
                case "saved": o.Append(Saved(Num(f[1]), Num(f[2]))); break;
                case "journal": o.Append(Journal()); break;
                default: return false;
            }
            return true;
        }

        // The terrain ZDO of the zone at x z (its compiler, once this process has it).
        private static ZDO Terrain(float x, float z)
        {
            var compiler = TerrainComp.FindTerrainCompiler(new Vector3(x, 0f, z));
            return compiler ? compiler.GetComponent<ZNetView>().GetZDO() : null;
        }

        private static string Owner(float x, float z)
        {
            var zone = ZoneSystem.GetZone(new Vector3(x, 0f, z));
            var zdo = Terrain(x, z);
            long owner = zdo?.GetOwner() ?? 0;
            var peer = ZNet.instance.GetPeer(owner);
            return $"terrain of zone {zone.x},{zone.y}: " + (zdo == null ? "not here" : owner == 0 ? "no owner" : owner == ZNet.GetUID() ? "owned here"
                : peer == null ? "owned by " + owner : "owned by " + (peer.m_server ? "the server" : peer.m_playerName)) + (zdo == null ? "" : $" (revision {zdo.DataRevision})");
        }

        // Reads the saved world file and compares the zone's saved terrain with the live one.
        private string Saved(float x, float z)
        {
            var live = Terrain(x, z);
            string path = ZNet.instance.m_worldSavePath;
            if (live == null || !File.Exists(path)) return "saved world: none";
            var current = ZDOMan.instance;
            var saved = new ZDOMan();
            ZDOMan.instance = current;
            saved.Load(File.ReadAllBytes(path));
            var zdo = saved.GetZDO(live.m_uid);
            int key = "TerrainCompData".GetStableHashCode();
            var (a, b) = (zdo?.GetByteArray(key), live.GetByteArray(key));
            return $"saved world: {saved.GetAllZDOs().Count()} objects; terrain of zone at {x:0.#} {z:0.#} " + (zdo == null ? "missing" :
                $"revision {zdo.DataRevision}, " + (a != null && b != null && a.SequenceEqual(b) ? "edits as live" : a == null ? "no edits" : "older than live"));
        }

        // The server's operation journal: each operation's outcome (the file's records: a type byte, the
        // payload, a 32-byte hash; begin = id, sender, digest; finish = id, result).
        private static string Journal()
        {
            var file = Directory.Exists(Path.Combine(Paths.CachePath, "WispShovel", "operations"))
                ? Directory.GetFiles(Path.Combine(Paths.CachePath, "WispShovel", "operations"), "*.journal").FirstOrDefault() : null;
            if (file == null) return "journal: empty";
            byte[] d;
            using (var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { d = new byte[s.Length]; s.ReadExactly(d); }
            var ops = new List<(Guid id, string state)>();
            for (int i = 4; i < d.Length; i += d[i] == 1 ? 89 : 50)
            {
                var id = new Guid(d.AsSpan(i + 1, 16));
                int at = ops.FindIndex(op => op.id == id);
                if (d[i] == 1 && at < 0) ops.Add((id, "open"));
                else if (d[i] == 2 && at >= 0) ops[at] = (id, d[i + 17] == 1 ? "changed" : "unchanged");
            }
            return $"journal: {ops.Count} operation(s): " + string.Join(", ", ops.Select(op => op.id.ToString()[..8] + " " + op.state));
        }
    }
}
