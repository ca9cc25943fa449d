/*
 * Tests for two stored forms. TerrainRequest is the package for one terrain action, and
 * PendingTerrainSettlement is a record kept in an item's custom data under its Key. Each is
 * written and read back, then padded, truncated, resized or given out-of-range fields. Every such
 * input must make TryRead return false rather than throw. Invalid values given to the constructors
 * must throw at once.
 */
using System;
using UnityEngine;
using WispShovel.Core;
using WispShovel.Valheim;
using Xunit;

namespace WispShovel.Tests;

public class TerrainRequestTests {
    private static readonly ZDOID Actor = new ZDOID(42, 7);

    /// <summary>
    /// Builds a Dig request for a square of the given size. ToolState starts on Circle, so one
    /// CycleShape selects Square. The forward (0, 0, 3) reads back on X and Z as the unit (0, 1).
    /// </summary>
    private static TerrainRequest Square(float size = 4) {
        var state = new ToolState(squareSize: size, maxSize: 100);
        state.CycleShape();
        return TerrainRequest.Create(Guid.NewGuid(), Actor, new Vector3(10, 2, -5), new Vector3(0, 0, 3), state, 0.5f, 100);
    }

    [Fact]
    public void WriteAndReadRoundTrip() {
        var sent = Square();
        // 8 is the size limit the reader applies, and the 4 m square fits it.
        Assert.True(TerrainRequest.TryRead(new ZPackage(sent.Write().GetArray()), 8, out var read));
        Assert.Equal((sent.Id, Actor, sent.Center, ToolMode.Dig, AreaShape.Square, 0.5f), (read.Id, read.Actor, read.Center, read.Mode, read.Area.Shape, read.Magnitude));
        Assert.Equal((4d, 4d, 0d, 1d), (read.Area.Width, read.Area.Length, read.Area.ForwardX, read.Area.ForwardZ));
    }

    [Fact]
    public void TrailingOversizeOutOfRangeAndWideRequestsAreRefused() {
        byte[] bytes = Square().Write().GetArray();
        // Appends an int after the end of a valid request. The extra bytes make the read fail.
        var trailing = new ZPackage(bytes); trailing.SetPos(bytes.Length); trailing.Write(0); trailing.SetPos(0);
        Assert.False(TerrainRequest.TryRead(trailing, 100, out _));
        // A 129-byte package is refused, and so is a valid request that is one byte short.
        Assert.False(TerrainRequest.TryRead(new ZPackage(new byte[129]), 100, out _));
        Assert.False(TerrainRequest.TryRead(new ZPackage(bytes[..^1]), 100, out _));
        byte[] strong = (byte[])bytes.Clone();
        // Overwriting the final four bytes with 3.5 makes the request invalid, so it is refused.
        BitConverter.GetBytes(3.5f).CopyTo(strong, strong.Length - 4);
        Assert.False(TerrainRequest.TryRead(new ZPackage(strong), 100, out _));
        // A 4 m square is over the server's 2 m limit, and a 50 m square reaches past 32 m.
        Assert.False(TerrainRequest.TryRead(new ZPackage(bytes), 2, out _));
        Assert.Throws<ArgumentException>(() => Square(50));
        // IsStillAllowed checks a built request against a later limit, and the 4 m square fails
        // under 2.
        Assert.False(Square().IsStillAllowed(2));
    }
}

public class PendingTerrainSettlementTests {
    /// <summary>
    /// A Raise in world 99 that reserves 3 stone, pays no reward and carries an 80-byte request.
    /// </summary>
    private static PendingTerrainSettlement Raise() => new PendingTerrainSettlement(Guid.NewGuid(), 99, ToolMode.Raise, 3, 0, 1f, new byte[80]);

    [Fact]
    public void WriteAndReadRoundTrip() {
        var item = new ItemDrop.ItemData();
        var pending = Raise();
        // Delivering 1 stone lowers ReservedStone from 3 to 2, and the round trip keeps that 2.
        // Delivering 3, more than the 2 left, is then out of range.
        pending.RecordStoneDelivered(1, false);
        pending.Result = TerrainReply.Unchanged;
        pending.Write(item);
        Assert.True(PendingTerrainSettlement.TryRead(item, out var read));
        Assert.Equal((pending.Id, 99L, ToolMode.Raise, 2, 0, 1f, (TerrainReply?)TerrainReply.Unchanged, 80), (read.Id, read.World, read.Mode, read.ReservedStone, read.StoneReward, read.DurabilityCost, read.Result, read.RequestBytes.Length));
        Assert.Throws<ArgumentOutOfRangeException>(() => read.RecordStoneDelivered(3, false));
    }

    [Fact]
    public void InvalidRecordsAreRefused() {
        // Each of these is refused at construction: a Dig that reserves stone, a Raise with a
        // reward, world 0 and a 16-byte request.
        Assert.Throws<ArgumentException>(() => new PendingTerrainSettlement(Guid.NewGuid(), 99, ToolMode.Dig, 3, 0, 1f, new byte[80]));
        Assert.Throws<ArgumentException>(() => new PendingTerrainSettlement(Guid.NewGuid(), 99, ToolMode.Raise, 3, 1, 1f, new byte[80]));
        Assert.Throws<ArgumentException>(() => new PendingTerrainSettlement(Guid.NewGuid(), 0, ToolMode.Raise, 3, 0, 1f, new byte[80]));
        Assert.Throws<ArgumentException>(() => new PendingTerrainSettlement(Guid.NewGuid(), 99, ToolMode.Raise, 3, 0, 1f, new byte[16]));
        var item = new ItemDrop.ItemData();
        Raise().Write(item);
        string good = item.m_customData[PendingTerrainSettlement.Key];
        // Each altered copy of a valid record is refused: another leading character, an extra
        // field, a negative count, a changed field and a 513-character string. A missing key is
        // refused too.
        foreach (string bad in new[] { "2" + good[1..], good + "|x", good.Replace("|3|", "|-3|"), good.Replace("|4|0|", "|9|0|"), new string('1', 513) }) {
            item.m_customData[PendingTerrainSettlement.Key] = bad;
            Assert.False(PendingTerrainSettlement.TryRead(item, out _));
        }
        item.m_customData.Clear();
        Assert.False(PendingTerrainSettlement.TryRead(item, out _));
    }
}
