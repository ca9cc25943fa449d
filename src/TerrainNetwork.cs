/*
 * Carries terrain-edit requests from clients to the server, checks them, records them in a
 * per-world OperationJournal, runs them, and sends a TerrainReply back to the requester. A request
 * enters through Send or Retry and reaches ReceiveOnServer, either by RPC or as a local coroutine
 * when this process is the server. Prepare then removes duplicates by operation id, player and
 * payload digest. The request is applied on the server, or handed to the owning peer, and a
 * Changed outcome is confirmed by replication and a world save before it is journaled. The shared
 * inFlight counter admits one operation at a time and blocks journal switching while it is
 * nonzero.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using UnityEngine;
using WispShovel.Core;

namespace WispShovel.Valheim
{
    internal sealed class TerrainNetwork : IDisposable
    {
        /// <summary>
        /// Raised in this process when the sender was this process itself, and on clients when a
        /// well-formed reply arrives from the server peer; it carries the operation id and its
        /// outcome.
        /// </summary>
        internal event Action<Guid, TerrainReply> Response;
        /// <summary>
        /// Reflected handle to ZNet's private save thread. CheckpointWorld uses it to wait out a
        /// running save and to find the thread that its own Save call starts. Type initialization
        /// throws if the field is missing.
        /// </summary>
        private static readonly FieldInfo SaveThread =
            AccessTools.Field(typeof(ZNet), "m_saveThread") ?? throw new MissingFieldException("ZNet", "m_saveThread");
        private readonly ShovelConfig config;
        private readonly MonoBehaviour host;
        private readonly CustomRPC rpc;
        private readonly CustomRPC statusRpc;
        private readonly TerrainOwnership ownership;
        private readonly TerrainOwnerExecution ownerExecution;
        private readonly LocationProtectionIndex locations;
        /// <summary>
        /// Opened lazily by EnsureJournal for the world UID held in journalWorld, and replaced when
        /// the world UID changes.
        /// </summary>
        private OperationJournal journal;
        private long journalWorld;
        /// <summary>
        /// Counts operations admitted by Prepare and not yet released. Prepare rejects new work
        /// while it is nonzero. An orphaned remote job keeps the count raised until FinishOrphan or
        /// WatchRemoteDisconnect removes the job.
        /// </summary>
        private int inFlight;
        private bool disposed;
        /// <summary>
        /// Remote executions waiting for the owner's answer, keyed by operation id; OnOwnerResponse
        /// also checks that the answering peer matches.
        /// </summary>
        private readonly Dictionary<Guid, RemoteJob> remoteJobs = new Dictionary<Guid, RemoteJob>();

        /// <summary>
        /// Registers both RPCs with ReceiveOnClient as the client handler, since both kinds of
        /// reply use the same 17-byte layout. Location indexing runs as a coroutine on host, and
        /// remote requests are refused until it reports Ready.
        /// </summary>
        internal TerrainNetwork(MonoBehaviour host, ShovelConfig config)
        {
            if (!host) throw new ArgumentNullException(nameof(host));
            this.host = host;
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            rpc = NetworkManager.Instance.AddRPC("TerrainActionV1", ReceiveOnServer, ReceiveOnClient);
            statusRpc = NetworkManager.Instance.AddRPC("TerrainStatusV1", ReceiveStatusOnServer, ReceiveOnClient);
            ownership = new TerrainOwnership(host);
            ownerExecution = new TerrainOwnerExecution(config);
            ownerExecution.Response += OnOwnerResponse;
            locations = new LocationProtectionIndex();
            host.StartCoroutine(locations.Initialize());
        }

        /// <summary>
        /// A true result means the request was dispatched, not applied; the outcome arrives later
        /// through Response.
        /// </summary>
        internal bool Send(TerrainRequest request)
        {
            if (disposed || !ZNet.instance || request == null) return false;
            return SendPackage(request.Write());
        }

        /// <summary>
        /// Sends an earlier payload again with a new actor ZDOID written at byte 20 of a clone, so
        /// the caller's array is left untouched. The package is parsed again and must still yield
        /// expectedId. Prepare zeroes those same 12 bytes before hashing, so the retry matches the
        /// original journal entry.
        /// </summary>
        internal bool Retry(byte[] original, Guid expectedId, ZDOID actor)
        {
            if (disposed || !ZNet.instance || original == null || original.Length < 32 ||
                original.Length > 128 || actor.IsNone()) return false;
            ZPackage package = new ZPackage((byte[])original.Clone());
            package.SetPos(20);
            package.Write(actor);
            package.SetPos(0);
            if (!TerrainRequest.TryRead(package, 100f, out TerrainRequest request) ||
                request == null || request.Id != expectedId) return false;
            package.SetPos(0);
            return SendPackage(package);
        }

        private bool SendPackage(ZPackage package)
        {
            // On the server the request runs as a local coroutine with this process's own UID as
            // sender, so the reply goes through Response instead of RPC.
            if (ZNet.instance.IsServer()) { host.StartCoroutine(ReceiveOnServer(ZNet.GetUID(), package)); return true; }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null || server.m_uid == 0) return false;
            rpc.SendPackage(server.m_uid, package); return true;
        }

        internal bool QueryStatus(Guid operationId, ZDOID actor)
        {
            if (disposed || !ZNet.instance || operationId == Guid.Empty || actor.IsNone()) return false;
            // Layout is an int version 1, then 16 Guid bytes, then the actor ZDOID;
            // ReceiveStatusOnServer checks each part and rejects trailing bytes.
            ZPackage package = new ZPackage(); package.Write(1);
            foreach (byte b in operationId.ToByteArray()) package.Write(b);
            package.Write(actor);
            if (ZNet.instance.IsServer()) { host.StartCoroutine(ReceiveStatusOnServer(ZNet.GetUID(), package)); return true; }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null || server.m_uid == 0) return false;
            statusRpc.SendPackage(server.m_uid, package);
            return true;
        }

        private IEnumerator ReceiveStatusOnServer(long sender, ZPackage package)
        {
            // Yielding one frame lets a locally started call return to its caller before any work
            // is done.
            yield return null;
            if (disposed || !ZNet.instance || !ZNet.instance.IsServer()) yield break;
            ZPackage incoming = new ZPackage(package.GetArray());
            if (incoming.Size() > 64) yield break;
            Guid id; ZDOID actor;
            try
            {
                if (incoming.ReadInt() != 1) yield break;
                byte[] bytes = new byte[16]; for (int i=0;i<bytes.Length;i++) bytes[i]=incoming.ReadByte();
                id=new Guid(bytes); actor=incoming.ReadZDOID();
                if (id==Guid.Empty || actor.IsNone() || incoming.GetPos()!=incoming.Size()) yield break;
            }
            catch (Exception exception) when (exception is IOException || exception is ArgumentException) { yield break; }
            // If the world UID is 0, the identity cannot be resolved, or the journal lookup
            // throws, the answer stays Indeterminate.
            TerrainReply result=TerrainReply.Indeterminate;
            try { long world=ZNet.instance.GetWorldUID(); long playerId;
                if (world!=0 && RemoteAccessValidator.TryResolveIdentity(sender,actor,out playerId)) { EnsureJournal(world); result=ReplyFor(journal.LookupStatus(id,playerId)); } }
            catch (Exception exception) { Debug.LogError("WispShovel: status lookup failed: " + exception); }
            if (sender==ZNet.GetUID()) Response?.Invoke(id,result); else statusRpc.SendPackage(sender,EncodeReply(id,result));
        }

        private IEnumerator ReceiveOnServer(long sender, ZPackage package)
        {
            yield return null;
            if (disposed || !ZNet.instance) yield break;
            if (!ZNet.instance.IsServer()) yield break;
            // Parses a copy, so the untouched array can be hashed by Prepare.
            if (!TerrainRequest.TryRead(new ZPackage(package.GetArray()), 100f, out TerrainRequest request)) yield break;
            if (request == null) yield break;

            // When Prepare declines, the requester still gets a reply: the outcome journaled
            // earlier for a duplicate, Unchanged for a rejected new entry, or Indeterminate.
            if (!Prepare(sender, request, package.GetArray(), out TerrainReply result, out long world, out bool remote))
            {
                if (sender == ZNet.GetUID()) Response?.Invoke(request.Id, result);
                else rpc.SendPackage(sender, EncodeReply(request.Id, result));
                yield break;
            }
            // acquired is set by the ownership callback. releaseFlight is cleared when an orphaned
            // job takes over the inFlight decrement.
            bool acquired = false;
            bool releaseFlight = true;
            try
            {
                if (remote)
                {
                    RemoteJob job = new RemoteJob { Peer = sender, World = world, Center = request.Center,
                        Radius = BoundingRadius(request.Area) };
                    // The job is registered before the send so that OnOwnerResponse can find it
                    // once a response arrives.
                    remoteJobs.Add(request.Id, job);
                    if (!ownerExecution.Send(sender, request))
                    {
                        remoteJobs.Remove(request.Id); result = RecordUnchanged(request.Id);
                    }
                    else
                    {
                        // Waits at most 40 seconds of unscaled time. The wait ends early on a
                        // response, peer disconnect, disposal or loss of the server role.
                        float deadline = Time.unscaledTime + 40f;
                        while (!disposed && ZNet.instance && ZNet.instance.IsServer() &&
                            !job.Received && ZNet.instance.GetPeer(sender) != null && Time.unscaledTime < deadline) yield return null;
                        if (job.Received)
                        {
                            remoteJobs.Remove(request.Id);
                            // Only a Changed reply needs replication and a save. For example,
                            // Unchanged sets replicated and saved to true, so FinishRemote
                            // journals Unchanged at once.
                            bool replicated = job.Reply != TerrainReply.Changed;
                            if (!replicated) yield return WaitForReplication(job, value => replicated = value);
                            bool saved = job.Reply != TerrainReply.Changed; if (replicated && !saved) yield return CheckpointWorld(value=>saved=value);
                            // The outcome is journaled only while the same world is still loaded;
                            // otherwise the reply is Indeterminate and the journal entry stays as
                            // TryBegin left it.
                            result = replicated && saved && !disposed && ZNet.instance && ZNet.instance.IsServer() &&
                                ZNet.instance.GetWorldUID() == world ? FinishRemote(request.Id, job.Reply) : TerrainReply.Indeterminate;
                        }
                        else if (!disposed && ZNet.instance && ZNet.instance.IsServer() && ZNet.instance.GetPeer(sender) != null)
                        {
                            // Late valid responses are still processed; if they do not arrive, the reservation means unknown.
                            job.Orphaned = true;
                            // The slot stays taken after the reply, so no new operation starts
                            // while the owner may still apply this one.
                            releaseFlight = false;
                            host.StartCoroutine(WatchRemoteDisconnect(request.Id, job));
                            result = TerrainReply.Indeterminate;
                        }
                        else {
                            // The peer is gone or the server role was lost, so the job is dropped
                            // with an unknown outcome.
                            remoteJobs.Remove(request.Id); result = TerrainReply.Indeterminate;
                        }
                    }
                }
                else
                {
                    yield return ownership.Acquire(request.Id, request.Center, request.Area, value => acquired = value);
                    // Everything is checked again after the acquisition wait, because the world,
                    // config, player and permissions may have changed meanwhile.
                    if (disposed || !ZNet.instance || !ZNet.instance.IsServer() || ZNet.instance.GetWorldUID() != world)
                        result = TerrainReply.Indeterminate;
                    else if (!acquired || !ownership.Matches(request.Id, request.Center, request.Area) ||
                        !config.EnableMod.Value || !request.IsStillAllowed(config.MaxSize.Value) ||
                        !RemoteAccessValidator.TryResolveActor(sender, request.Actor, out Player player, out long localPlayerId) ||
                        player==null ||
                        !RemoteAccessValidator.CanModify(player, localPlayerId, request.Center, BoundingRadius(request.Area))) result=RecordUnchanged(request.Id);
                    else
                    {
                        // Changed is journaled only after a successful world save; if the
                        // checkpoint fails the reply is Indeterminate.
                        result = Apply(request);
                        if (result == TerrainReply.Changed)
                        {
                            bool saved = false;
                            yield return CheckpointWorld(value => saved=value);
                            result = saved ? FinishRemote(request.Id, TerrainReply.Changed) : TerrainReply.Indeterminate;
                        }
                    }
                }
            }
            finally
            {
                // Release also runs for remote jobs that never acquired anything. The nested
                // finally decrements inFlight even if Release throws.
                try { ownership.Release(request.Id); }
                finally { if (releaseFlight) inFlight--; }
            }

            if (sender == ZNet.GetUID()) Response?.Invoke(request.Id, result);
            else rpc.SendPackage(sender, EncodeReply(request.Id, result));
        }

        /// <summary>
        /// Returns true only when the id is newly begun in the journal and passes validation, and
        /// in that case it takes the inFlight slot that the caller must release. On false, result
        /// holds the reply to send.
        /// </summary>
        private bool Prepare(long sender, TerrainRequest request, byte[] payload, out TerrainReply result,
            out long world, out bool remote)
        {
            result = TerrainReply.Indeterminate; world = 0; remote = false;
            if (sender == 0) return false;
            world = ZNet.instance.GetWorldUID(); if (world == 0) return false;
            byte[] digest;
            // The digest covers the whole payload except bytes 20 to 31, the actor ZDOID. A retry
            // with another actor matches, while any other change to the payload produces a
            // different digest.
            byte[] withoutActor = (byte[])payload.Clone();
            Array.Clear(withoutActor, 20, 12);
            using (SHA256 sha = SHA256.Create())
                digest = sha.ComputeHash(withoutActor);
            try
            {
                EnsureJournal(world);
                if (!RemoteAccessValidator.TryResolveIdentity(sender, request.Actor, out long playerId)) return false;
                // A known id is answered with its recorded outcome and is not run again.
                JournalDecision existing = journal.Lookup(request.Id, playerId, digest);
                if (existing != JournalDecision.Unknown) { result = ReplyFor(existing); return false; }
                bool resolved = RemoteAccessValidator.TryResolveActor(sender, request.Actor, out Player player, out long ignoredPlayerId) &&
                         player != null;
                // Remote means the actor is not a Player resolvable here and the request came from
                // another peer; ownerExecution then carries it out. A local sender whose actor
                // cannot be resolved is rejected.
                remote = !resolved && sender != ZNet.GetUID();
                if (!resolved && !remote) return false;
                // Declines before TryBegin, leaving the journal untouched so a later retry can
                // still begin.
                if (remote && !locations.Ready) return false;
                JournalDecision decision = journal.TryBegin(request.Id, playerId, digest);
                if (decision != JournalDecision.Started) { result = ReplyFor(decision); return false; }

                // After TryBegin, each rejection is journaled as Unchanged, so retries of this id
                // get the same answer. A nonzero inFlight rejects any concurrent operation.
                if (!config.EnableMod.Value || !request.IsStillAllowed(config.MaxSize.Value) ||
                    inFlight != 0 || (remote ? !RemoteAllowed(request, playerId) : !RemoteAccessValidator.CanModify(player,
                    playerId, request.Center, BoundingRadius(request.Area))))
                { result = RecordUnchanged(request.Id); return false; }
                inFlight++; return true;
            }
            catch (Exception exception)
            { Debug.LogError("WispShovel: action validation/journal failed: " + exception); return false; }
        }

        /// <summary>
        /// A Changed result returns unjournaled, because ReceiveOnServer journals it after the
        /// checkpoint. A no-change result is journaled at once, and a journal write that returns
        /// false gives Indeterminate.
        /// </summary>
        private TerrainReply Apply(TerrainRequest request)
        {
            try
            {
                bool changed = LocalTerrainMutation.ApplyServerAuthorized(request.Center, request.Area, request.Mode, request.Magnitude);
                if (changed) return TerrainReply.Changed;
                if (!journal.Finish(request.Id, changed)) return TerrainReply.Indeterminate;
                return changed ? TerrainReply.Changed : TerrainReply.Unchanged;
            }
            catch (TerrainActionFailedException exception)
            {
                // This exception type is taken to mean the edit was rolled back, so Unchanged is
                // journaled. Any other exception leaves the outcome Indeterminate with the entry
                // pending.
                Debug.LogError("WispShovel: server action was rolled back: " + exception);
                try { return journal.Finish(request.Id, false) ? TerrainReply.Unchanged : TerrainReply.Indeterminate; }
                catch (Exception journalException) { Debug.LogError("WispShovel: journal write failed: " + journalException); return TerrainReply.Indeterminate; }
            }
            catch (Exception exception)
            { Debug.LogError("WispShovel: server action result is indeterminate: " + exception); return TerrainReply.Indeterminate; }
        }

        private TerrainReply RecordUnchanged(Guid id)
        {
            // Returns Indeterminate when there is no journal or the write fails or throws.
            try { return journal != null && journal.Finish(id, false) ? TerrainReply.Unchanged : TerrainReply.Indeterminate; }
            catch (Exception exception) { Debug.LogError("WispShovel: journal write failed: " + exception); return TerrainReply.Indeterminate; }
        }

        /// <summary>
        /// Checks a remote request against the actor's ZDO: its position must be finite, and the
        /// center must lie within 6.5 units of a point 1.5 units above the actor. For example, an
        /// actor at the origin allows a center at (0, 1.5, 6) but not one at (0, 1.5, 7). The area
        /// must also be outside no-build locations and pass the ward check.
        /// </summary>
        private bool RemoteAllowed(TerrainRequest request, long playerId)
        {
            if (ZDOMan.instance==null) return false; ZDO actor=ZDOMan.instance.GetZDO(request.Actor); if (actor==null) return false;
            Vector3 actorPosition = actor.GetPosition();
            if (float.IsNaN(actorPosition.x) || float.IsInfinity(actorPosition.x) ||
                float.IsNaN(actorPosition.y) || float.IsInfinity(actorPosition.y) ||
                float.IsNaN(actorPosition.z) || float.IsInfinity(actorPosition.z)) return false;
            if (Vector3.Distance(actorPosition + Vector3.up * 1.5f, request.Center) > 6.5f) return false;
            float radius=BoundingRadius(request.Area); if(!locations.OutsideNoBuildLocations(request.Center,radius)) return false;
            return ZdoWardProtection.CanModify(playerId,request.Center,radius);
        }
        /// <summary>
        /// Indeterminate passes through without a journal write. Changed or Unchanged comes back
        /// only if journal.Finish returns true.
        /// </summary>
        private TerrainReply FinishRemote(Guid id,TerrainReply reply){ if(reply==TerrainReply.Indeterminate) return reply;
            try{bool changed=reply==TerrainReply.Changed; return journal!=null&&journal.Finish(id,changed)?changed?TerrainReply.Changed:TerrainReply.Unchanged:TerrainReply.Indeterminate;}
            catch(Exception exception){Debug.LogError("WispShovel: remote outcome could not be journaled: "+exception);return TerrainReply.Indeterminate;}}

        /// <summary>
        /// Only the first response from the job's own peer is taken; late or foreign ones are
        /// ignored. For a job that is not orphaned, the wait loop in ReceiveOnServer sees Received;
        /// an orphaned job is finished by a new coroutine.
        /// </summary>
        private void OnOwnerResponse(long sender, Guid id, TerrainReply reply, List<TerrainRevision> revisions)
        {
            if (!remoteJobs.TryGetValue(id, out RemoteJob job) || job.Peer != sender || job.Received) return;
            job.Reply=reply; job.Revisions=revisions; job.Received=true;
            if (!job.Orphaned) return;
            host.StartCoroutine(FinishOrphan(id, job));
        }

        /// <summary>
        /// Runs the same replication, save and journal steps as the received branch of
        /// ReceiveOnServer, without replying to anyone. Remove succeeds for only one of this
        /// coroutine and WatchRemoteDisconnect, so inFlight is decremented once.
        /// </summary>
        private IEnumerator FinishOrphan(Guid id, RemoteJob job)
        {
            try
            {
                bool replicated = job.Reply != TerrainReply.Changed;
                if (!replicated) yield return WaitForReplication(job, value => replicated = value);
                bool saved = job.Reply != TerrainReply.Changed;
                if (replicated && !saved) yield return CheckpointWorld(value => saved=value);
                if (replicated && saved && !disposed && ZNet.instance && ZNet.instance.IsServer() && ZNet.instance.GetWorldUID() == job.World)
                    FinishRemote(id, job.Reply);
            }
            finally
            {
                if (remoteJobs.Remove(id))
                    inFlight--;
            }
        }

        private IEnumerator WaitForReplication(RemoteJob job, Action<bool> complete)
        {
            // The owner's list must hold 1 to 64 revisions, each with a non-empty id that is not
            // repeated.
            if (job.Revisions.Count == 0 || job.Revisions.Count > 64) { complete(false); yield break; }
            HashSet<ZDOID> seen=new HashSet<ZDOID>();
            foreach(TerrainRevision revision in job.Revisions)
                if(revision.Id.IsNone() || !seen.Add(revision.Id)) { complete(false); yield break; }
            // Polls each frame for up to 30 seconds until every listed ZDO exists locally at or
            // beyond its reported revision.
            float deadline=Time.unscaledTime+30;
            while(!disposed&&ZNet.instance&&ZNet.instance.IsServer()&&ZNet.instance.GetWorldUID()==job.World&&Time.unscaledTime<deadline) {
                bool applied=ZDOMan.instance!=null;
                if(applied)
                    foreach(TerrainRevision revision in job.Revisions) { ZDO zdo=ZDOMan.instance.GetZDO(revision.Id);
                        // Compares by wrapped subtraction cast to int, so the order stays right
                        // across wraparound. For example, a local revision of 2 against a reported
                        // 4294967295 gives 3, which counts as applied.
                        if(zdo==null||unchecked((int)(zdo.DataRevision-revision.Revision))<0) { applied=false; break; }
                        GameObject prefab=ZNetScene.instance ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                        Vector3 p=zdo.GetPosition(); float dx=p.x-job.Center.x,dz=p.z-job.Center.z,max=job.Radius+96;
                        // A ZDO that is not a TerrainComp prefab, or lies more than Radius plus 96
                        // units horizontally from the job center, fails the whole job at once
                        // instead of being waited for.
                        if(!prefab||!prefab.GetComponent<TerrainComp>()||
                            float.IsNaN(dx)||float.IsInfinity(dx)||float.IsNaN(dz)||float.IsInfinity(dz)||
                            dx*dx+dz*dz>max*max) { complete(false); yield break; } }
                if(applied) { complete(true); yield break; }
                yield return null; }
            complete(false); }

        /// <summary>
        /// Waits for any running save thread, starts a save, then waits for the thread that save
        /// started. Success needs the same ZNet instance to remain and SaveSystem's save number to
        /// have changed. It reports false if the world unloads, Save throws, or no thread was
        /// found.
        /// </summary>
        private IEnumerator CheckpointWorld(Action<bool> complete)
        {
            ZNet world = ZNet.instance;
            Thread previous;
            while ((previous = SaveThread.GetValue(world) as Thread) != null && previous.IsAlive &&
                world && world == ZNet.instance)
                yield return null;
            if (!world || world != ZNet.instance) { complete(false); yield break; }
            uint save = SaveSystem.GetSaveNumber();
            Thread started = null;
            try { world.Save(false, false, false); started = SaveThread.GetValue(world) as Thread; }
            catch (Exception exception) { Debug.LogError("WispShovel: world checkpoint failed: " + exception); }
            if (started == null) { complete(false); yield break; }
            while (started.IsAlive && world && world == ZNet.instance) yield return null;
            complete(world && world == ZNet.instance && SaveSystem.GetSaveNumber() != save);
        }

        /// <summary>
        /// Frees the slot of an orphaned job whose peer left, or whose server stopped, before
        /// responding. Once a response has arrived, FinishOrphan does the cleanup.
        /// </summary>
        private IEnumerator WatchRemoteDisconnect(Guid id, RemoteJob job)
        {
            while (!disposed && ZNet.instance && ZNet.instance.IsServer() && !job.Received && ZNet.instance.GetPeer(job.Peer) != null) yield return null;
            if (!job.Received && remoteJobs.Remove(id))
                inFlight--;
        }

        /// <summary>
        /// Uses the circle's radius, or half the rectangle's diagonal; for example, width 6 and
        /// length 8 give 5.
        /// </summary>
        private static float BoundingRadius(Area area) =>
            area.Shape == AreaShape.Circle ? (float)area.Radius : (float)Math.Sqrt(area.Width * area.Width + area.Length * area.Length) / 2f;

        private IEnumerator ReceiveOnClient(long sender, ZPackage package)
        {
            yield return null;
            if (disposed || !ZNet.instance) yield break;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            // Only packages from the current server peer are accepted.
            if (server == null || server.m_uid != sender)
                yield break;

            ZPackage reader = new ZPackage(package.GetArray());
            // Exactly 17 bytes, as EncodeReply writes: 16 id bytes, then one reply byte. Empty ids
            // and reply values outside the enum are dropped.
            if (reader.Size() != 17) yield break;
            const int idLength = 16;
            byte[] bytes = new byte[idLength];
            for (int i = 0; i < idLength; i++) bytes[i] = reader.ReadByte();
            TerrainReply reply = (TerrainReply)reader.ReadByte();
            Guid id = new Guid(bytes);
            if (id != Guid.Empty && Enum.IsDefined(typeof(TerrainReply), reply)) Response?.Invoke(id, reply);
        }

        private static ZPackage EncodeReply(Guid id, TerrainReply reply)
        {
            ZPackage package = new ZPackage();
            foreach (byte b in id.ToByteArray()) package.Write(b);
            package.Write((byte)reply);
            return package;
        }

        /// <summary>
        /// Only AlreadyChanged and AlreadyUnchanged give a definite reply; every other decision
        /// becomes Indeterminate.
        /// </summary>
        private static TerrainReply ReplyFor(JournalDecision decision) => decision switch
        {
            JournalDecision.AlreadyChanged => TerrainReply.Changed,
            JournalDecision.AlreadyUnchanged => TerrainReply.Unchanged,
            JournalDecision.Pending => TerrainReply.Indeterminate,
            JournalDecision.Conflict => TerrainReply.Indeterminate,
            JournalDecision.Unknown => TerrainReply.Indeterminate,
            _ => TerrainReply.Indeterminate
        };

        private void EnsureJournal(long world)
        {
            // Switching worlds throws while an operation is in flight; callers catch this and
            // reply Indeterminate.
            if (journal != null && journalWorld == world) return;
            if (inFlight != 0) throw new InvalidOperationException("Cannot switch journals while a terrain operation is in flight.");
            journal?.Dispose(); journal = null;
            // The world UID becomes 16 hex digits; for example, 255 gives 00000000000000FF.journal
            // and -1 gives FFFFFFFFFFFFFFFF.journal.
            string name = ((ulong)world).ToString("X16") + ".journal";
            string oldDirectory = Path.Combine(Paths.ConfigPath, "WispShovel", "operations");
            string directory = Path.Combine(Paths.CachePath, "WispShovel", "operations");
            Directory.CreateDirectory(directory);
            // Moves journals from the config path into the cache path. It throws before moving
            // anything if a name already exists in both, and deletes the old folder once it is
            // empty.
            if (Directory.Exists(oldDirectory))
            {
                foreach (string old in Directory.GetFiles(oldDirectory, "*.journal"))
                    if (File.Exists(Path.Combine(directory, Path.GetFileName(old))))
                        throw new IOException("Both old and new journals exist: " + Path.GetFileName(old));
                foreach (string old in Directory.GetFiles(oldDirectory, "*.journal"))
                    File.Move(old, Path.Combine(directory, Path.GetFileName(old)));
                if (Directory.GetFileSystemEntries(oldDirectory).Length == 0) Directory.Delete(oldDirectory);
            }
            journal = new OperationJournal(Path.Combine(directory, name), 1000000);
            journalWorld = world;
        }

        /// <summary>
        /// Repeated calls do nothing. The handler is detached before disposal, so no further
        /// responses reach remoteJobs, and waiting coroutines check disposed on their next frame.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            ownerExecution.Response -= OnOwnerResponse;
            ownerExecution.Dispose();
            locations.Dispose();
            ownership.Dispose();
            remoteJobs.Clear();
            journal?.Dispose();
            journal = null;
        }

        /// <summary>
        /// State shared by ReceiveOnServer, OnOwnerResponse, FinishOrphan and
        /// WatchRemoteDisconnect. Received is set once, and Orphaned marks a job whose requester
        /// was already answered Indeterminate.
        /// </summary>
        private sealed class RemoteJob
        {
            public long Peer;
            public long World;
            public bool Received;
            public bool Orphaned;
            public Vector3 Center;
            public float Radius;
            public TerrainReply Reply = TerrainReply.Indeterminate;
            public List<TerrainRevision> Revisions = new List<TerrainRevision>();
        }
    }
}
