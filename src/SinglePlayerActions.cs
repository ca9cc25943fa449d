/*
 * Runs a left-click terrain action with the shovel in single-player games. Initialize must run
 * first with the controls, area preview, config and stone item prefab. Update then reads the
 * attack press, asks the preview for a target, checks it with CanApply, reserves the stone cost
 * through a TerrainActionTransaction and applies LocalTerrainMutation. The settlement decides
 * refunds and rewards, and GiveStone pays them into the inventory as stacks or drops what does not
 * fit at the player.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using WispShovel.Core;
using Object = UnityEngine.Object;

namespace WispShovel.Valheim
{
    sealed class SinglePlayerActions: MonoBehaviour
    {
        /// <summary>
        /// Reflection handle for Humanoid's private m_rightItem, read as the tool being used.
        /// </summary>
        private static readonly FieldInfo RightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        private ShovelControls controls;
        private string stoneName = "";
        private AreaPreview preview;
        private ShovelConfig config;
        private GameObject stonePrefab;
        /// <summary>
        /// Cloned item data whose drop prefab is set to the stone prefab; it is used to drop stone
        /// that does not fit in the inventory.
        /// </summary>
        private ItemDrop.ItemData stoneTemplate;

        /// <summary>
        /// Any missing Unity dependency or null settings throws, and a stone prefab without
        /// ItemDrop data is rejected. The stone's shared name becomes the key for every count,
        /// removal and add.
        /// </summary>
        internal void Initialize(ShovelControls input, AreaPreview areaPreview, ShovelConfig settings, GameObject stone)
        {
            if (!input || !areaPreview || !stone) throw new ArgumentNullException("A required action dependency is missing.");
            controls = input;
            preview = areaPreview;
            config = settings ?? throw new ArgumentNullException("settings");
            stonePrefab = stone;
            var stoneItem = stone.GetComponent<ItemDrop>();
            if (!stoneItem || stoneItem.m_itemData?.m_shared == null) throw new InvalidOperationException("Stone prefab is not an item.");
            stoneTemplate = stoneItem.m_itemData.Clone();
            stoneTemplate.m_dropPrefab = stone;
            stoneName = stoneTemplate.m_shared.m_name;
        }

        internal bool CanApply(Vector3 center, Area area)
        {
            if (controls == null || config == null || !ZNet.instance || !ZNet.IsSinglePlayer || !controls.IsControllable) return false;
            var player = Player.m_localPlayer;
            var item = RightItem.GetValue(player) as ItemDrop.ItemData;
            if (item == null || item.m_durability <= 0f) return false;
            // A rectangle is covered by its circumscribed circle: width 6 and length 8 give a
            // diagonal of 10 and a radius of 5. A radius of zero or above 32, a no-build location,
            // or a private area the player cannot access all refuse the action.
            float overlapRadius = area.Shape == AreaShape.Circle ? (float)area.Radius : (float)Math.Sqrt(area.Width * area.Width + area.Length * area.Length) / 2f;
            if (overlapRadius <= 0f || overlapRadius > 32f || !TerrainProtection.OutsideNoBuildLocations(center, overlapRadius) || !PrivateArea.CheckAccess(center, overlapRadius, false, true)) return false;
            // Only Raise consumes stone, so other modes pass without an inventory check.
            return controls.State.Mode != ToolMode.Raise || player.GetInventory().CountItems(stoneName, -1, false) >= config.RaiseStoneCost.Value;
        }

        private void Update()
        {
            if (controls == null || preview == null || config == null || !controls.IsControllable || !ZInput.GetButtonDown("Attack")) return;
            if (!preview.TryGetTarget(out var center, out var area)) return;
            var player = Player.m_localPlayer;
            if (!CanApply(center, area))
            {
                // Of the refusal reasons, only a stone shortage in Raise mode is reported to the
                // player, in Russian or English depending on the selected language.
                if (ZNet.IsSinglePlayer && controls.State.Mode == ToolMode.Raise && player.GetInventory().CountItems(stoneName, -1, false) < config.RaiseStoneCost.Value)
                {
                    player.Message(MessageHud.MessageType.Center, Localization.instance.GetSelectedLanguage() == "Russian" ? "Недостаточно камня" : "Not enough stone");
                }
                return;
            }
            var tool = (ItemDrop.ItemData)RightItem.GetValue(player);
            var mode = controls.State.Mode;

            float durability = 1f;
            // With drops enabled there is a half chance of no stone. Otherwise Random.Range with
            // integer bounds 1 and 3 yields 1 or 2.
            int stoneReward = config.EnableStoneDrops.Value ? UnityEngine.Random.value < 0.5f ? 0 : UnityEngine.Random.Range(1, 3) : 0;
            var transaction = new TerrainActionTransaction(Guid.NewGuid(), mode, config.RaiseStoneCost.Value, stoneReward, durability);
            var inventory = player.GetInventory();
            // Reserving removes the stone before the terrain changes, and a failed reservation
            // ends the click with nothing changed.
            if (!transaction.TryReserve(amount => ReserveStone(inventory, amount, player))) return;
            if (!transaction.MarkDispatched()) throw new InvalidOperationException("Could not dispatch reserved terrain action.");

            // Raise uses the height chosen in the controls, and every other mode passes 0.5.
            float targetHeight = mode == ToolMode.Raise ? (float)controls.State.RaiseHeight : 0.5f;
            bool complete;
            ActionSettlement settlement;
            try
            {
                complete = LocalTerrainMutation.Apply(center, area, mode, targetHeight);
            }
            catch (TerrainActionFailedException exception)
            {
                // The action did not complete, so only the reserved stone is returned.
                // This catch must precede the broader one; TerrainActionFailedException
                // is an Exception.
                if (transaction.Complete(false, out settlement) && settlement.StoneRefund > 0)
                {
                    GiveStone(inventory, settlement.StoneRefund, player);
                }
                Debug.LogError("WispShovel: terrain action was rolled back: " + exception);
                return;
            }
            catch (Exception exception)
            {
                // Any other exception leaves the transaction dispatched with no settlement, and no
                // stone is returned.
                Debug.LogError("WispShovel: terrain action had an indeterminate result: " + exception);
                return;
            }
            // Each transaction settles once, and a second settlement is treated as an error.
            // Refunds are paid even when the mutation reports it is incomplete, while durability
            // loss, reward and animation follow only a complete one.
            if (!transaction.Complete(complete, out settlement)) throw new InvalidOperationException("Duplicate terrain settlement.");
            if (settlement.StoneRefund > 0) GiveStone(inventory, settlement.StoneRefund, player);
            if (!complete) return;

            // Durability is clamped at zero.
            tool.m_durability = Mathf.Max(0f, tool.m_durability - settlement.DurabilityCost);
            if (settlement.StoneReward > 0) GiveStone(inventory, settlement.StoneReward, player);
            player.FaceLookDirection();
            player.GetZAnim().SetTrigger(tool.m_shared.m_attack.m_attackAnimation);
        }

        private bool ReserveStone(Inventory inventory, int amount, Player player)
        {
            // Remove the stone by name, then check how many were actually removed
            // and give back any partial removal.
            int before = inventory.CountItems(stoneName, -1, false);
            // For example, with 10 stones and a cost of 5, five are removed and the reservation
            // succeeds. If only 3 disappear, those 3 are given back and it fails.
            if (before < amount) return false;
            inventory.RemoveItem(stoneName, amount, -1, false);
            int removed = before - inventory.CountItems(stoneName, -1, false);
            if (removed == amount) return true;
            if (removed > 0) GiveStone(inventory, removed, player);
            return false;
        }

        private void GiveStone(Inventory inventory, int amount, Player player)
        {
            if (!stonePrefab || stoneTemplate == null) throw new InvalidOperationException("Stone resource is unavailable.");
            int remaining = amount;
            // At least 1, so a zero stack size cannot stall the loop. For example, 120 stones with
            // stacks of 50 are added as 50, 50 and 20.
            int stackSize = Math.Max(1, stoneTemplate.m_shared.m_maxStackSize);
            while (remaining > 0)
            {
                int requested = Math.Min(remaining, stackSize);
                int beforeAdd = inventory.CountItems(stoneName, -1, false);
                inventory.AddItem(stonePrefab, requested);
                // Verify the observed increase and drop only the part that was not added.
                int added = Math.Max(0, Math.Min(requested, inventory.CountItems(stoneName, -1, false) - beforeAdd));
                // Any part the inventory did not take is dropped one unit above the player.
                if (added < requested) ItemDrop.DropItem(stoneTemplate, requested - added, player.transform.position + Vector3.up, Quaternion.identity);
                remaining -= requested;
            }
        }
    }
}
