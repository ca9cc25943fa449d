// Stand-in for the game's world, network and save types (global namespace): plain working
// replacement written from the plug-in's calls. The TCP network on loopback is in GameNetwork.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

/// <summary>
/// Models networked objects, world saves, wards and zone terrain for code running in one process,
/// with every data key made from the stable string hash. ZPackage gives the binary form shared by
/// ZDO, ZDOMan.Serialize/Load, PlayerProfile and TerrainComp. ZNetScene.CreateObject binds a
/// ZNetView to a new or given ZDO held in ZDOMan before activating the copy, and views stay valid
/// only while that ZDO stays registered. A Heightmap keeps base heights and paint per zone, while
/// TerrainComp keeps the zone's edits in its ZDO and adds them on top whenever Poke rebuilds the
/// map. ZNet.Save snapshots ZDOMan on the calling thread and writes the file on a background
/// thread, and SaveSystem's counter rises only once that write is done.
/// </summary>
public static class StringHashExtensions
{
    // Deterministic 32-bit FNV-1a over the UTF-16 code units; the same in every process and run.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) { hash = (hash ^ (byte)c) * 16777619; hash = (hash ^ (byte)(c >> 8)) * 16777619; }
            return (int)hash;
        }
    }
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>Binary package; reading past the end throws EndOfStreamException.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }

    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(byte v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZDOID v) { m_writer.Write(v.UserID); m_writer.Write(v.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray()
    {
        int count = ReadInt();
        if (count < 0 || count > Size() - GetPos()) throw new EndOfStreamException("Byte array runs past the package end.");
        return m_reader.ReadBytes(count);
    }
    public ZDOID ReadZDOID() { long user = ReadLong(); return new ZDOID(user, ReadUInt()); }
    public Vector3 ReadVector3() { float x = ReadSingle(), y = ReadSingle(); return new Vector3(x, y, ReadSingle()); }

    public byte[] GetArray() => m_stream.ToArray();
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) { if (pos < 0 || pos > Size()) throw new ArgumentOutOfRangeException(nameof(pos)); m_stream.Position = pos; }
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
}

/// <summary>One networked object's data: values keyed by name hash, owner, position and prefab.</summary>
public partial class ZDO
{
    public ZDOID m_uid;
    // Bumped by every data change, so peers can tell a newer copy.
    public uint DataRevision { get; set; }
    public uint OwnerRevision { get; private set; }
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private readonly Dictionary<int, object> m_data = new Dictionary<int, object>();

    public ZDO(ZDOID id, Vector3 position, int prefab) { m_uid = id; m_position = position; m_prefab = prefab; }

    public long GetOwner() => m_owner;
    public void SetOwner(long owner) { if (m_owner == owner) return; m_owner = owner; OwnerRevision++; }
    public bool IsOwner() => m_owner != 0 && m_owner == ZNet.GetUID();
    public bool HasOwner() => m_owner != 0;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) { m_position = position; DataRevision++; }
    public int GetPrefab() => m_prefab;

    private T Get<T>(int key, T fallback) => m_data.TryGetValue(key, out var value) && value is T typed ? typed : fallback;
    private void SetValue(int key, object value)
    {
        if (m_data.TryGetValue(key, out var old) && !(value is byte[]) && Equals(old, value)) return;
        m_data[key] = value; DataRevision++;
    }
    public int GetInt(int key, int fallback = 0) => Get(key, fallback);
    public long GetLong(int key, long fallback = 0L) => Get(key, fallback);
    public long GetLong(string key, long fallback = 0L) => Get(key.GetStableHashCode(), fallback);
    public bool GetBool(int key, bool fallback = false) => Get(key, fallback);
    public byte[] GetByteArray(int key, byte[] fallback = null) => Get(key, fallback);
    public void Set(int key, int value) => SetValue(key, value);
    public void Set(int key, long value) => SetValue(key, value);
    public void Set(string key, long value) => SetValue(key.GetStableHashCode(), value);
    public void Set(int key, bool value) => SetValue(key, value);
    public void Set(int key, byte[] value) => SetValue(key, value);

    // Saved form: id, prefab, position, owner, revisions, then each value with a type tag.
    internal void Write(ZPackage pkg)
    {
        pkg.Write(m_uid); pkg.Write(m_prefab); pkg.Write(m_position); pkg.Write(m_owner); pkg.Write(DataRevision); pkg.Write(m_data.Count);
        foreach (var entry in m_data)
        {
            pkg.Write(entry.Key);
            switch (entry.Value)
            {
                case int i: pkg.Write((byte)0); pkg.Write(i); break;
                case long l: pkg.Write((byte)1); pkg.Write(l); break;
                case bool b: pkg.Write((byte)3); pkg.Write(b); break;
                case byte[] a: pkg.Write((byte)5); pkg.Write(a); break;
            }
        }
    }
    internal static ZDO Read(ZPackage pkg)
    {
        var id = pkg.ReadZDOID(); int prefab = pkg.ReadInt(); var zdo = new ZDO(id, pkg.ReadVector3(), prefab);
        zdo.m_owner = pkg.ReadLong(); uint revision = pkg.ReadUInt();
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            int key = pkg.ReadInt();
            switch (pkg.ReadByte())
            {
                case 0: zdo.m_data[key] = pkg.ReadInt(); break;
                case 1: zdo.m_data[key] = pkg.ReadLong(); break;
                case 3: zdo.m_data[key] = pkg.ReadBool(); break;
                case 5: zdo.m_data[key] = pkg.ReadByteArray(); break;
                default: throw new InvalidDataException("Unknown ZDO value type.");
            }
        }
        zdo.DataRevision = revision;
        return zdo;
    }
}

/// <summary>Registry of every ZDO this process knows.</summary>
public partial class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    // Queued for the network sync, which sends them to every peer (or to one peer) at once.
    private readonly HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();
    private readonly HashSet<KeyValuePair<long, ZDOID>> m_forceSendTo = new HashSet<KeyValuePair<long, ZDOID>>();
    private uint m_nextUid = 1;

    public ZDOMan() { instance = this; }

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var id = new ZDOID(ZNet.GetUID(), m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(id.UserID, m_nextUid++);
        var zdo = new ZDO(id, position, prefab);
        zdo.SetOwner(ZNet.GetUID());
        m_objectsByID.Add(id, zdo);
        return zdo;
    }
    public void AddZDO(ZDO zdo) => m_objectsByID[zdo.m_uid] = zdo;
    public void DestroyZDO(ZDO zdo) { if (zdo != null) m_objectsByID.Remove(zdo.m_uid); }
    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    public IEnumerable<ZDO> GetAllZDOs() => m_objectsByID.Values;

    public void ForceSendZDO(ZDOID id) { if (GetZDO(id) != null) m_forceSend.Add(id); }
    public void ForceSendZDO(long peer, ZDOID id) { if (GetZDO(id) != null) m_forceSendTo.Add(new KeyValuePair<long, ZDOID>(peer, id)); }

    // Adds the objects of one zone, once per zone: a zone already in sectors is skipped.
    private void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> sectors)
    {
        if (!sectors.Add(new ZoneSystem.SectorIndex(sector.x, sector.y))) return;
        foreach (var zdo in m_objectsByID.Values) if (ZoneSystem.GetZone(zdo.GetPosition()) == sector) objects.Add(zdo);
    }

    internal byte[] Serialize()
    {
        var pkg = new ZPackage(); pkg.Write(m_nextUid); pkg.Write(m_objectsByID.Count);
        foreach (var zdo in m_objectsByID.Values) zdo.Write(pkg);
        return pkg.GetArray();
    }
    public void Load(byte[] data)
    {
        var pkg = new ZPackage(data); m_nextUid = Math.Max(m_nextUid, pkg.ReadUInt());
        for (int i = pkg.ReadInt(); i > 0; i--) AddZDO(ZDO.Read(pkg));
    }
}

public partial class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public bool m_server;
    public string m_playerName = "";
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static readonly long s_uid = NewUid();
    // Host-facing setup: role, world id and the file the world is saved to.
    public bool m_isServer = true;
    public bool m_openServer;
    public long m_worldUID;
    public string m_worldSavePath;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private Thread m_saveThread;

    private static long NewUid()
    {
        long uid = 0;
        while (uid == 0) uid = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;
        return uid;
    }
    private void Awake() { instance = this; if (ZDOMan.instance == null) new ZDOMan(); }
    private void OnDestroy() { StopNetwork(); if (instance == this) { instance = null; ZDOMan.instance = null; } }

    // One player on their own world: a server that accepts no connections.
    public static bool IsSinglePlayer => instance && instance.m_isServer && !instance.m_openServer;
    public static long GetUID() => s_uid;
    public bool IsServer() => m_isServer;
    public long GetWorldUID() => m_worldUID;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(peer => peer.m_server);

    // Writes a snapshot of all ZDOs on a background thread; the save number moves on when done.
    public void Save(bool sync, bool saveOtherPlayerProfiles, bool waitForNextFrame)
    {
        if (!m_isServer || ZDOMan.instance == null || SaveSystem.HasSessionFlag(SaveSystemSessionFlags.SavingDisabled)) return;
        if (m_saveThread != null && m_saveThread.IsAlive) return;
        if (string.IsNullOrEmpty(m_worldSavePath)) throw new InvalidOperationException("No world save path is set.");
        byte[] data = ZDOMan.instance.Serialize(); string path = m_worldSavePath;
        m_saveThread = new Thread(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllBytes(path + ".new", data);
            File.Move(path + ".new", path, true);
            SaveSystem.CountSave();
        }) { IsBackground = true };
        m_saveThread.Start();
        if (sync) m_saveThread.Join();
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
    // Valid while its ZDO is still registered.
    public bool IsValid() => m_zdo != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    // The ZDO behind the component's network view, or null without a valid one.
    internal static ZDO ZdoOf(Component c) { var view = c.GetComponent<ZNetView>(); return view && view.IsValid() ? view.m_zdo : null; }
    public void SetZDO(ZDO zdo)
    {
        m_zdo = zdo;
        if (zdo != null && ZNetScene.instance) ZNetScene.instance.m_instances[zdo.m_uid] = this;
    }
    private void OnDestroy() { if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.m_instances.Remove(m_zdo.m_uid); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    internal readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void AddPrefab(GameObject prefab) => m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) && prefab ? prefab : null;
    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out var view) && view ? view.gameObject : null;

    // Instantiates a prefab (kept inactive, as prefabs are), binds its network view to a new ZDO
    // (or to the given one), then activates it so Awake already sees the ZDO.
    public GameObject CreateObject(GameObject prefab, Vector3 position, Quaternion rotation, ZDO zdo = null)
    {
        var copy = UnityEngine.Object.Instantiate(prefab, position, rotation);
        copy.name = prefab.name;
        var view = copy.GetComponent<ZNetView>();
        if (view && ZDOMan.instance != null) view.SetZDO(zdo ?? ZDOMan.instance.CreateNewZDO(position, prefab.name.GetStableHashCode()));
        copy.SetActive(true);
        return copy;
    }
}

[Flags]
public enum SaveSystemSessionFlags { None = 0, SavingDisabled = 1 }

public static class SaveSystem
{
    private static uint s_saveNumber;
    private static SaveSystemSessionFlags s_flags;
    public static uint GetSaveNumber() => Volatile.Read(ref s_saveNumber);
    internal static void CountSave() => Interlocked.Increment(ref s_saveNumber);
    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => flag != 0 && (s_flags & flag) == flag;
    public static void SetSessionFlag(SaveSystemSessionFlags flag, bool on) => s_flags = on ? s_flags | flag : s_flags & ~flag;
}

// The character file: the player id and the character's data (see Player.Save), written whole.
public class PlayerProfile
{
    public string m_filename;
    public long m_playerID;
    private byte[] m_playerData;
    public void SavePlayerData(Player player) { var pkg = new ZPackage(); player.Save(pkg); m_playerData = pkg.GetArray(); m_playerID = player.GetPlayerID(); }
    public void LoadPlayerData(Player player)
    {
        if (m_playerData == null) return;
        if (m_playerID != 0) ZNetView.ZdoOf(player)?.Set(ZDOVars.s_playerID, m_playerID);
        player.Load(new ZPackage(m_playerData));
    }
    public bool Save()
    {
        if (m_playerData == null || string.IsNullOrEmpty(m_filename)) return false;
        var pkg = new ZPackage(); pkg.Write(1); pkg.Write(m_playerID); pkg.Write(m_playerData);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_filename)));
        File.WriteAllBytes(m_filename + ".new", pkg.GetArray());
        File.Move(m_filename + ".new", m_filename, true);
        return true;
    }
    public bool Load()
    {
        if (string.IsNullOrEmpty(m_filename) || !File.Exists(m_filename)) return false;
        var pkg = new ZPackage(File.ReadAllBytes(m_filename));
        if (pkg.ReadInt() != 1) return false;
        m_playerID = pkg.ReadLong(); m_playerData = pkg.ReadByteArray();
        return true;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public PlayerProfile m_playerProfile;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    // Areas whose grass must be rebuilt from the current terrain.
    public readonly List<KeyValuePair<Vector3, float>> m_resetAreas = new List<KeyValuePair<Vector3, float>>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public void ResetGrass(Vector3 center, float radius) => m_resetAreas.Add(new KeyValuePair<Vector3, float>(center, radius));
}

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    // Zone (0,0) spans -32..32 on x and z.
    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s((int)Math.Floor((point.x + c_ZoneSize / 2f) / c_ZoneSize), (int)Math.Floor((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * c_ZoneSize, 0f, zone.y * c_ZoneSize);
    // A zone is loaded while a heightmap stands in it.
    public bool IsZoneLoaded(Vector2s zone) => Heightmap.s_heightmaps.Any(map => map && GetZone(map.transform.position) == zone);
    public float GetGroundHeight(Vector3 point) => Heightmap.GetHeight(point, out var height) ? height : point.y;
    public LocationInstance[] GetLocationList() => m_locationInstances.Values.ToArray();
    public void RegisterLocation(ZoneLocation location, Vector3 position) =>
        m_locationInstances[GetZone(position)] = new LocationInstance { m_location = location, m_position = position };

    public class ZoneLocation
    {
        public AssetRef m_prefab = new AssetRef(null);
    }
    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }
    public readonly record struct SectorIndex(int x, int y);

    /// <summary>Reference to a prefab whose asset is only available between Load and Release.</summary>
    public sealed class AssetRef
    {
        private readonly GameObject m_source;
        private int m_loads;
        public AssetRef(GameObject source) { m_source = source; }
        public bool IsValid => m_source;
        public string Name => m_source ? m_source.name : "";
        public void Load() { if (!m_source) throw new InvalidOperationException("Invalid asset reference."); m_loads++; }
        public void Release() { if (m_loads > 0) m_loads--; }
        public GameObject Asset => m_loads > 0 ? m_source : null;
    }
}

public class Location : MonoBehaviour
{
    private static List<Location> s_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public float m_noBuildRadiusOverride;
    public float m_exteriorRadius = 20f;
    public float m_interiorRadius;
    private void Awake() => s_allLocations.Add(this);
    private void OnDestroy() => s_allLocations.Remove(this);
    public float GetMaxRadius() => Math.Max(m_exteriorRadius, m_interiorRadius);
    // True when a circle of radius around point overlaps the location (its no-build radius when buildCheck).
    public bool IsInside(Vector3 point, float radius, bool buildCheck)
    {
        float own = buildCheck && m_noBuildRadiusOverride > 0f ? m_noBuildRadiusOverride : GetMaxRadius();
        var center = transform.position; float dx = point.x - center.x, dz = point.z - center.z, reach = own + radius;
        return dx * dx + dz * dz < reach * reach;
    }
}

public class PrivateArea : MonoBehaviour
{
    private static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    private Piece m_piece;
    private void Awake() { m_piece = GetComponent<Piece>(); m_allAreas.Add(this); }
    private void OnDestroy() => m_allAreas.Remove(this);
    private ZDO Data() => ZNetView.ZdoOf(this);

    private bool IsEnabled() { var zdo = Data(); return zdo != null && zdo.GetBool(ZDOVars.s_enabled, false); }
    private bool IsInside(Vector3 point, float radius)
    {
        var center = transform.position; float dx = point.x - center.x, dz = point.z - center.z, reach = m_radius + radius;
        return dx * dx + dz * dz < reach * reach;
    }
    private bool IsPermitted(long playerID)
    {
        var zdo = Data(); if (zdo == null) return false;
        int count = zdo.GetInt(ZDOVars.s_permitted, 0);
        for (int i = 0; i < count; i++) if (zdo.GetLong("pu_id" + i, 0L) == playerID) return true;
        return false;
    }
    public void AddPermitted(long playerID)
    {
        var zdo = Data(); if (zdo == null || IsPermitted(playerID)) return;
        int count = zdo.GetInt(ZDOVars.s_permitted, 0);
        zdo.Set("pu_id" + count, playerID); zdo.Set(ZDOVars.s_permitted, count + 1);
    }
    public void SetEnabled(bool enabled) => Data()?.Set(ZDOVars.s_enabled, enabled);

    // The local player may act unless an enabled ward reaching the circle belongs to someone else
    // and does not permit them. flash counts the refusals shown on the wards.
    public int m_flashCount;
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        long player = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        bool allowed = true;
        foreach (var area in m_allAreas)
        {
            if (!area || !area.IsEnabled() || !area.IsInside(point, radius)) continue;
            if (player != 0 && ((area.m_piece && area.m_piece.GetCreator() == player) || area.IsPermitted(player))) continue;
            allowed = false;
            if (flash) area.m_flashCount++;
            if (!wardCheck) break;
        }
        return allowed;
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Paved }
}

public class TerrainOp : MonoBehaviour
{
    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();

    [Serializable]
    public class Settings
    {
        public bool m_level, m_raise, m_smooth, m_paintCleared, m_halfOffset;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f, m_paintStrength = 1f, m_paintExp;
    }
}

/// <summary>
/// Terrain of one zone: a (m_width+1)² vertex grid of base heights and paint centred on the
/// transform, with the zone's TerrainComp edits applied on top by Poke.
/// </summary>
public class Heightmap : MonoBehaviour
{
    internal static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public static Color m_paintMaskDirt = new Color(1f, 0f, 0f, 1f);
    public static Color m_paintMaskPaved = new Color(0f, 0f, 1f, 1f);
    public static Color m_paintMaskNothing = new Color(0f, 0f, 0f, 1f);
    public int m_width = 64;
    public float m_scale = 1f;
    // Host-facing: the prefab (ZNetView + TerrainComp) created for this zone on the first edit.
    public GameObject m_terrainCompilerPrefab;
    private float[] m_baseHeights, m_heights;
    private Color[] m_basePaint, m_paint;
    private bool m_dirty = true;

    private void Awake() { s_heightmaps.Add(this); if (!GetComponent<Collider>()) gameObject.AddComponent<HeightmapCollider>(); }
    private void OnDestroy() => s_heightmaps.Remove(this);

    private int Count => m_width + 1;
    private void EnsureArrays()
    {
        int n = Count * Count;
        if (m_baseHeights != null && m_baseHeights.Length == n) return;
        m_baseHeights = new float[n]; m_heights = new float[n]; m_basePaint = new Color[n]; m_paint = new Color[n];
        for (int i = 0; i < n; i++) m_basePaint[i] = m_paintMaskNothing;
        m_dirty = true;
    }
    private void Refresh() { EnsureArrays(); if (m_dirty) Rebuild(false); }

    // Host-facing: fills the base heights (world y) from a function of world x and z.
    public void Generate(Func<float, float, float> heightAt)
    {
        EnsureArrays();
        for (int y = 0; y <= m_width; y++) for (int x = 0; x <= m_width; x++)
            { var p = VertexToWorld(x, y); m_baseHeights[y * Count + x] = heightAt(p.x, p.z) - transform.position.y; }
        m_dirty = true;
    }

    internal Vector3 VertexToWorld(int x, int y) =>
        transform.position + new Vector3((x - m_width * .5f) * m_scale, 0f, (y - m_width * .5f) * m_scale);
    internal float GetBaseHeight(int x, int y) { EnsureArrays(); return transform.position.y + m_baseHeights[y * Count + x]; }
    internal Color GetBasePaint(int x, int y) { EnsureArrays(); return m_basePaint[y * Count + x]; }

    public void WorldToVertex(Vector3 point, out int x, out int y)
    {
        var local = point - transform.position;
        x = (int)Math.Floor(local.x / m_scale + m_width * .5f + .5f);
        y = (int)Math.Floor(local.z / m_scale + m_width * .5f + .5f);
    }
    // Paint mask entries sit at cell centres, half a cell past the height vertices.
    public void WorldToVertexMask(Vector3 point, out int x, out int y)
    {
        var local = point - transform.position;
        x = (int)Math.Floor(local.x / m_scale + m_width * .5f);
        y = (int)Math.Floor(local.z / m_scale + m_width * .5f);
    }
    public Vector3 VertexMaskToWorld(int x, int y) =>
        transform.position + new Vector3((x + .5f - m_width * .5f) * m_scale, 0f, (y + .5f - m_width * .5f) * m_scale);

    public float GetHeight(int x, int y) { Refresh(); return transform.position.y + m_heights[y * Count + x]; }
    public Color GetPaintMask(int x, int y) { Refresh(); return m_paint[y * Count + x]; }

    public bool IsInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * .5f; var c = transform.position;
        float dx = Math.Max(Math.Abs(point.x - c.x) - half, 0f), dz = Math.Max(Math.Abs(point.z - c.z) - half, 0f);
        return dx * dx + dz * dz <= radius * radius;
    }
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (var map in s_heightmaps) if (map && map.IsInside(point, radius)) heightmaps.Add(map);
    }
    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.FirstOrDefault(map => map && map.IsInside(point));

    // Bilinear height of the terrain under point.
    public static bool GetHeight(Vector3 point, out float height)
    {
        height = 0f;
        var map = FindHeightmap(point);
        return map && map.SampleHeight(point, out height);
    }
    internal bool SampleHeight(Vector3 point, out float height)
    {
        height = 0f;
        if (!IsInside(point)) return false;
        var local = point - transform.position;
        float fx = Math.Clamp(local.x / m_scale + m_width * .5f, 0f, m_width), fy = Math.Clamp(local.z / m_scale + m_width * .5f, 0f, m_width);
        int x = Math.Min((int)fx, m_width - 1), y = Math.Min((int)fy, m_width - 1);
        float tx = fx - x, ty = fy - y;
        float a = GetHeight(x, y) * (1 - tx) + GetHeight(x + 1, y) * tx;
        float b = GetHeight(x, y + 1) * (1 - tx) + GetHeight(x + 1, y + 1) * tx;
        height = a * (1 - ty) + b * ty;
        return true;
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        var compiler = TerrainComp.FindTerrainCompiler(transform.position);
        if (!compiler)
        {
            if (!m_terrainCompilerPrefab || !ZNetScene.instance || ZDOMan.instance == null) return null;
            compiler = ZNetScene.instance.CreateObject(m_terrainCompilerPrefab, transform.position, Quaternion.identity).GetComponent<TerrainComp>();
            if (!compiler) return null;
        }
        compiler.Initialize();
        return compiler;
    }

    // Rebuilds the visible heights and paint from the base data and the zone's edits; a positive
    // delay only marks the map for rebuilding on its next read.
    public void Poke(int delay, bool paintOnly)
    {
        EnsureArrays(); m_dirty = true;
        if (delay <= 0) Rebuild(paintOnly);
    }
    private void Rebuild(bool paintOnly)
    {
        var compiler = TerrainComp.FindTerrainCompiler(transform.position);
        if (!paintOnly) Array.Copy(m_baseHeights, m_heights, m_heights.Length);
        Array.Copy(m_basePaint, m_paint, m_paint.Length);
        if (compiler) compiler.ApplyTo(this, paintOnly ? null : m_heights, m_paint);
        if (!paintOnly) m_dirty = false;
    }
}

/// <summary>Ray hits on the heightmap's surface, found by marching the ray and refining by bisection.</summary>
public class HeightmapCollider : Collider
{
    public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = default;
        var map = GetComponent<Heightmap>();
        if (!map) return false;
        // Clips the ray to the map's square on x and z, then marches quarter cells.
        float half = map.m_width * map.m_scale * .5f, enter = 0f, exit = Math.Min(maxDistance, 1e5f);
        var c = map.transform.position;
        if (!Slab(ray.origin.x, ray.direction.x, c.x - half, c.x + half, ref enter, ref exit) ||
            !Slab(ray.origin.z, ray.direction.z, c.z - half, c.z + half, ref enter, ref exit)) return false;
        float step = map.m_scale * .25f, previous = enter;
        for (float t = enter; ; t = Math.Min(t + step, exit))
        {
            if (Below(map, ray.GetPoint(t)))
            {
                float lo = previous, hi = t;
                for (int i = 0; i < 20; i++) { float mid = (lo + hi) * .5f; if (Below(map, ray.GetPoint(mid))) hi = mid; else lo = mid; }
                var point = ray.GetPoint(hi);
                map.SampleHeight(point, out var h0);
                map.SampleHeight(point + new Vector3(map.m_scale * .5f, 0f, 0f), out var hx);
                map.SampleHeight(point + new Vector3(0f, 0f, map.m_scale * .5f), out var hz);
                hitInfo = new RaycastHit { point = point, normal = new Vector3(h0 - hx, map.m_scale * .5f, h0 - hz).normalized, distance = hi, collider = this };
                return true;
            }
            if (t >= exit) return false;
            previous = t;
        }
    }
    private static bool Below(Heightmap map, Vector3 p) => map.SampleHeight(p, out var h) && p.y <= h;
    private static bool Slab(float origin, float direction, float min, float max, ref float enter, ref float exit)
    {
        if (Math.Abs(direction) < 1e-8f) return origin >= min && origin <= max;
        float t0 = (min - origin) / direction, t1 = (max - origin) / direction;
        enter = Math.Max(enter, Math.Min(t0, t1)); exit = Math.Min(exit, Math.Max(t0, t1));
        return enter <= exit;
    }
}

/// <summary>
/// Terrain edits of one zone: per-vertex level and smooth deltas and paint, saved into its ZDO.
/// </summary>
public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    private static readonly int s_dataKey = "TerrainCompData".GetStableHashCode();
    private ZNetView m_nview;
    private bool m_initialized;
    private Heightmap m_hmap;
    private int m_width;
    private float[] m_levelDelta, m_smoothDelta;
    private bool[] m_modifiedHeight, m_modifiedPaint;
    private Color[] m_paintMask;
    private int m_operations;
    private Vector3 m_lastOpPoint;
    private float m_lastOpRadius;

    private void Awake() => s_instances.Add(this);
    private void Start() => Initialize();
    private void OnDestroy() { s_instances.Remove(this); if (m_hmap) m_hmap.Poke(0, false); }

    public static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        var zone = ZoneSystem.GetZone(point);
        return s_instances.FirstOrDefault(c => c && ZoneSystem.GetZone(c.transform.position) == zone);
    }
    public bool IsOwner() => m_nview && m_nview.IsOwner();
    // Loads the edits again after the ZDO's data arrived from another peer.
    internal void Reload() { if (m_initialized) { m_initialized = false; Initialize(); } }

    // Binds to the zone's heightmap and loads saved edits; false until the ZDO and map exist.
    internal bool Initialize()
    {
        if (m_initialized) return true;
        m_nview = GetComponent<ZNetView>();
        var map = Heightmap.FindHeightmap(transform.position);
        if (!m_nview || !m_nview.IsValid() || !map) return false;
        m_hmap = map; m_width = map.m_width;
        int n = (m_width + 1) * (m_width + 1);
        m_levelDelta = new float[n]; m_smoothDelta = new float[n]; m_modifiedHeight = new bool[n]; m_paintMask = new Color[n]; m_modifiedPaint = new bool[n];
        Load();
        m_initialized = true;
        m_hmap.Poke(0, false);
        return true;
    }

    internal void ApplyTo(Heightmap map, float[] heights, Color[] paint)
    {
        if (!m_initialized || map != m_hmap) return;
        for (int i = 0; i < paint.Length && i < m_modifiedPaint.Length; i++)
        {
            if (heights != null && m_modifiedHeight[i]) heights[i] += m_levelDelta[i] + m_smoothDelta[i];
            if (m_modifiedPaint[i]) paint[i] = m_paintMask[i];
        }
    }

    // Visits vertices (paint mask cells when mask) within radius of center (a square of half-side radius when square).
    private void ForEachVertex(Vector3 center, float radius, bool square, Action<int, int, int, float> visit, bool mask = false)
    {
        int cx, cy;
        if (mask) m_hmap.WorldToVertexMask(center, out cx, out cy); else m_hmap.WorldToVertex(center, out cx, out cy);
        int reach = (int)Math.Ceiling(radius / m_hmap.m_scale), count = m_width + 1;
        for (int y = Math.Max(0, cy - reach); y <= Math.Min(m_width, cy + reach); y++)
            for (int x = Math.Max(0, cx - reach); x <= Math.Min(m_width, cx + reach); x++)
            {
                var p = mask ? m_hmap.VertexMaskToWorld(x, y) : m_hmap.VertexToWorld(x, y); float dx = Math.Abs(p.x - center.x), dz = Math.Abs(p.z - center.z);
                float distance = square ? Math.Max(dx, dz) : MathF.Sqrt(dx * dx + dz * dz);
                if (distance <= radius) visit(x, y, y * count + x, distance);
            }
    }

    // Raises (or lowers, for a negative delta) the ground; power > 0 fades it towards the rim.
    private void RaiseTerrain(Vector3 worldPos, float radius, float delta, bool square, float power)
    {
        ForEachVertex(worldPos, radius, square, (x, y, i, d) =>
        {
            float factor = power > 0f ? 1f - MathF.Pow(Math.Min(d / radius, 1f), power) : 1f;
            if (!m_modifiedHeight[i]) { m_levelDelta[i] = 0f; m_smoothDelta[i] = 0f; }
            m_levelDelta[i] += delta * factor; m_modifiedHeight[i] = true;
        });
    }

    // Sets the ground to the height of worldPos.
    private void LevelTerrain(Vector3 worldPos, float radius, bool square)
    {
        ForEachVertex(worldPos, radius, square, (x, y, i, d) =>
        {
            m_levelDelta[i] = worldPos.y - m_hmap.GetBaseHeight(x, y); m_smoothDelta[i] = 0f; m_modifiedHeight[i] = true;
        });
    }

    // Paints the mask around worldPos + offset towards the settings' paint type, keeping alpha.
    private void PaintCleared(Vector3 worldPos, Vector3 offset, TerrainOp.Settings settings)
    {
        var center = worldPos + offset;
        if (settings.m_halfOffset) center += new Vector3(-.5f * m_hmap.m_scale, 0f, -.5f * m_hmap.m_scale);
        float radius = settings.m_paintRadius;
        var target = settings.m_paintType == TerrainModifier.PaintType.Dirt ? Heightmap.m_paintMaskDirt : Heightmap.m_paintMaskPaved;
        ForEachVertex(center, radius, false, (x, y, i, distance) =>
        {
            float t = Math.Clamp(settings.m_paintStrength * (settings.m_paintExp > 0f ? MathF.Pow(1f - distance / Math.Max(radius, 1e-4f), settings.m_paintExp) : 1f), 0f, 1f);
            var now = m_modifiedPaint[i] ? m_paintMask[i] : m_hmap.GetBasePaint(x, y);
            m_paintMask[i] = new Color(now.r + (target.r - now.r) * t, now.g + (target.g - now.g) * t, now.b + (target.b - now.b) * t, now.a);
            m_modifiedPaint[i] = true;
        }, true);
    }

    // Writes the edits into the ZDO (bumping its data revision); pokeHeightmap also rebuilds the map.
    private void Save(bool pokeHeightmap)
    {
        if (!m_initialized || !m_nview.IsOwner()) throw new InvalidOperationException("Only the initialized owner can save terrain.");
        var pkg = new ZPackage();
        pkg.Write(1); pkg.Write(m_operations); pkg.Write(m_lastOpPoint); pkg.Write(m_lastOpRadius); pkg.Write(m_width);
        for (int i = 0; i < m_levelDelta.Length; i++)
        {
            pkg.Write(m_modifiedHeight[i]);
            if (m_modifiedHeight[i]) { pkg.Write(m_levelDelta[i]); pkg.Write(m_smoothDelta[i]); }
            pkg.Write(m_modifiedPaint[i]);
            if (m_modifiedPaint[i]) { var c = m_paintMask[i]; pkg.Write(c.r); pkg.Write(c.g); pkg.Write(c.b); pkg.Write(c.a); }
        }
        m_nview.GetZDO().Set(s_dataKey, pkg.GetArray());
        if (pokeHeightmap) m_hmap.Poke(0, false);
    }

    private void Load()
    {
        var data = m_nview.GetZDO().GetByteArray(s_dataKey);
        if (data == null) return;
        var pkg = new ZPackage(data);
        if (pkg.ReadInt() != 1) return;
        m_operations = pkg.ReadInt(); m_lastOpPoint = pkg.ReadVector3(); m_lastOpRadius = pkg.ReadSingle();
        if (pkg.ReadInt() != m_width) return;
        for (int i = 0; i < m_levelDelta.Length; i++)
        {
            if (m_modifiedHeight[i] = pkg.ReadBool()) { m_levelDelta[i] = pkg.ReadSingle(); m_smoothDelta[i] = pkg.ReadSingle(); }
            if (m_modifiedPaint[i] = pkg.ReadBool()) { float r = pkg.ReadSingle(), g = pkg.ReadSingle(), b = pkg.ReadSingle(); m_paintMask[i] = new Color(r, g, b, pkg.ReadSingle()); }
        }
    }
}
