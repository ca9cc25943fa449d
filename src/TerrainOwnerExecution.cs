/*
 * Carries a terrain change from the server to the peer that owns the area and brings the outcome
 * back. The server calls Send with a serialized TerrainRequest. On the owning client,
 * ReceiveOnClient checks the request against the local player, config, inventory reservation and
 * access rules, applies it once, and replies with a result and up to 64 changed ZDO revisions.
 * ReceiveOnServer parses that reply and raises Response. The client keeps each result by request
 * id, so a resent request gets the first answer instead of running twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using Jotunn.Managers;
using UnityEngine;
using WispShovel.Core;

namespace WispShovel.Valheim {
    internal sealed class TerrainOwnerExecution : IDisposable {
        /// <summary>
        /// Per-request record on the owning client. Digest is the SHA-256 of the raw request bytes,
        /// so a resend can be told apart from a different request that reuses the same id.
        /// </summary>
        private sealed class Outcome {
            public byte[]? Digest;
            public TerrainReply Reply;
            public readonly List<TerrainRevision> Revisions = new List<TerrainRevision>();
        }

        private readonly ShovelConfig config; private readonly Jotunn.Entities.CustomRPC rpc; private bool disposed;
        /// <summary>
        /// Entries are only removed by Dispose, and new ids get an Indeterminate reply once a
        /// million are held.
        /// </summary>
        private readonly Dictionary<Guid, Outcome> outcomes = new Dictionary<Guid, Outcome>();
        /// <summary>
        /// Raised on the server with the replying peer, the request id, the result and the
        /// revisions. A Changed result never arrives with an empty list.
        /// </summary>
        internal event Action<long, Guid, TerrainReply, List<TerrainRevision>>? Response;
        internal TerrainOwnerExecution(ShovelConfig settings) {
            config = settings ?? throw new ArgumentNullException(nameof(settings));
            rpc = NetworkManager.Instance.AddRPC("TerrainOwnerExecutionV1", ReceiveOnServer, ReceiveOnClient);
        }
        /// <summary>
        /// Returns false without sending unless this is the live server and owner is a connected
        /// peer. A true result only means the package was handed to the RPC, not that the owner
        /// acted.
        /// </summary>
        internal bool Send(long owner, TerrainRequest request) {
            if (disposed || !ZNet.instance || !ZNet.instance.IsServer() || owner == 0L || request == null || ZNet.instance.GetPeer(owner) == null) return false;
            rpc.SendPackage(owner, request.Write());
            return true;
        }

        private IEnumerator ReceiveOnClient(long sender, ZPackage package) {
            yield return null;
            if (disposed || !ZNet.instance || ZNet.instance.IsServer()) yield break;
            var serverPeer = ZNet.instance.GetServerPeer();
            // Only packages from the server peer are acted on, so another client cannot trigger a
            // terrain change here.
            if (serverPeer == null || serverPeer.m_uid != sender) yield break;
            var bytes = package.GetArray();
            // 100 is the widest size limit validation accepts. This client's own MaxSize is
            // checked later through IsStillAllowed.
            if (!TerrainRequest.TryRead(new ZPackage(bytes), 100f, out var request) || request == null) yield break;
            byte[] digest;
            using (var sha = SHA256.Create()) digest = sha.ComputeHash(bytes);
            // A repeated id returns the stored reply only when the bytes hash the same. The same
            // id with different content gets Indeterminate. Both cases carry the stored revisions.
            if (outcomes.TryGetValue(request.Id, out var stored)) { rpc.SendPackage(sender, Reply(request.Id, Same(stored.Digest, digest) ? stored.Reply : TerrainReply.Indeterminate, stored.Revisions)); yield break; }
            if (outcomes.Count >= 1000000) { rpc.SendPackage(sender, Reply(request.Id, TerrainReply.Indeterminate, new List<TerrainRevision>())); yield break; }
            // The outcome is stored as Indeterminate before any work. An unexpected exception
            // below therefore leaves a reply that admits the change may have happened, and a retry
            // of the id does not run it again.
            var outcome = new Outcome { Digest = digest, Reply = TerrainReply.Indeterminate };
            outcomes.Add(request.Id, outcome);
            var player = Player.m_localPlayer;
            // Every check must pass: the local player is the requested actor, the mod is on, the
            // request fits this client's MaxSize, the inventory holds exactly one reservation for
            // this id and world, and the area may be modified. Any failure answers Unchanged
            // without touching terrain.
            if (!player || player.GetZDOID() != request.Actor ||
                !config.EnableMod.Value || !request.IsStillAllowed(config.MaxSize.Value) ||
                !HasReservation(player.GetInventory(), request.Id, ZNet.instance.GetWorldUID()) ||
                !RemoteAccessValidator.CanModify(player, player.GetPlayerID(), request.Center, Radius(request.Area))) outcome.Reply = TerrainReply.Unchanged;
            else {
                try {
                    var changed = LocalTerrainMutation.ApplyOwnerAuthorized(request.Center, request.Area, request.Mode, request.Magnitude, outcome.Revisions);
                    // More than 64 revisions cannot fit in a reply, so a change that large is
                    // reported as Indeterminate rather than as a partial Changed.
                    outcome.Reply = changed ? outcome.Revisions.Count <= 64 ? TerrainReply.Changed : TerrainReply.Indeterminate : TerrainReply.Unchanged;
                } catch (TerrainActionFailedException exception) {
                    // Only a restored terrain state may be reported as unchanged.
                    Debug.LogError("WispShovel: peer terrain change was rolled back: " + exception);
                    outcome.Reply = TerrainReply.Unchanged;
                }
                catch (Exception exception) { Debug.LogError("WispShovel: peer terrain outcome is indeterminate: " + exception); }
            }
            // Sent on every path that gets here. After an unexpected exception the reply stays
            // Indeterminate.
            rpc.SendPackage(sender, Reply(request.Id, outcome.Reply, outcome.Revisions));
        }
        private IEnumerator ReceiveOnServer(long sender, ZPackage package) {
            yield return null;
            if (disposed || !ZNet.instance || !ZNet.instance.IsServer() || ZNet.instance.GetPeer(sender) == null) yield break;
            var pkg = new ZPackage(package.GetArray());
            // Reply header is 16-byte id, one-byte result, count, and at most 64 fixed revisions.
            if (pkg.Size() < 21 || pkg.Size() > 1045) yield break;
            var id = new byte[16]; for (var i = 0; i < id.Length; i++) id[i] = pkg.ReadByte();
            var operation = new Guid(id);
            var result = (TerrainReply)pkg.ReadByte();
            var count = pkg.ReadInt();
            // The size must match count exactly. For example, count 2 needs 21 + 2 * 16 = 53
            // bytes, and any extra or missing bytes drop the reply.
            if (count < 0 || count > 64 || pkg.Size() != 21 + count * 16) yield break;
            var revisions = new List<TerrainRevision>(count);
            for (var i = 0; i < count; i++) revisions.Add(new TerrainRevision(pkg.ReadZDOID(), pkg.ReadUInt()));
            // Drops replies with an empty id, an undefined result value, or Changed without
            // revisions.
            if (operation != Guid.Empty && Enum.IsDefined(typeof(TerrainReply), result) && (result != TerrainReply.Changed || count > 0)) Response?.Invoke(sender, operation, result, revisions);
        }
        private static bool HasReservation(Inventory inventory, Guid id, long world) {
            var count = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (PendingTerrainSettlement.TryRead(item, out var obligation) && obligation != null && obligation.Id == id && obligation.World == world) count++;
            // Exactly one matching item is required. Zero or several reservations for the same id
            // and world both refuse the request.
            return count == 1;
        }
        /// <summary>
        /// A circle uses its radius. Other shapes use half the diagonal so every corner is reached:
        /// a 6 by 8 area gives sqrt(36 + 64) / 2 = 5.
        /// </summary>
        private static float Radius(Area area) { return area.Shape == AreaShape.Circle ? (float)area.Radius : (float)Math.Sqrt(area.Width * area.Width + area.Length * area.Length) / 2f; }
        private static ZPackage Reply(Guid id, TerrainReply result, List<TerrainRevision> revisions) {
            var package = new ZPackage(); foreach (var b in id.ToByteArray()) package.Write(b); package.Write((byte)result);
            // A response holds at most 64 revisions (21 + 64 * 16 = 1045 bytes).
            var count = Math.Min(revisions.Count, 64); package.Write(count);
            for (var i = 0; i < count; i++) { package.Write(revisions[i].Id); package.Write(revisions[i].Revision); }
            return package;
        }
        private static bool Same(byte[] left, byte[] right) {
            // ORs every byte difference instead of returning at the first mismatch, so
            // equal-length inputs take the same time wherever they differ.
            if (left.Length != right.Length) return false; int difference = 0;
            for (var i = 0; i < left.Length; i++) difference |= left[i] ^ right[i]; return difference == 0;
        }
        /// <summary>
        /// After this, both handlers return at once and Send returns false.
        /// </summary>
        public void Dispose() { disposed = true; outcomes.Clear(); }
    }
}
