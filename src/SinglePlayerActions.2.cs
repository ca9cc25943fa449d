using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using WispShovel.Core;

namespace WispShovel.Valheim
{
    /// <summary>
    /// Handles the attack press in single player: checks the area, reserves stone, edits the
    /// terrain, then settles refunds, rewards and durability.
    /// </summary>
    internal sealed class SinglePlayerActions : MonoBehaviour
    {
        private static readonly FieldInfo RightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        private ShovelControls controls;
        private AreaPreview preview;
        private ShovelConfig config;
        private GameObject stonePrefab;
        private ItemDrop.ItemData stoneTemplate;
        private string stoneName = "";

        internal void Initialize(
            ShovelControls input, AreaPreview areaPreview, ShovelConfig settings, GameObject stone)
        {
            if (!input || !areaPreview || !stone) throw new ArgumentNullException("A required action dependency is missing.");
            controls = input;
            preview = areaPreview;
            config = settings ?? throw new ArgumentNullException("settings");
            stonePrefab = stone;
            ItemDrop drop = stone.GetComponent<ItemDrop>();
            if (!drop || drop.m_itemData?.m_shared == null) throw new InvalidOperationException("Stone prefab is not an item.");
            // A cloned template keeps dropped stone correct even if the prefab's item data changes
            // later.
            stoneTemplate = drop.m_itemData.Clone();
            stoneTemplate.m_dropPrefab = stone;
            stoneName = stoneTemplate.m_shared.m_name;
        }

        internal bool CanApply(Vector3 center, Area area)
        {
            if (controls == null || config == null || !ZNet.instance || !ZNet.IsSinglePlayer
                || !controls.IsControllable) return false;
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData tool = RightItem.GetValue(player) as ItemDrop.ItemData;
            if (tool == null || tool.m_durability <= 0f) return false;
            float extent = area.Shape == AreaShape.Circle ? (float)area.Radius :
                (float)Math.Sqrt(area.Width * area.Width + area.Length * area.Length) / 2f;
            // Areas reaching past 32 units are refused.
            if (extent <= 0f || extent > 32f ||
                !TerrainProtection.OutsideNoBuildLocations(center, extent) ||
                !PrivateArea.CheckAccess(center, extent, false, true)) return false;
            return controls.State.Mode != ToolMode.Raise
                || player.GetInventory().CountItems(stoneName, -1, false) >= config.RaiseStoneCost.Value;
        }

        private void Update()
        {
            if (controls == null || preview == null || config == null || !controls.IsControllable
                || !ZInput.GetButtonDown("Attack")) return;
            if (!preview.TryGetTarget(out Vector3 center, out Area area)) return;
            Player player = Player.m_localPlayer;
            if (!CanApply(center, area))
            {
                if (ZNet.IsSinglePlayer && controls.State.Mode == ToolMode.Raise
                    && player.GetInventory().CountItems(stoneName, -1, false) < config.RaiseStoneCost.Value)
                    player.Message(MessageHud.MessageType.Center,
                        Localization.instance.GetSelectedLanguage() == "Russian"
                        ? "Недостаточно камня" : "Not enough stone");
                return;
            }
            ItemDrop.ItemData tool = (ItemDrop.ItemData)RightItem.GetValue(player);
            ToolMode mode = controls.State.Mode;
            float costFactor = 1f;
            int rewardAmount = config.EnableStoneDrops.Value
                ? (UnityEngine.Random.value < 0.5f ? 0 : UnityEngine.Random.Range(1, 3)) : 0;
            TerrainActionTransaction transaction = new TerrainActionTransaction(Guid.NewGuid(),
                mode, config.RaiseStoneCost.Value, rewardAmount, costFactor);
            Inventory inventory = player.GetInventory();
            // Stone is taken before the terrain edit, so a failed edit can be refunded through the
            // transaction.
            if (!transaction.TryReserve(amount => ReserveStone(inventory, amount, player))) return;
            if (!transaction.MarkDispatched())
                throw new InvalidOperationException("Could not dispatch reserved terrain action.");
            float raiseHeight = mode == ToolMode.Raise ? (float)controls.State.RaiseHeight : 0.5f;
            bool success;
            try
            {
                success = LocalTerrainMutation.Apply(center, area, mode, raiseHeight);
            }
            catch (TerrainActionFailedException exception)
            {
                if (transaction.Complete(false, out ActionSettlement rolledBack)
                    && rolledBack.StoneRefund > 0)
                    GiveStone(inventory, rolledBack.StoneRefund, player);
                Debug.LogError("WispShovel: terrain action was rolled back: " + exception);
                return;
            }
            catch (Exception exception)
            {
                Debug.LogError("WispShovel: terrain action had an indeterminate result: " + exception);
                return;
            }
            if (!transaction.Complete(success, out ActionSettlement settlement))
                throw new InvalidOperationException("Duplicate terrain settlement.");
            if (settlement.StoneRefund > 0) GiveStone(inventory, settlement.StoneRefund, player);
            // Durability and rewards apply only on success. Refunds were settled before this
            // check.
            if (!success) return;
            tool.m_durability = Mathf.Max(0f, tool.m_durability - settlement.DurabilityCost);
            if (settlement.StoneReward > 0) GiveStone(inventory, settlement.StoneReward, player);
            player.FaceLookDirection();
            player.GetZAnim().SetTrigger(tool.m_shared.m_attack.m_attackAnimation);
        }

        /// <summary>
        /// Checks the removal by counting, and on a partial removal gives back what was taken so
        /// that no stone is lost.
        /// </summary>
        private bool ReserveStone(Inventory inventory, int amount, Player player)
        {
            int before = inventory.CountItems(stoneName, -1, false);
            if (before < amount) return false;
            inventory.RemoveItem(stoneName, amount, -1, false);
            int removed = before - inventory.CountItems(stoneName, -1, false);
            if (removed == amount) return true;
            if (removed > 0) GiveStone(inventory, removed, player);
            return false;
        }

        private void GiveStone(Inventory inventory, int amount, Player player)
        {
            if (!stonePrefab || stoneTemplate == null)
                throw new InvalidOperationException("Stone resource is unavailable.");
            int remaining = amount, stackSize = Math.Max(1, stoneTemplate.m_shared.m_maxStackSize);
            while (remaining > 0)
            {
                // Adds one stack at a time. Whatever the inventory did not take is dropped just
                // above the player.
                int addition = Math.Min(remaining, stackSize);
                int before = inventory.CountItems(stoneName, -1, false);
                inventory.AddItem(stonePrefab, addition);
                int credited = Math.Max(0, Math.Min(addition,
                    inventory.CountItems(stoneName, -1, false) - before));
                if (credited < addition)
                    ItemDrop.DropItem(stoneTemplate, addition - credited,
                        player.transform.position + Vector3.up, Quaternion.identity);
                remaining -= addition;
            }
        }
    }
}
