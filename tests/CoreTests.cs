/*
 * Unit tests for Area geometry and stone cost, ToolState's shape and size controls, the
 * OperationJournal file and the TerrainActionTransaction that reserves, settles and refunds one
 * terrain action. Each test builds its object directly and checks the results against worked
 * numbers, so the expected values also record the clamping, normalising and phase rules. The
 * journal tests get a temporary folder per instance, which Dispose removes. They close one journal
 * before opening the same file again, because replay on open is what they check.
 */
using System;
using System.IO;
using WispShovel.Core;
using Xunit;

namespace WispShovel.Tests;

public class AreaTests {
    [Fact]
    public void ConstructionCapsSizesLaysRectanglesAlongForwardAndNormalisesIt() {
        // With 8 as the limit, a radius of 9 comes out as 4, half the limit, and a forward of (0,
        // 2) is scaled to the unit vector (0, 1).
        var circle = new Area(AreaShape.Circle, 9, 4, 2, 5, 8, 0, 2);
        Assert.Equal(4, circle.Radius);
        Assert.Equal((0d, 1d), (circle.ForwardX, circle.ForwardZ));
        // The 12 m square is held to the whole limit of 8, and forward (3, 4), of length 5,
        // normalises to (0.6, 0.8). Those fifths may not be exact in floating point, hence the
        // tolerance comparer.
        var square = new Area(AreaShape.Square, 2, 12, 2, 5, 8, 3, 4);
        Assert.Equal((8d, 8d), (square.Width, square.Length));
        Assert.Equal((0.6, 0.8), (square.ForwardX, square.ForwardZ), new ToleranceComparer());
        // Both rectangle shapes get the same 2 and 5. The transverse one reports them swapped, so
        // its Width is 5 and its Length 2.
        var lengthwise = new Area(AreaShape.Longitudinal, 2, 4, 2, 5, 8, 1, 0);
        Assert.Equal((2d, 5d), (lengthwise.Width, lengthwise.Length));
        var crosswise = new Area(AreaShape.Transverse, 2, 4, 2, 5, 8, 1, 0);
        Assert.Equal((5d, 2d), (crosswise.Width, crosswise.Length));
    }

    [Fact]
    public void ConstructionRefusesBadSizesAndForward() {
        // A zero size, a NaN radius, a zero forward vector and an infinite forward component are
        // each refused. Assert.Throws matches the exact type, so the forward errors are plain
        // ArgumentException and not the out-of-range kind.
        Assert.Throws<ArgumentOutOfRangeException>(() => new Area(AreaShape.Square, 2, 0, 2, 5, 8, 1, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => new Area(AreaShape.Circle, double.NaN, 4, 2, 5, 8, 1, 0));
        Assert.Throws<ArgumentException>(() => new Area(AreaShape.Circle, 2, 4, 2, 5, 8, 0, 0));
        Assert.Throws<ArgumentException>(() => new Area(AreaShape.Circle, 2, 4, 2, 5, 8, double.PositiveInfinity, 0));
    }

    [Fact]
    public void ContainsFollowsEachShapeAndTheForwardAxis() {
        // Radius 2: (1.2, 1.6) lies exactly 2 from the centre and counts as inside, so the edge is
        // inclusive, while (1.5, 1.5) is about 2.12 away.
        var circle = new Area(AreaShape.Circle, 2, 4, 2, 5, 8, 1, 0);
        Assert.True(circle.Contains(1.2, 1.6));
        Assert.False(circle.Contains(1.5, 1.5));
        // Forward (1, 1) turns the 4 m square by 45 degrees. (0, 2.8) projects to about 1.98 on
        // both axes, within the half side of 2, while (2, 2.1) projects to about 2.9 along
        // forward.
        var square = new Area(AreaShape.Square, 2, 4, 2, 5, 8, 1, 1);
        Assert.True(square.Contains(0, 2.8));
        Assert.False(square.Contains(2, 2.1));
        // Forward +X: the 5 m length runs along X, the 2 m width along Z.
        var lengthwise = new Area(AreaShape.Longitudinal, 2, 4, 2, 5, 8, 1, 0);
        // (2.4, 0.9) is within 2.5 along X and within 1 along Z. (0.5, 1.1) goes past the half
        // width.
        Assert.True(lengthwise.Contains(2.4, 0.9));
        Assert.False(lengthwise.Contains(0.5, 1.1));
        var crosswise = new Area(AreaShape.Transverse, 2, 4, 2, 5, 8, 1, 0);
        // Transverse swaps the sides, so the 2 m side now runs along X: 0.9 is within 1 and 1.1 is
        // not. A NaN coordinate is never inside.
        Assert.True(crosswise.Contains(0.9, 2.4));
        Assert.False(crosswise.Contains(1.1, 0.5));
        Assert.False(crosswise.Contains(double.NaN, 0));
    }

    [Theory]
    [InlineData(AreaShape.Circle, 4, 4, 3)]
    [InlineData(AreaShape.Circle, 2, 4, 1)]
    [InlineData(AreaShape.Square, 2, 8, 3)]
    [InlineData(AreaShape.Longitudinal, 2, 4, 2)]
    [InlineData(AreaShape.Transverse, 2, 4, 2)]
    public void PavingStoneCostUsesRadiusOrHalfTheLongerSide(AreaShape shape, double radius, double square, int cost) {
        // Every row uses a 2 by 7 rectangle and limit 8. Radius 4 and an 8 m square (half side 4)
        // both cost 3, and radius 2 costs 1. The rectangles, whose longer side halves to 3.5, cost
        // 2.
        Assert.Equal(cost, new Area(shape, radius, square, 2, 7, 8, 1, 0).PavingStoneCost());
    }

    /// <summary>
    /// Compares tuples within 1e-9 per item. Every hash is 0, so only Equals decides the comparison
    /// that Assert.Equal makes.
    /// </summary>
    private sealed class ToleranceComparer : System.Collections.Generic.IEqualityComparer<(double, double)> {
        public bool Equals((double, double) a, (double, double) b) => Math.Abs(a.Item1 - b.Item1) < 1e-9 && Math.Abs(a.Item2 - b.Item2) < 1e-9;
        public int GetHashCode((double, double) value) => 0;
    }
}

public class ToolStateTests {
    [Fact]
    public void SizeStepsFollowTheShapeAndSideWithinLimits() {
        var state = new ToolState();
        // Circle steps are 0.1 m: three steps from the default 2 give 2.3. Fifty up stop at 4,
        // half the default limit of 8, and fifty down stop at MinimumRadius.
        state.AdjustSize(3);
        Assert.Equal(2.3, state.CircleRadius);
        state.AdjustSize(50);
        Assert.Equal(4, state.CircleRadius);
        state.AdjustSize(-50);
        Assert.Equal(ToolState.MinimumRadius, state.CircleRadius);
        // After one cycle the size step acts on the square: the default 4 grows by 0.5 to 4.5.
        state.CycleShape();
        state.AdjustSize(1);
        Assert.Equal(4.5, state.SquareSize);
        // On the longitudinal rectangle the first step widens 2 to 2.1. After ToggleRectangleSide,
        // the next one shortens the length from 5 to 4.9.
        state.CycleShape();
        state.AdjustSize(1);
        state.ToggleRectangleSide();
        state.AdjustSize(-1);
        Assert.Equal((2.1, 4.9), (state.RectangleWidth, state.RectangleLength));
        // Two more cycles pass Transverse and wrap back to Circle.
        state.CycleShape();
        state.CycleShape();
        Assert.Equal(AreaShape.Circle, state.Shape);
    }

    [Fact]
    public void ConstructorClampsAndSetMaximumSizeShrinksOnly() {
        // With limit 8, a radius of 6 is clamped to 4 and a square of 9 to 8.
        var state = new ToolState(circleRadius: 6, squareSize: 9, maxSize: 8);
        Assert.Equal((4d, 8d), (state.CircleRadius, state.SquareSize));
        // Lowering the limit to 3 clamps every size: the radius to 1.5, the square and the
        // rectangle length to 3. The width of 2 already fits.
        state.SetMaximumSize(3);
        Assert.Equal((1.5, 3d, 2d, 3d), (state.CircleRadius, state.SquareSize, state.RectangleWidth, state.RectangleLength));
        // Raising the limit again does not grow the square back to 8, so sizes only shrink. A
        // limit of 1 and a NaN limit are refused.
        state.SetMaximumSize(10);
        Assert.Equal(3d, state.SquareSize);
        Assert.Throws<ArgumentOutOfRangeException>(() => state.SetMaximumSize(1));
        Assert.Throws<ArgumentOutOfRangeException>(() => new ToolState(maxSize: double.NaN));
    }
}

public class OperationJournalTests : IDisposable {
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own folder and never shares a
    /// journal file.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "wsj-" + Guid.NewGuid().ToString("N"));
    private string File => Path.Combine(folder, "journal.bin");
    /// <summary>
    /// A 32-byte digest that differs only in its first byte, which is enough to tell two digests
    /// apart.
    /// </summary>
    private static byte[] Digest(byte seed) { var d = new byte[32]; d[0] = seed; return d; }
    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    [Fact]
    public void BeginLookupFinishAndReopenReplay() {
        var id = Guid.NewGuid();
        using (var journal = new OperationJournal(File)) {
            // Lookup records nothing. TryBegin does, so a second TryBegin with the same id, number
            // and digest sees Pending. Finish succeeds only once, and Finish on an unknown id
            // returns false.
            Assert.Equal(JournalDecision.Unknown, journal.Lookup(id, 7, Digest(1)));
            Assert.Equal(JournalDecision.Started, journal.TryBegin(id, 7, Digest(1)));
            Assert.Equal(JournalDecision.Pending, journal.TryBegin(id, 7, Digest(1)));
            Assert.True(journal.Finish(id, true));
            Assert.False(journal.Finish(id, false));
            Assert.False(journal.Finish(Guid.NewGuid(), false));
        }
        using (var reopened = new OperationJournal(File)) {
            // Reopening replays the file: the finished operation reads as AlreadyChanged. The same
            // id with another number or another digest is a Conflict.
            Assert.Equal(JournalDecision.AlreadyChanged, reopened.Lookup(id, 7, Digest(1)));
            Assert.Equal(JournalDecision.AlreadyChanged, reopened.LookupStatus(id, 7));
            Assert.Equal(JournalDecision.Conflict, reopened.TryBegin(id, 8, Digest(1)));
            Assert.Equal(JournalDecision.Conflict, reopened.TryBegin(id, 7, Digest(2)));
            Assert.Equal(JournalDecision.Conflict, reopened.LookupStatus(id, 8));
        }
    }

    [Fact]
    public void CapacityIsEnforcedLiveAndOnReplay() {
        using (var journal = new OperationJournal(File, 1)) {
            Assert.Equal(JournalDecision.Started, journal.TryBegin(Guid.NewGuid(), 7, Digest(1)));
            // With capacity 1, a second distinct id gets CapacityReached rather than an exception.
            Assert.Equal(JournalDecision.CapacityReached, journal.TryBegin(Guid.NewGuid(), 7, Digest(1)));
        }
        // Reopened with room for 2, one more entry is written, so the file now holds two.
        using (var journal = new OperationJournal(File, 2)) Assert.Equal(JournalDecision.Started, journal.TryBegin(Guid.NewGuid(), 7, Digest(1)));
        // Replaying those two entries into a capacity of 1 throws on open instead of dropping any.
        Assert.Throws<InvalidDataException>(() => new OperationJournal(File, 1));
    }

    [Fact]
    public void TornOrTamperedFileIsRefused() {
        using (var journal = new OperationJournal(File)) { var id = Guid.NewGuid(); journal.TryBegin(id, 7, Digest(1)); journal.Finish(id, false); }
        byte[] bytes = System.IO.File.ReadAllBytes(File);
        // Cutting off the last 5 bytes leaves a torn record, and opening refuses it. bytes[..^5]
        // is a copy, so bytes still holds the whole file for the next case.
        System.IO.File.WriteAllBytes(File, bytes[..^5]);
        Assert.Throws<InvalidDataException>(() => new OperationJournal(File));
        // The full file with one bit flipped at offset 10 is refused as well.
        bytes[10] ^= 1;
        System.IO.File.WriteAllBytes(File, bytes);
        Assert.Throws<InvalidDataException>(() => new OperationJournal(File));
    }
}

public class TerrainActionTransactionTests {
    [Fact]
    public void ChangedDigPaysRewardAndChargesDurability() {
        // A Dig with stone cost 3, reward 2 and durability cost 1.
        var transaction = new TerrainActionTransaction(Guid.NewGuid(), ToolMode.Dig, 3, 2, 1f);
        // MarkDispatched is refused before a reservation.
        Assert.False(transaction.MarkDispatched());
        // Dig reserves nothing, so TryReserve succeeds without calling the callback, which would
        // throw.
        Assert.True(transaction.TryReserve(_ => throw new InvalidOperationException("Dig reserves no stone.")));
        Assert.True(transaction.MarkDispatched());
        // The settlement pays no refund, reward 2 and durability 1, and the phase ends Succeeded.
        // A second Complete returns false.
        Assert.True(transaction.Complete(true, out var settlement));
        Assert.Equal((0, 2, 1f), (settlement.StoneRefund, settlement.StoneReward, settlement.DurabilityCost));
        Assert.Equal(ActionPhase.Succeeded, transaction.Phase);
        Assert.False(transaction.Complete(true, out _));
    }

    [Fact]
    public void RaiseReservesAndRefundsWhenNothingChangedOrCancelled() {
        var refused = new TerrainActionTransaction(Guid.NewGuid(), ToolMode.Raise, 3, 2, 1f);
        // A callback that declines keeps the phase at Created, so the reservation can be tried
        // again.
        Assert.False(refused.TryReserve(amount => false));
        Assert.Equal(ActionPhase.Created, refused.Phase);
        int reserved = 0;
        // The callback receives the full stone cost of 3.
        Assert.True(refused.TryReserve(amount => { reserved = amount; return true; }));
        Assert.Equal(3, reserved);
        // Cancelling before dispatch refunds the 3 reserved.
        Assert.True(refused.Cancel(out var cancelled));
        Assert.Equal(3, cancelled.StoneRefund);

        var unchanged = new TerrainActionTransaction(Guid.NewGuid(), ToolMode.Raise, 3, 2, 1f);
        unchanged.TryReserve(amount => true); unchanged.MarkDispatched();
        // After dispatch, Cancel is refused. An unchanged completion refunds all 3, pays no
        // reward, charges no durability and ends Failed.
        Assert.False(unchanged.Cancel(out _));
        Assert.True(unchanged.Complete(false, out var settlement));
        Assert.Equal((3, 0, 0f), (settlement.StoneRefund, settlement.StoneReward, settlement.DurabilityCost));
        Assert.Equal(ActionPhase.Failed, unchanged.Phase);

        var failing = new TerrainActionTransaction(Guid.NewGuid(), ToolMode.Raise, 3, 0, 1f);
        // An exception from the reservation callback propagates and leaves the transaction
        // Indeterminate rather than Created.
        Assert.Throws<IOException>(() => failing.TryReserve(amount => throw new IOException()));
        Assert.Equal(ActionPhase.Indeterminate, failing.Phase);
    }
}
