/*
 * Lets the server take temporary ownership of the terrain compiler ZDOs under an area and later
 * give each one back. Acquire collects those ZDOs and locks them to one operation id. It claims
 * unowned ones directly and asks each connected owner by RPC to hand its ZDO over. It then waits
 * up to three seconds for the server to own every one. Matches confirms before use that the lease
 * still covers the same ZDOs, and Release returns each ZDO to its former owner. Acceptances that
 * arrive after a lease ended are tracked briefly so those ZDOs can still be handed back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using WispShovel.Core;

namespace WispShovel.Valheim {
    internal sealed class TerrainOwnership : IDisposable {
        /// <summary>
        /// Per-operation state. Previous maps each leased ZDO to its owner at acquire time.
        /// Acknowledged holds ZDOs already held or agreed. Requested holds those sent a transfer
        /// request. Refused ends the wait with failure.
        /// </summary>
        private sealed class Lease {
            public readonly Dictionary<ZDOID, long> Previous = new Dictionary<ZDOID, long>();
            public readonly HashSet<ZDOID> Acknowledged = new HashSet<ZDOID>();
            public readonly HashSet<ZDOID> Requested = new HashSet<ZDOID>();
            public bool Refused;
        }

        private readonly Jotunn.Entities.CustomRPC rpc;
        private readonly MonoBehaviour host;
        private bool disposed;
        private readonly Dictionary<Guid, Lease> leases = new Dictionary<Guid, Lease>();
        /// <summary>
        /// Per operation: transfers that were requested but not accepted when the lease was
        /// released. Each maps the ZDO to the owner that should get it back, and the record is kept
        /// for 40 seconds.
        /// </summary>
        private readonly Dictionary<Guid, Dictionary<ZDOID, long>> lateTransfers = new Dictionary<Guid, Dictionary<ZDOID, long>>();
        /// <summary>
        /// Which operation holds each ZDO. A ZDO is in at most one lease, and Acquire fails rather
        /// than share one.
        /// </summary>
        private readonly Dictionary<ZDOID, Guid> locked = new Dictionary<ZDOID, Guid>();
        internal TerrainOwnership(MonoBehaviour host) {
            if (!host) throw new ArgumentNullException(nameof(host));
            this.host = host;
            rpc = NetworkManager.Instance.AddRPC("TerrainOwnershipV1", ReceiveOnServer, ReceiveOnClient);
        }

        /// <summary>
        /// Each path that runs to its end calls completed once. On true, the lease stays held and
        /// the caller must call Release later.
        /// </summary>
        internal IEnumerator Acquire(Guid operation, Vector3 center, Area area, Action<bool> completed) {
            if (disposed || operation == Guid.Empty || !ZNet.instance || !ZNet.instance.IsServer() || leases.ContainsKey(operation)) { completed(false); yield break; }
            var radius = area.Shape == AreaShape.Circle ? (float)area.Radius : (float)Math.Sqrt(area.Width * area.Width + area.Length * area.Length) / 2f;
            // One extra unit beyond the area's reach also picks up heightmaps that border it.
            var maps = new List<Heightmap>(); Heightmap.FindHeightmap(center, radius + 1f, maps);
            if (maps.Count == 0) { completed(false); yield break; }
            var lease = new Lease();
            foreach (var heightmap in maps) {
                if (!heightmap) { completed(false); yield break; }
                var compiler = heightmap.GetAndCreateTerrainCompiler();
                var zdoView = compiler ? compiler.GetComponent<ZNetView>() : null;
                // Any heightmap without a valid networked compiler fails the whole acquisition.
                if (zdoView == null || !zdoView || !zdoView.IsValid()) { completed(false); yield break; }
                var zdo = zdoView.GetZDO(); var id = zdo.m_uid;
                // Several heightmaps can share one compiler ZDO, and it is recorded once.
                if (lease.Previous.ContainsKey(id)) continue;
                // A ZDO locked by another operation fails this one before anything is locked, so
                // two leases never overlap.
                if (locked.ContainsKey(id)) { completed(false); yield break; }
                lease.Previous.Add(id, zdo.GetOwner());
            }
            if (lease.Previous.Count == 0) { completed(false); yield break; }
            // Locks are taken only after every ZDO passed the checks, so an earlier failure leaves
            // nothing to undo.
            foreach (var id in lease.Previous.Keys) locked.Add(id, operation);
            leases.Add(operation, lease);
            var server = ZNet.GetUID();
            try {
                foreach (var entry in lease.Previous) {
                    var zdo = ZDOMan.instance.GetZDO(entry.Key);
                    if (zdo == null) { lease.Refused = true; break; }
                    // A server-owned ZDO needs no request, and an unowned one is claimed at once.
                    // An owner that is not a connected peer cannot hand over, so the lease is
                    // refused.
                    if (entry.Value == server) lease.Acknowledged.Add(entry.Key);
                    else if (entry.Value == 0L) { zdo.SetOwner(server); ZDOMan.instance.ForceSendZDO(entry.Key); lease.Acknowledged.Add(entry.Key); }
                    else if (ZNet.instance.GetPeer(entry.Value) == null) { lease.Refused = true; break; }
                    else {
                        // An owner acknowledgement only means it agreed to transfer if that exact
                        // peer is still connected and the ZDO is still owned by this server.
                        lease.Requested.Add(entry.Key);
                        rpc.SendPackage(entry.Value, Encode(operation, entry.Key, false));
                    }
                }
            } catch (Exception exception) { Debug.LogWarning("WispShovel: could not request terrain ownership: " + exception); Release(operation); completed(false); yield break; }
            // Unscaled time keeps the three-second limit independent of game time scaling.
            var deadline = Time.unscaledTime + 3f;
            var acquired = false;
            // If the loop ends without success, the finally releases the lease. This covers
            // refusal, timeout, and disposal of the enumerator.
            try {
                while (!lease.Refused && Time.unscaledTime < deadline) {
                    var all = lease.Acknowledged.Count == lease.Previous.Count;
                    // An acknowledgement is not enough on its own. Each ZDO must also show the
                    // server as owner, because the owner change arrives separately from the RPC
                    // reply.
                    if (all) foreach (var entry in lease.Previous) { var zdo = ZDOMan.instance.GetZDO(entry.Key); if (zdo == null || zdo.GetOwner() != server) { all = false; break; } }
                    if (all) { acquired = true; break; }
                    yield return null;
                }
            }
            finally { if (!acquired) Release(operation); }
            completed(acquired);
        }

        /// <summary>
        /// Does nothing for an id with no lease.
        /// </summary>
        internal void Release(Guid operation) {
            if (!leases.TryGetValue(operation, out var lease)) return;
            var remaining = new List<KeyValuePair<ZDOID, long>>();
            try {
                if (ZNet.instance && ZDOMan.instance != null) {
                    var server = ZNet.GetUID();
                    foreach (var entry in lease.Previous) {
                        try {
                            var zdo = ZDOMan.instance.GetZDO(entry.Key);
                            // ZDOs that were unowned or server-owned stay with the server, and
                            // those whose former owner has left are not returned.
                            if (entry.Value == 0L || entry.Value == server || ZNet.instance.GetPeer(entry.Value) == null) continue;
                            // If the server does not own the ZDO now, its transfer has not arrived
                            // or went elsewhere. Only ZDOs that were actually requested are
                            // followed up.
                            if (zdo == null || zdo.GetOwner() != server) {
                                // A transfer request may already have reached the former owner after
                                // the lease timed out. Keep it visible long enough to return the ZDO.
                                if (lease.Requested.Contains(entry.Key)) remaining.Add(entry);
                                continue;
                            }
                            zdo.SetOwner(entry.Value);
                            ZDOMan.instance.ForceSendZDO(entry.Value, entry.Key);
                        } catch (Exception exception) { Debug.LogWarning("WispShovel: could not release terrain ownership: " + exception); }
                    }
                }
            }
            finally {
                // Locks and the lease are removed even if returning ownership threw.
                foreach (var id in lease.Previous.Keys) locked.Remove(id);
                leases.Remove(operation);
            }
            if (remaining.Count > 0 && host) {
                var returned = new Dictionary<ZDOID, long>();
                // An acknowledged ZDO is already on its way to the server, so a return starts now.
                // An unacknowledged one waits in lateTransfers for the owner's late acceptance,
                // which ReceiveOnServer handles.
                foreach (var entry in remaining) if (lease.Acknowledged.Contains(entry.Key)) host.StartCoroutine(ReturnLateTransfer(entry.Key, entry.Value)); else returned[entry.Key] = entry.Value;
                // A newer record for the same operation replaces the older one.
                if (returned.Count > 0) { lateTransfers[operation] = returned; host.StartCoroutine(ForgetLateTransfers(operation)); }
            }
        }

        /// <summary>
        /// Drops the operation's late-transfer record after 40 seconds or on disposal. Acceptances
        /// that arrive after that are ignored.
        /// </summary>
        private IEnumerator ForgetLateTransfers(Guid operation) {
            var deadline = Time.unscaledTime + 40f;
            while (!disposed && Time.unscaledTime < deadline) yield return null;
            lateTransfers.Remove(operation);
        }
        // A stale acceptance may arrive after this server released the lease. Once this server owns
        // the ZDO again and no lease holds it, it is handed back to the former owner; a timeout or
        // server shutdown stops silently.
        private IEnumerator ReturnLateTransfer(ZDOID id, long previousOwner) {
            var deadline = Time.unscaledTime + 40f;
            while (!disposed && ZNet.instance && ZNet.instance.IsServer() && Time.unscaledTime < deadline) {
                // Waits while another lease holds the ZDO, so that lease is not undone, and while
                // the former owner is disconnected.
                if (ZDOMan.instance != null && ZNet.instance.GetPeer(previousOwner) != null && !locked.ContainsKey(id)) {
                    var zdo = ZDOMan.instance.GetZDO(id);
                    // Hands back only once the server really owns the ZDO, which covers the delay
                    // between acceptance and the ownership update.
                    if (zdo != null && zdo.GetOwner() == ZNet.GetUID()) {
                        zdo.SetOwner(previousOwner); ZDOMan.instance.ForceSendZDO(previousOwner, id);
                        yield break;
                    }
                }
                yield return null;
            }
        }
        /// <summary>
        /// Checks right before use that the heightmaps under the area lead to exactly the leased
        /// ZDOs, each locked by this operation and owned here.
        /// </summary>
        internal bool Matches(Guid operation, Vector3 center, Area area) {
            if (!leases.TryGetValue(operation, out var lease) || !ZNet.instance || ZDOMan.instance == null) return false;
            var radius = area.Shape == AreaShape.Circle ? (float)area.Radius : (float)Math.Sqrt(area.Width * area.Width + area.Length * area.Length) / 2f;
            var maps = new List<Heightmap>(); Heightmap.FindHeightmap(center, radius + 1f, maps);
            var seen = new HashSet<ZDOID>();
            foreach (var heightmap in maps) {
                if (!heightmap) return false;
                var compiler = TerrainComp.FindTerrainCompiler(heightmap.transform.position);
                var zdoView = compiler ? compiler.GetComponent<ZNetView>() : null;
                // A heightmap without a valid compiler owned by this peer fails the match.
                if (!zdoView || !zdoView.IsValid() || !zdoView.IsOwner()) return false;
                var id = zdoView.GetZDO().m_uid;
                if (!lease.Previous.ContainsKey(id) || !locked.TryGetValue(id, out var lockedBy) || lockedBy != operation) return false;
                seen.Add(id);
            }
            // Every ZDO found is in the lease, so equal counts mean the two sets are the same. For
            // example, a lease of three ZDOs where only two are found gives 2 and fails. Finding
            // no heightmaps gives 0, which also fails because an acquired lease has at least one
            // ZDO.
            return seen.Count == lease.Previous.Count;
        }

        private IEnumerator ReceiveOnClient(long sender, ZPackage package) {
            yield return null;
            if (disposed || !ZNet.instance || ZNet.instance.IsServer()) yield break;
            var serverPeer = ZNet.instance.GetServerPeer();
            // Ignores everyone but the server, so only the server can pull a ZDO away from this
            // client.
            if (serverPeer == null || serverPeer.m_uid != sender) yield break;
            if (!TryDecode(package, out var operation, out var id, out var compiler)) yield break;
            var accepted = false;
            var gameObject = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
            var view = gameObject ? gameObject.GetComponent<ZNetView>() : null;
            // Hands over only a ZDO this client owns that carries a TerrainComp. Otherwise the
            // reply is a refusal, which fails the server's Acquire.
            if (view && view.IsValid() && view.IsOwner() && gameObject.GetComponent<TerrainComp>() && ZDOMan.instance != null) {
                // ZDOs are visible to every peer. The client independently verifies that the sender
                // is the server and that the ZDO is exactly a local TerrainComp before custody moves.
                view.GetZDO().SetOwner(sender); ZDOMan.instance.ForceSendZDO(sender, id); accepted = true;
            }
            // A reply is sent whether or not the ZDO moved.
            rpc.SendPackage(sender, Encode(operation, id, accepted));
        }
        private IEnumerator ReceiveOnServer(long sender, ZPackage package) {
            yield return null;
            if (disposed || !ZNet.instance || !ZNet.instance.IsServer() || !TryDecode(package, out var operation, out var id, out var accepted)) yield break;
            // With no live lease, only a late acceptance from the peer recorded as former owner
            // starts a return. The entry is removed, so a duplicate reply does nothing.
            if (!leases.TryGetValue(operation, out var lease)) {
                if (accepted && lateTransfers.TryGetValue(operation, out var outstanding) && outstanding.TryGetValue(id, out var previousOwner) && previousOwner == sender) {
                    outstanding.Remove(id);
                    if (host) host.StartCoroutine(ReturnLateTransfer(id, previousOwner));
                }
                yield break;
            }
            // Replies count only from the owner recorded at acquire time for that ZDO.
            if (!lease.Previous.TryGetValue(id, out var expectedOwner) || expectedOwner != sender) yield break;
            // A single refusal fails the whole lease at the wait loop's next check.
            if (accepted) lease.Acknowledged.Add(id); else lease.Refused = true;
        }
        /// <summary>
        /// Layout is version 1, the 16 operation bytes, the ZDOID, then the accepted flag.
        /// TryDecode reads in the same order.
        /// </summary>
        private static ZPackage Encode(Guid operation, ZDOID id, bool accepted) {
            var pkg = new ZPackage(); pkg.Write(1); foreach (var b in operation.ToByteArray()) pkg.Write(b); pkg.Write(id); pkg.Write(accepted); return pkg;
        }
        private static bool TryDecode(ZPackage package, out Guid operation, out ZDOID id, out bool accepted) {
            operation = Guid.Empty; id = ZDOID.None; accepted = false;
            // Packages over 64 bytes are refused before any read.
            var source = new ZPackage(package.GetArray()); if (source.Size() > 64) return false;
            // Fails on a wrong version, an empty id, ZDOID.None, or bytes left after the flag.
            try { if (source.ReadInt() != 1) return false; var bytes = new byte[16]; for (var i = 0; i < bytes.Length; i++) bytes[i] = source.ReadByte(); operation = new Guid(bytes); id = source.ReadZDOID(); accepted = source.ReadBool(); return operation != Guid.Empty && !id.IsNone() && source.GetPos() == source.Size(); }
            catch (Exception exception) when (exception is System.IO.IOException || exception is ArgumentException) { return false; }
        }
        /// <summary>
        /// Iterates over a copy of the keys because Release removes entries from leases.
        /// </summary>
        public void Dispose() { if (disposed) return; foreach (var operation in new List<Guid>(leases.Keys)) Release(operation); lateTransfers.Clear(); disposed = true; }
    }
}
