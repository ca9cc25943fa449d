// Stand-in for the game's network (global namespace): a plain working replacement written from the
// plug-in's calls. Length-prefixed messages over TCP on 127.0.0.1 only; sockets are read and written on
// background threads, and every message is handled on the main thread in ZNet.Update.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

public partial class ZDO
{
    internal void WriteNet(ZPackage pkg) { Write(pkg); pkg.Write(OwnerRevision); }
    internal static ZDO ReadNet(ZPackage pkg) { var zdo = Read(pkg); zdo.OwnerRevision = pkg.ReadUInt(); return zdo; }

    // Takes the parts of a received copy that are newer (revision counters compared with wrap-around);
    // true when the data was taken.
    internal bool Merge(ZDO remote)
    {
        if (unchecked((int)(remote.OwnerRevision - OwnerRevision)) > 0) { m_owner = remote.m_owner; OwnerRevision = remote.OwnerRevision; }
        if (unchecked((int)(remote.DataRevision - DataRevision)) <= 0) return false;
        m_position = remote.m_position; m_prefab = remote.m_prefab; DataRevision = remote.DataRevision;
        m_data.Clear(); foreach (var entry in remote.m_data) m_data[entry.Key] = entry.Value;
        return true;
    }
}

public partial class ZDOMan
{
    // The ZDOs force-sent to every peer or to this one; the queue empties once per frame.
    internal List<ZDO> Forced(long peer) => m_forceSend.Concat(m_forceSendTo.Where(p => p.Key == peer).Select(p => p.Value))
        .Distinct().Select(GetZDO).Where(zdo => zdo != null).ToList();
    internal void ClearForced() { m_forceSend.Clear(); m_forceSendTo.Clear(); }
}

public partial class ZNetPeer
{
    internal ZNet.Link m_link;
    // The data and owner revisions this peer is known to hold, by ZDO.
    internal readonly Dictionary<ZDOID, (uint data, uint owner)> m_known = new Dictionary<ZDOID, (uint, uint)>();
}

public partial class ZNet
{
    private enum Msg : byte { Hello = 1, Welcome, Character, Rpc, Zdos, Destroy }
    private const int MaxMessage = 64 << 20;
    private const float SyncInterval = .1f;

    // Dedicated servers instantiate no remote characters.
    public bool m_dedicated;
    private TcpListener m_listener;
    private Link m_serverLink;
    private readonly List<Link> m_links = new List<Link>();
    private readonly ConcurrentQueue<(Link link, byte[] data)> m_inbox = new ConcurrentQueue<(Link, byte[])>();
    private float m_nextSync;
    private ZDOID m_sentCharacter;
    private string m_localName = "";

    // One TCP connection: a reader thread queues whole messages (null once closed), a writer thread sends.
    internal sealed class Link
    {
        private readonly TcpClient m_client;
        private readonly NetworkStream m_stream;
        private readonly BlockingCollection<byte[]> m_outbox = new BlockingCollection<byte[]>();
        private readonly Thread m_writer;

        internal Link(TcpClient client, ConcurrentQueue<(Link, byte[])> inbox)
        {
            m_client = client; client.NoDelay = true; m_stream = client.GetStream();
            new Thread(() => Read(inbox)) { IsBackground = true, Name = "net-read" }.Start();
            m_writer = new Thread(WriteAll) { IsBackground = true, Name = "net-write" };
            m_writer.Start();
        }
        private void Read(ConcurrentQueue<(Link, byte[])> inbox)
        {
            try
            {
                var head = new byte[4];
                while (true)
                {
                    m_stream.ReadExactly(head);
                    int length = BitConverter.ToInt32(head);
                    if (length < 1 || length > MaxMessage) break;
                    var data = new byte[length];
                    m_stream.ReadExactly(data);
                    inbox.Enqueue((this, data));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException) { }
            inbox.Enqueue((this, null));
        }
        private void WriteAll()
        {
            try { foreach (var data in m_outbox.GetConsumingEnumerable()) { m_stream.Write(BitConverter.GetBytes(data.Length)); m_stream.Write(data); } }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException) { }
            m_client.Close();
        }
        internal void Send(ZPackage pkg) { try { m_outbox.Add(pkg.GetArray()); } catch (InvalidOperationException) { } }
        // Sends what is queued (waiting up to a second), then closes.
        internal void Close() { if (m_outbox.IsAddingCompleted) return; m_outbox.CompleteAdding(); if (!m_writer.Join(1000)) m_client.Close(); }
    }

    // Host-facing: listens on 127.0.0.1 at port (0 picks a free one); returns the port.
    public int StartServer(int port, bool dedicated)
    {
        if (m_listener != null || m_serverLink != null) throw new InvalidOperationException("The network is already started.");
        m_isServer = true; m_openServer = true; m_dedicated = dedicated;
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        var listener = m_listener;
        new Thread(() =>
        {
            try { while (true) { var link = new Link(listener.AcceptTcpClient(), m_inbox); lock (m_links) m_links.Add(link); } }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException) { }
        }) { IsBackground = true, Name = "net-accept" }.Start();
        return ((IPEndPoint)m_listener.LocalEndpoint).Port;
    }

    // Host-facing: joins the server on 127.0.0.1 at port. The join is done once GetServerPeer() is set
    // (then the world id and the server's admin-only settings have arrived).
    public void Connect(int port, string playerName)
    {
        if (m_listener != null || m_serverLink != null) throw new InvalidOperationException("The network is already started.");
        m_isServer = false; m_openServer = false; m_localName = playerName ?? "";
        var client = new TcpClient(AddressFamily.InterNetwork);
        client.Connect(IPAddress.Loopback, port);
        m_serverLink = new Link(client, m_inbox);
        lock (m_links) m_links.Add(m_serverLink);
        var pkg = Message(Msg.Hello); pkg.Write(s_uid); pkg.Write(m_localName);
        m_serverLink.Send(pkg);
    }

    private void StopNetwork()
    {
        m_listener?.Stop(); m_listener = null; m_serverLink = null;
        List<Link> links; lock (m_links) { links = m_links.ToList(); m_links.Clear(); }
        foreach (var link in links) link.Close();
        m_peers.Clear();
    }

    internal void SendRpc(long target, string name, ZPackage package)
    {
        var peer = GetPeer(target);
        if (peer == null) return;
        SendChanges();   // the state the caller saw (positions, force-sent ZDOs) arrives before the call
        var pkg = Message(Msg.Rpc); pkg.Write(name); pkg.Write(package.GetArray());
        peer.m_link.Send(pkg);
    }

    private static ZPackage Message(Msg type) { var pkg = new ZPackage(); pkg.Write((byte)type); return pkg; }

    private void Update()
    {
        if (m_listener == null && m_serverLink == null) return;
        while (m_inbox.TryDequeue(out var item))
        {
            try { if (item.data == null) Disconnected(item.link); else Handle(item.link, new ZPackage(item.data)); }
            catch (Exception e) { Debug.LogError("Network message dropped: " + e.Message); }
        }
        if (!m_isServer && GetServerPeer() != null)
        {
            var character = Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
            if (character != m_sentCharacter)
            {
                m_sentCharacter = character;
                SendChanges();
                var pkg = Message(Msg.Character); pkg.Write(character); GetServerPeer().m_link.Send(pkg);
            }
        }
        FlushForced();
        if (Time.unscaledTime < m_nextSync) return;
        m_nextSync = Time.unscaledTime + SyncInterval;
        if (m_isServer) AssignOwners();
        SendChanges();
    }

    // Sends each peer the ZDOs changed since it last had them; a client sends only those it owns or
    // that the server already has.
    private void SendChanges()
    {
        FlushForced();
        TrackOwnedPositions();
        foreach (var peer in m_peers)
            SendZdos(peer, ZDOMan.instance.GetAllZDOs().Where(zdo => Changed(peer, zdo) && (m_isServer || zdo.IsOwner() || peer.m_known.ContainsKey(zdo.m_uid))));
    }

    private void Handle(Link link, ZPackage pkg)
    {
        var type = (Msg)pkg.ReadByte();
        var peer = m_peers.Find(p => p.m_link == link);
        if (type == Msg.Hello && m_isServer && peer == null)
        {
            peer = new ZNetPeer { m_link = link, m_uid = pkg.ReadLong(), m_playerName = pkg.ReadString() };
            if (peer.m_uid == 0 || peer.m_uid == s_uid || GetPeer(peer.m_uid) != null) { link.Close(); return; }
            m_peers.Add(peer);
            var welcome = Message(Msg.Welcome); welcome.Write(s_uid); welcome.Write(m_worldUID);
            SynchronizationManager.Instance.WriteAdminOnly(welcome);
            link.Send(welcome);
        }
        else if (type == Msg.Welcome && !m_isServer && link == m_serverLink && peer == null)
        {
            peer = new ZNetPeer { m_link = link, m_uid = pkg.ReadLong(), m_server = true };
            m_worldUID = pkg.ReadLong();
            SynchronizationManager.Instance.ApplyAdminOnly(pkg);
            m_peers.Add(peer);
        }
        else if (peer == null) return;
        else if (type == Msg.Character && m_isServer) peer.m_characterID = pkg.ReadZDOID();
        else if (type == Msg.Rpc)
        {
            string name = pkg.ReadString(); var data = new ZPackage(pkg.ReadByteArray());
            if (!NetworkManager.Instance.TryGetRPC(name, out CustomRPC rpc)) return;
            var handler = m_isServer ? rpc.OnServerReceive : rpc.OnClientReceive;
            if (handler != null) StartCoroutine(handler(peer.m_uid, data));
        }
        else if (type == Msg.Zdos) for (int i = pkg.ReadInt(); i > 0; i--) Receive(peer, ZDO.ReadNet(pkg));
        else if (type == Msg.Destroy && !m_isServer) Remove(pkg.ReadZDOID());
    }

    // A received copy: a new ZDO gets an instance when its prefab has a network view (a dedicated server
    // makes no characters); a known one takes the newer data and owner, and its instance follows.
    private void Receive(ZNetPeer from, ZDO remote)
    {
        var id = remote.m_uid;
        from.m_known[id] = (remote.DataRevision, remote.OwnerRevision);
        var local = ZDOMan.instance.GetZDO(id);
        var scene = ZNetScene.instance;
        if (local == null)
        {
            ZDOMan.instance.AddZDO(remote);
            var prefab = scene ? scene.GetPrefab(remote.GetPrefab()) : null;
            if (prefab && prefab.GetComponent<ZNetView>() && !(m_dedicated && prefab.GetComponent<Player>()))
                scene.CreateObject(prefab, remote.GetPosition(), Quaternion.identity, remote);
            return;
        }
        if (!local.Merge(remote)) return;
        var instance = scene ? scene.FindInstance(id) : null;
        if (!instance) return;
        if (!local.IsOwner()) instance.transform.position = local.GetPosition();
        var terrain = instance.GetComponent<TerrainComp>();
        if (terrain) terrain.Reload();
    }

    private void Remove(ZDOID id)
    {
        var zdo = ZDOMan.instance.GetZDO(id);
        if (zdo == null) return;
        var instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
        ZDOMan.instance.DestroyZDO(zdo);
        if (instance) UnityEngine.Object.Destroy(instance);
        foreach (var peer in m_peers) peer.m_known.Remove(id);
    }

    // A lost server empties the peer list; a lost client leaves: its ZDOs go to no owner, its character goes.
    private void Disconnected(Link link)
    {
        lock (m_links) m_links.Remove(link);
        link.Close();
        var peer = m_peers.Find(p => p.m_link == link);
        if (peer == null) return;
        m_peers.Remove(peer);
        if (!m_isServer) { m_peers.Clear(); m_serverLink = null; return; }
        foreach (var zdo in ZDOMan.instance.GetAllZDOs()) if (zdo.GetOwner() == peer.m_uid) zdo.SetOwner(0L);
        if (peer.m_characterID.IsNone()) return;
        Remove(peer.m_characterID);
        foreach (var other in m_peers) { var pkg = Message(Msg.Destroy); pkg.Write(peer.m_characterID); other.m_link.Send(pkg); }
    }

    private static bool Changed(ZNetPeer peer, ZDO zdo) =>
        !peer.m_known.TryGetValue(zdo.m_uid, out var known) || known.data != zdo.DataRevision || known.owner != zdo.OwnerRevision;

    private void SendZdos(ZNetPeer peer, IEnumerable<ZDO> zdos)
    {
        var list = zdos.ToList();
        if (list.Count == 0) return;
        var pkg = Message(Msg.Zdos); pkg.Write(list.Count);
        foreach (var zdo in list) { zdo.WriteNet(pkg); peer.m_known[zdo.m_uid] = (zdo.DataRevision, zdo.OwnerRevision); }
        peer.m_link.Send(pkg);
    }

    private void FlushForced()
    {
        if (ZDOMan.instance == null) return;
        foreach (var peer in m_peers) SendZdos(peer, ZDOMan.instance.Forced(peer.m_uid));
        ZDOMan.instance.ClearForced();
    }

    // Objects this process owns carry their position in their ZDO.
    private static void TrackOwnedPositions()
    {
        if (!ZNetScene.instance) return;
        foreach (var view in ZNetScene.instance.m_instances.Values)
            if (view && view.IsOwner() && view.transform.position != view.GetZDO().GetPosition()) view.GetZDO().SetPosition(view.transform.position);
    }

    // Server side: an owner that is neither this server nor a connected peer counts as none; an unowned
    // terrain ZDO goes to the first player (the host's own first, then the peers in join order) standing in its zone.
    private void AssignOwners()
    {
        var standing = new List<(long uid, Vector2s zone)>();
        if (Player.m_localPlayer) standing.Add((s_uid, ZoneSystem.GetZone(Player.m_localPlayer.transform.position)));
        foreach (var peer in m_peers)
        {
            var character = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (character != null) standing.Add((peer.m_uid, ZoneSystem.GetZone(character.GetPosition())));
        }
        foreach (var zdo in ZDOMan.instance.GetAllZDOs())
        {
            long owner = zdo.GetOwner();
            if (owner != 0 && owner != s_uid && GetPeer(owner) == null) zdo.SetOwner(0L);
            if (zdo.HasOwner() || !ZNetScene.instance) continue;
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (!prefab || !prefab.GetComponent<TerrainComp>()) continue;
            var zone = ZoneSystem.GetZone(zdo.GetPosition());
            foreach (var (uid, at) in standing) if (at == zone) { zdo.SetOwner(uid); break; }
        }
    }
}
