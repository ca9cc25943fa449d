/*
 * Keeps one in-flight terrain operation as a single string in an item's custom data, so it
 * survives saves and reloads with the character. The record holds the operation id and world, the
 * stone taken from the player, the stone to be given back, the durability cost, the server result
 * and the serialized request. The constructor enforces every range. TryRead rebuilds records
 * through the constructor, so stored data passes the same checks. RecordStoneDelivered lowers the
 * remaining amounts as stone is paid, so repeated settlement passes never pay twice.
 */
using System;
using System.Globalization;
using Jotunn.Extensions;
using Jotunn.Managers;
using WispShovel.Core;
using Object = UnityEngine.Object;

namespace WispShovel.Valheim
{
    internal sealed class PendingTerrainSettlement
    {
        /// <summary>
        /// Custom-data key shared by every reader and writer of the record.
        /// </summary>
        internal const string Key = "org.wispshovel.pending.v1";
        internal Guid Id { get; private set; }
        internal long World { get; private set; }
        internal ToolMode Mode { get; private set; }
        internal int ReservedStone { get; private set; }
        internal int StoneReward { get; private set; }
        internal float DurabilityCost { get; private set; }
        internal TerrainReply? Result { get; set; }
        internal bool DurabilityApplied { get; set; }
        internal byte[] RequestBytes { get; private set; }

        internal PendingTerrainSettlement(Guid id, long world, ToolMode mode, int reservedStone, int stoneReward, float durabilityCost, byte[] requestBytes)
        {
            // Bounds each field. Only Raise and Road may reserve stone, only Dig may carry a
            // reward, and the request must be 32 to 128 bytes.
            if (id == Guid.Empty || world == 0 || !Enum.IsDefined(typeof(ToolMode), mode) || reservedStone < 0 || reservedStone > 10000 ||
                stoneReward < 0 || stoneReward > 10000 || float.IsNaN(durabilityCost) || float.IsInfinity(durabilityCost) ||
                durabilityCost < 0f || durabilityCost > 100000f ||
                ((mode != ToolMode.Raise && mode != ToolMode.Road && reservedStone != 0) || (mode != ToolMode.Dig && stoneReward != 0) ||
                requestBytes == null || requestBytes.Length < 32 || requestBytes.Length > 128))
                throw new ArgumentException("Invalid pending terrain settlement.");
            // The request bytes are cloned, so later changes to the caller's array do not alter
            // the record.
            Id = id; World = world; Mode = mode; ReservedStone = reservedStone; StoneReward = stoneReward; DurabilityCost = durabilityCost; RequestBytes = (byte[])requestBytes.Clone();
        }

        /// <summary>
        /// Overwrites any earlier record under Key on that item.
        /// </summary>
        internal void Write(ItemDrop.ItemData item)
        {
            // Ten pipe-separated fields in invariant culture; a null Result is written as Indeterminate,
            // and "R" keeps the float exact across reloads.
            item.m_customData[Key] = string.Join("|", new[] {
                "1", Id.ToString("N"),
                World.ToString(CultureInfo.InvariantCulture), ((int)Mode).ToString(CultureInfo.InvariantCulture),
                ReservedStone.ToString(CultureInfo.InvariantCulture), StoneReward.ToString(CultureInfo.InvariantCulture),
                DurabilityCost.ToString("R", CultureInfo.InvariantCulture), ((byte)(Result ?? TerrainReply.Indeterminate)).ToString(CultureInfo.InvariantCulture),
                DurabilityApplied ? "1" : "0", Convert.ToBase64String(RequestBytes)
            });
        }

        /// <summary>
        /// Reduces the stone reward when changed is true, otherwise the reserved stone. Asking for
        /// more than remains, or a negative amount, throws.
        /// </summary>
        internal void RecordStoneDelivered(int amount, bool changed)
        {
            if (amount < 0 || amount > (changed ? StoneReward : ReservedStone)) throw new ArgumentOutOfRangeException("amount");
            if (changed) StoneReward -= amount; else ReservedStone -= amount;
        }

        internal static bool TryRead(ItemDrop.ItemData item, out PendingTerrainSettlement pending)
        {
            pending = null;
            string raw;
            // Missing, null or over-512-character entries are treated as no record.
            if (!item.m_customData.TryGetValue(Key, out raw) || raw == null || raw.Length > 512) return false;
            string[] parts = raw.Split('|');
            Guid id; long world; int mode, reserved, reward; float durability; byte result;
            // Needs exactly ten fields, the leading "1" marker, an N-format id, numbers parsed in
            // invariant culture, a defined result, and a DurabilityApplied flag of "0" or "1".
            if (parts.Length != 10 || parts[0] != "1" || !Guid.TryParseExact(parts[1], "N", out id) ||
                !long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out world) || !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out mode) ||
                !int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out reserved) || !int.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out reward) ||
                !float.TryParse(parts[6], NumberStyles.Float, CultureInfo.InvariantCulture, out durability) || !byte.TryParse(parts[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ||
                !Enum.IsDefined(typeof(TerrainReply), result) || (parts[8] != "0" && parts[8] != "1")) return false;
            // Bad Base64 or any range failure in the constructor returns false instead of
            // throwing.
            try { pending = new PendingTerrainSettlement(id, world, (ToolMode)mode, reserved, reward, durability, Convert.FromBase64String(parts[9])); pending.Result = (TerrainReply)result; pending.DurabilityApplied = parts[8] == "1"; return true; }
            catch (Exception error) when (error is ArgumentException || error is FormatException) { return false; }
        }
    }
}
