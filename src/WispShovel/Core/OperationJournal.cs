/*
 * Holds the core logic behind terrain actions. OperationJournal is an append-only file of
 * SHA-256-checked records that binds each operation ID to a sender and a request digest, stores
 * its result once, and replays the file on open. OperationLedger is an in-memory filter that
 * rejects repeated IDs. TerrainActionTransaction is a locked state machine that reserves stone, is
 * dispatched, and settles refunds, rewards and durability. ToolState holds the selected mode,
 * shape and sizes, and builds an Area from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WispShovel.Core;

/// <summary>
/// Conflict means the ID is already held by another sender or another request digest. Pending means
/// the operation began but no result has been recorded yet.
/// </summary>
public enum JournalDecision { Unknown, Started, Pending, AlreadyChanged, AlreadyUnchanged, Conflict, CapacityReached }

/// <summary>Crash-safe, bounded, sender-bound terrain-operation result journal.</summary>
public sealed class OperationJournal : IDisposable {
    /// <summary>
    /// Changed stays null until a result record is written or replayed, and is set only once.
    /// </summary>
    private sealed class Entry { public long Sender; public byte[] Digest; public bool? Changed; }
    /// <summary>
    /// Every journal file begins with these four ASCII bytes, and Load rejects any file that does
    /// not.
    /// </summary>
    private static readonly byte[] Header = Encoding.ASCII.GetBytes("WSJ1");
    private readonly FileStream stream;
    private readonly int maxEntries;
    /// <summary>
    /// In-memory index rebuilt from the file by Load. It is updated only after the matching record
    /// has been appended.
    /// </summary>
    private readonly Dictionary<Guid,Entry> entries = new();
    private readonly object gate = new();
    private bool disposed;
    /// <summary>
    /// Set when an append throws. From then on EnsureOpen makes every operation throw, because the
    /// file and the index may disagree.
    /// </summary>
    private bool faulted;

    /// <summary>
    /// The file stays open for the object's lifetime. Other handles may read it, but the
    /// FileShare.Read setting stops them from writing to it.
    /// </summary>
    public OperationJournal(string path, int maxEntries = 1000000) {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A journal path is required.", nameof(path));
        if (maxEntries <= 0) throw new ArgumentOutOfRangeException(nameof(maxEntries));
        this.maxEntries = maxEntries;
        string directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (string.IsNullOrEmpty(directory)) throw new ArgumentException("A journal directory is required.", nameof(path));
        Directory.CreateDirectory(directory);
        stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        try {
            // A new, empty file receives its header, and Flush(true) forces that header to disk
            // before replay.
            if (stream.Length == 0) { stream.Write(Header,0,Header.Length); stream.Flush(true); }
            // Replay must succeed before the stream seeks to the end for appends. If it throws,
            // the stream is closed and the exception is passed on, so a bad file is never
            // extended.
            Load(); stream.Seek(0,SeekOrigin.End);
        } catch { stream.Dispose(); throw; }
    }

    /// <summary>
    /// Started is returned only after the begin record has been written and flushed. A repeated ID
    /// gets the same answer as Lookup and writes nothing.
    /// </summary>
    public JournalDecision TryBegin(Guid id, long sender, byte[] requestDigest) {
        if (id == Guid.Empty || sender == 0) throw new ArgumentException("Operation ID and sender are required.");
        if (requestDigest == null || requestDigest.Length != 32) throw new ArgumentException("SHA-256 digest required.", nameof(requestDigest));
        lock (gate) {
            EnsureOpen();
            if (entries.TryGetValue(id,out var existing)) {
                if (existing.Sender != sender || !Equal(existing.Digest,requestDigest)) return JournalDecision.Conflict;
                return existing.Changed == null ? JournalDecision.Pending : existing.Changed.Value ? JournalDecision.AlreadyChanged : JournalDecision.AlreadyUnchanged;
            }
            // The capacity check comes after the lookup of existing IDs, so known operations are
            // still answered once the journal is full.
            if (entries.Count >= maxEntries) return JournalDecision.CapacityReached;
            // A begin record is a type byte (1), a 16-byte ID, an 8-byte sender and a 32-byte
            // digest. With its 32-byte hash that makes 89 bytes on disk.
            var bytes = Build(w => {w.Write((byte)1); w.Write(id.ToByteArray()); w.Write(sender); w.Write(requestDigest);});
            Append(bytes);
            // The digest is cloned, so later changes to the caller's array cannot alter the stored
            // entry.
            entries.Add(id,new Entry{Sender=sender,Digest=(byte[])requestDigest.Clone()});
            return JournalDecision.Started;
        }
    }

    /// <summary>
    /// Answers the same way as TryBegin but never writes, and returns Unknown for an ID it has not
    /// seen.
    /// </summary>
    public JournalDecision Lookup(Guid id, long sender, byte[] requestDigest) {
        if (id == Guid.Empty || sender == 0) throw new ArgumentException("Operation ID and sender are required.");
        if (requestDigest == null || requestDigest.Length != 32) throw new ArgumentException("SHA-256 digest required.", nameof(requestDigest));
        lock (gate) {
            EnsureOpen();
            if (!entries.TryGetValue(id,out var existing)) return JournalDecision.Unknown;
            if (existing.Sender != sender || !Equal(existing.Digest,requestDigest)) return JournalDecision.Conflict;
            return existing.Changed == null ? JournalDecision.Pending : existing.Changed.Value ? JournalDecision.AlreadyChanged : JournalDecision.AlreadyUnchanged;
        }
    }

    /// <summary>
    /// Checks only that the sender matches, not the request digest, so a caller can query status
    /// without the original request.
    /// </summary>
    public JournalDecision LookupStatus(Guid id, long actor) {
        if (id == Guid.Empty || actor == 0) throw new ArgumentException("Operation ID and actor are required.");
        lock (gate) {
            EnsureOpen();
            if (!entries.TryGetValue(id,out var existing)) return JournalDecision.Unknown;
            if (existing.Sender != actor) return JournalDecision.Conflict;
            return existing.Changed == null ? JournalDecision.Pending : existing.Changed.Value ? JournalDecision.AlreadyChanged : JournalDecision.AlreadyUnchanged;
        }
    }

    /// <summary>
    /// Performs no sender check. It returns false for an unknown ID or one that already has a
    /// result, so each result is written at most once.
    /// </summary>
    public bool Finish(Guid id, bool changed) {
        lock (gate) {
            EnsureOpen();
            if (!entries.TryGetValue(id,out var existing) || existing.Changed != null) return false;
            // A result record is a type byte (2), a 16-byte ID and a bool byte. With its hash that
            // makes 50 bytes on disk.
            var bytes = Build(w => {w.Write((byte)2); w.Write(id.ToByteArray()); w.Write(changed);});
            Append(bytes);
            existing.Changed = changed;
            return true;
        }
    }

    /// <summary>
    /// Replay is strict and throws InvalidDataException for an unknown type, a truncated tail, a
    /// hash mismatch, an empty ID, a duplicate begin, a result without a begin, a second result, or
    /// more begins than maxEntries.
    /// </summary>
    private void Load() {
        stream.Position = 0;
        // leaveOpen is true so that disposing the reader leaves the journal stream open.
        using var reader = new BinaryReader(stream,Encoding.UTF8,true);
        if (!Equal(reader.ReadBytes(Header.Length),Header)) throw new InvalidDataException("Invalid WispShovel journal header.");
        while (stream.Position < stream.Length) {
            byte type = reader.ReadByte();
            // 56 = 16 (ID) + 8 (sender) + 32 (request digest), and 17 = 16 (ID) + 1 (changed
            // flag).
            int payloadLength = type switch {1=>56,2=>17,_=>throw new InvalidDataException("Unknown journal record.")};
            byte[] payload = reader.ReadBytes(payloadLength), digest = reader.ReadBytes(32);
            if (payload.Length != payloadLength || digest.Length != 32) throw new InvalidDataException("Truncated WispShovel journal.");
            // The stored hash covers the type byte plus the payload. This matches Append, which
            // hashes the whole built record, whose first byte is the type.
            var hashed=new byte[payloadLength+1]; hashed[0]=type; Buffer.BlockCopy(payload,0,hashed,1,payloadLength);
            using (var sha=SHA256.Create()) if (!Equal(sha.ComputeHash(hashed),digest)) throw new InvalidDataException("Corrupt WispShovel journal.");
            using var r=new BinaryReader(new MemoryStream(payload,false)); var id=new Guid(r.ReadBytes(16));
            if (id == Guid.Empty) throw new InvalidDataException("Empty journal operation ID.");
            if (type==1) {
                long sender=r.ReadInt64(); byte[] requestDigest=r.ReadBytes(32);
                // The cap also applies during replay, so reopening with a smaller maxEntries than
                // the file already holds fails.
                if (sender==0 || entries.ContainsKey(id) || entries.Count>=maxEntries) throw new InvalidDataException("Invalid journal begin record.");
                entries.Add(id,new Entry{Sender=sender,Digest=requestDigest});
            } else {
                byte changed=r.ReadByte();
                // Only 0 and 1 are accepted as the changed byte.
                if (changed > 1 || !entries.TryGetValue(id,out var existing) || existing.Changed != null) throw new InvalidDataException("Invalid journal result record.");
                existing.Changed=changed==1;
            }
        }
    }
    /// <summary>
    /// The writer is disposed, and so flushed, before ToArray. leaveOpen keeps the MemoryStream
    /// usable for that call.
    /// </summary>
    private static byte[] Build(Action<BinaryWriter> write) { using var m=new MemoryStream(); using (var w=new BinaryWriter(m,Encoding.UTF8,true)) write(w); return m.ToArray(); }
    private void Append(byte[] payload) {
        try {
            byte[] digest; using (var sha=SHA256.Create()) digest=sha.ComputeHash(payload);
            // The hash follows its record, and Flush(true) asks the OS to push the bytes to disk
            // before the in-memory index is updated.
            stream.Write(payload,0,payload.Length); stream.Write(digest,0,digest.Length); stream.Flush(true);
        } catch { faulted=true; throw; }
    }
    /// <summary>
    /// Compares every byte without exiting early and returns false when the lengths differ.
    /// </summary>
    private static bool Equal(byte[] a,byte[] b){ if (a.Length!=b.Length) return false; int x=0; for (int i=0;i<a.Length;++i) x |= a[i]^b[i]; return x==0; }
    private void EnsureOpen(){ if (disposed) throw new ObjectDisposedException(nameof(OperationJournal)); if (faulted) throw new IOException("Journal write failed; reopen and verify it before accepting operations."); }
    public void Dispose() { lock (gate) { if (!disposed) { stream.Dispose();disposed=true; } } }
}

/// <summary>LRU-free request filter: rejects duplicates and has a hard capacity.</summary>
public sealed class OperationLedger {
    /// <summary>
    /// Never removes IDs. Once capacity distinct IDs are reserved, every later call returns false.
    /// </summary>
    private readonly int capacity;
    private readonly HashSet<Guid> seen=new();
    private readonly object gate=new();
    public OperationLedger(int capacity) { if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity)); this.capacity=capacity; }
    public bool TryReserve(Guid id) {
        // The empty Guid is never reservable.
        if (id == Guid.Empty) return false;
        lock (gate) { if (seen.Count>=capacity || seen.Contains(id)) return false; return seen.Add(id); }
    }
}

public enum ActionPhase { Created, Reserving, Reserved, Dispatched, Succeeded, Failed, Cancelled, Indeterminate }
public readonly struct ActionSettlement {
    public int StoneRefund { get; } public int StoneReward { get; } public float DurabilityCost { get; }
    public ActionSettlement(int refund, int reward, float durabilityCost) { StoneRefund = refund; StoneReward = reward; DurabilityCost = durabilityCost; }
}

/// <summary>
/// Phases move Created → Reserving → Reserved → Dispatched → Succeeded or Failed. Cancel is
/// accepted from Created or Reserved. If the reserve callback throws, the phase becomes
/// Indeterminate, and no method moves it on from there.
/// </summary>
public sealed class TerrainActionTransaction {
    private ActionPhase phase;
    private readonly int raiseCost, digReward;
    private readonly float durabilityCost;
    private readonly object gate=new();
    public Guid Id { get; }
    public ToolMode Mode { get; }
    public ActionPhase Phase { get { lock (gate) return phase; } }
    /// <summary>
    /// Only Raise reserves stone. For example, raiseCost 5 gives 5 in Raise mode and 0 in Dig mode.
    /// </summary>
    public int StoneToReserve => Mode==ToolMode.Raise?raiseCost:0;

    public TerrainActionTransaction(Guid id, ToolMode mode, int raiseCost, int digReward, float durabilityCost) {
        if (id==Guid.Empty) throw new ArgumentException("An operation ID is required.",nameof(id));
        if (!Enum.IsDefined(typeof(ToolMode),mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        if (raiseCost<0 || digReward<0) throw new ArgumentOutOfRangeException(nameof(raiseCost));
        if (float.IsNaN(durabilityCost) || float.IsInfinity(durabilityCost) || durabilityCost<0f) throw new ArgumentOutOfRangeException(nameof(durabilityCost));
        Id=id; Mode=mode; this.raiseCost=raiseCost; this.digReward=digReward; this.durabilityCost=durabilityCost;
    }
    public bool TryReserve(Func<int,bool> reserveStone) {
        if (reserveStone==null) throw new ArgumentNullException(nameof(reserveStone));
        lock (gate) {
            if (phase!=ActionPhase.Created) return false;
            phase=ActionPhase.Reserving;
            try {
                // The callback runs inside the lock. A declined reservation returns the phase to
                // Created, so TryReserve can be called again.
                if (StoneToReserve>0 && !reserveStone(StoneToReserve)) { phase=ActionPhase.Created; return false; }
                phase=ActionPhase.Reserved; return true;
            } catch { phase=ActionPhase.Indeterminate; throw; }
        }
    }
    public bool MarkDispatched() { lock (gate) { if (phase!=ActionPhase.Reserved) return false; phase=ActionPhase.Dispatched; return true; } }
    /// <summary>
    /// Cancelling from Created returns an empty settlement because nothing was reserved. Cancelling
    /// from Reserved refunds StoneToReserve.
    /// </summary>
    public bool Cancel(out ActionSettlement settlement){ lock(gate){ settlement=default; if (phase==ActionPhase.Created){ phase=ActionPhase.Cancelled; return true;} if (phase!=ActionPhase.Reserved) return false; phase=ActionPhase.Cancelled; settlement=new ActionSettlement(StoneToReserve,0,0f); return true; } }
    /// <summary>
    /// A change pays the durability cost plus digReward in Dig mode only. No change refunds the
    /// reserved stone. For example, Raise with raiseCost 4 settles as (0,0,cost) on success and
    /// (4,0,0) on failure.
    /// </summary>
    public bool Complete(bool changed, out ActionSettlement settlement) { lock (gate) { settlement=default; if (phase!=ActionPhase.Dispatched) return false; phase=changed?ActionPhase.Succeeded:ActionPhase.Failed; settlement=changed?new ActionSettlement(0,Mode==ToolMode.Dig?digReward:0,durabilityCost):new ActionSettlement(StoneToReserve,0,0f); return true; } }
}
/// <summary>
/// The member order matters: CycleMode steps through these five values modulo 5.
/// </summary>
public enum ToolMode {Dig,Raise,Road,Level,Path}
public enum RectangleSide {Width,Length}

/// <summary>Testable tool geometry and adjustment state.</summary>
public sealed class ToolState {
    public ToolMode Mode { get; private set; }
    public AreaShape Shape { get; private set; }
    public RectangleSide SelectedSide { get; private set; }
    public double CircleRadius { get; private set; }
    public double SquareSize { get; private set; }
    public double RectangleWidth { get; private set; }
    public double RectangleLength { get; private set; }
    public double RaiseHeight { get; private set; }
    /// <summary>
    /// The dig depth is fixed. AdjustDepth changes only RaiseHeight.
    /// </summary>
    public const double DigDepth = 0.5;
    public double MaxSize { get; private set; }
    public double MinRaiseHeight { get; private set; } = 0.1;
    public double MaxRaiseHeight { get; private set; } = 3.0;
    /// <summary>
    /// Lower bound for the circle radius. Because maxSize is at least 2×0.8, the range [0.8,
    /// maxSize/2] is never empty.
    /// </summary>
    public const double MinimumRadius = 0.8;
    /// <summary>
    /// Each argument is first range-checked and throws if out of range, then clamped. A radius of
    /// 0.5 becomes 0.8, and the default radius 2 with maxSize 8 stays 2. Mode, Shape and
    /// SelectedSide start at their first enum values.
    /// </summary>
    public ToolState(double circleRadius=2, double squareSize=4, double rectangleWidth=2, double rectangleLength=5, double maxSize=8, double raiseHeight=0.6)
    { Validate(maxSize,2*MinimumRadius,100,nameof(maxSize)); Validate(circleRadius,.1,50,nameof(circleRadius)); Validate(squareSize,.1,100,nameof(squareSize)); Validate(rectangleWidth,.1,100,nameof(rectangleWidth)); Validate(rectangleLength,.1,100,nameof(rectangleLength)); Validate(raiseHeight,.1,3,nameof(raiseHeight)); MaxSize=maxSize; CircleRadius=Clamp(circleRadius,MinimumRadius,maxSize/2); SquareSize=Math.Min(squareSize,maxSize); RectangleWidth=Math.Min(rectangleWidth,maxSize); RectangleLength=Math.Min(rectangleLength,maxSize); RaiseHeight=raiseHeight; }
    /// <summary>
    /// Path wraps back to Dig.
    /// </summary>
    public void CycleMode()=>Mode=(ToolMode)(((int)Mode+1)%5);
    public void SelectMode(ToolMode mode){ if (!Enum.IsDefined(typeof(ToolMode),mode)) throw new ArgumentOutOfRangeException(nameof(mode)); Mode=mode; }
    /// <summary>
    /// Transverse wraps back to Circle.
    /// </summary>
    public void CycleShape()=>Shape=(AreaShape)(((int)Shape+1)%4);
    public void ToggleRectangleSide()=>SelectedSide=SelectedSide==RectangleSide.Width?RectangleSide.Length:RectangleSide.Width;
    /// <summary>
    /// Shrinking the maximum lowers sizes that exceed it. Raising the maximum leaves sizes
    /// unchanged.
    /// </summary>
    public void SetMaximumSize(double maxSize){Validate(maxSize,2*MinimumRadius,100,nameof(maxSize));MaxSize=maxSize;CircleRadius=Math.Min(CircleRadius,maxSize/2);SquareSize=Math.Min(SquareSize,maxSize);RectangleWidth=Math.Min(RectangleWidth,maxSize);RectangleLength=Math.Min(RectangleLength,maxSize);}
    /// <summary>
    /// The current height is clamped into the new range. For example, 0.6 with limits 1.0–2.0
    /// becomes 1.0.
    /// </summary>
    public void SetRaiseLimits(double minRaise,double maxRaise){Validate(minRaise,.1,3,nameof(minRaise));Validate(maxRaise,.1,3,nameof(maxRaise));if(minRaise>maxRaise)throw new ArgumentException("Minimum height must not exceed the maximum.");MinRaiseHeight=minRaise;MaxRaiseHeight=maxRaise;RaiseHeight=Clamp(RaiseHeight,minRaise,maxRaise);}
    /// <summary>
    /// Circle radius and rectangle sides move 0.1 per step, rounded to one decimal. The square
    /// moves 0.5 per step without rounding. For example, radius 2.0 plus 3 steps gives 2.3, capped
    /// at MaxSize/2. Longitudinal and Transverse both edit whichever side is selected.
    /// </summary>
    public void AdjustSize(int steps){ double step=steps*.5; switch(Shape){case AreaShape.Circle:CircleRadius=Clamp(Math.Round(CircleRadius+steps*.1,1),MinimumRadius,MaxSize/2);break;case AreaShape.Square:SquareSize=Clamp(SquareSize+step,.1,MaxSize);break;default:if(SelectedSide==RectangleSide.Width)RectangleWidth=Clamp(Math.Round(RectangleWidth+steps*.1,1),.1,MaxSize);else RectangleLength=Clamp(Math.Round(RectangleLength+steps*.1,1),.1,MaxSize);break;} }
    /// <summary>
    /// Steps are ignored in every mode except Raise.
    /// </summary>
    public void AdjustDepth(int steps){double offset=steps*.1; if(Mode==ToolMode.Raise) RaiseHeight=Clamp(Math.Round(RaiseHeight+offset,1),MinRaiseHeight,MaxRaiseHeight);}    
    /// <summary>
    /// All sizes are passed, and Area picks the ones for the current shape. Area throws for a zero
    /// or non-finite forward vector.
    /// </summary>
    public Area AreaFacing(double forwardX,double forwardZ)=>new(Shape,CircleRadius,SquareSize,RectangleWidth,RectangleLength,MaxSize,forwardX,forwardZ);
    private static double Clamp(double value,double min,double max)=>Math.Max(min,Math.Min(value,max));
    /// <summary>
    /// Both bounds are inclusive, and NaN or infinity always throws.
    /// </summary>
    private static void Validate(double value,double min,double max,string name){ if(double.IsNaN(value)||double.IsInfinity(value)||value<min||value>max) throw new ArgumentOutOfRangeException(name); }
}
