/*
 * Turns an attack press with the shovel into a terrain request and settles the stone and
 * durability it costs once the server answers. Before sending, it checks the cooldown, tool
 * durability, stamina, no-build and ward protection, and stone count. Then it reserves the stone
 * and stores a PendingTerrainSettlement in the tool's custom data. It saves the character before
 * the request goes out. OnResponse and a five-second QueryPending pass read those records back
 * from the inventory. They refund reserved stone when nothing changed, or drop dug stone and
 * charge durability when the terrain changed. The item record, not this component, holds the state
 * between calls, so a settlement interrupted by a failure or a reload can resume.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using WispShovel.Core;
using Object = UnityEngine.Object;

namespace WispShovel.Valheim
{
    internal sealed class NetworkActions : MonoBehaviour
    {
        private ShovelControls controls;
        private AreaPreview preview;
        private ShovelConfig config;
        private TerrainNetwork network;
        private GameObject stonePrefab;
        private string stoneName = "";
        /// <summary>
        /// Action cooldown in scaled game time. nextQuery below uses unscaled time.
        /// </summary>
        private float nextAction;
        private float nextQuery;
        /// <summary>
        /// Reads Humanoid's private m_rightItem through reflection to get the equipped tool.
        /// </summary>
        private static readonly FieldInfo RightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        private const float ActionDelay = 0.4f;

        private static float BuildStamina(Player player, ItemDrop.ItemData item)
        {
            // Base attack stamina scaled by the home-item modifier, then adjusted by status
            // effects and clamped at 0. For example, 10 with a modifier of -0.2 gives 8 before
            // status effects.
            float stamina = item.m_shared.m_attack.m_attackStamina * (1f + player.GetEquipmentHomeItemModifier());
            player.GetSEMan().ModifyHomeItemStaminaUsage(stamina, ref stamina, true);
            return Mathf.Max(0f, stamina);
        }

        internal void Initialize(ShovelControls input, AreaPreview areaPreview, ShovelConfig settings, TerrainNetwork channel, GameObject stone)
        {
            // All dependencies are required, and the stone must be a real item, because its shared
            // name is what inventory counts match on.
            if (!input || !areaPreview || !stone || settings == null || channel == null) throw new ArgumentNullException("Missing action dependency.");
            var itemDrop = stone.GetComponent<ItemDrop>();
            if (!itemDrop || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null) throw new InvalidOperationException("Stone prefab is not an item.");
            controls = input;
            preview = areaPreview;
            config = settings;
            network = channel;
            stonePrefab = stone;
            stoneName = itemDrop.m_itemData.m_shared.m_name;
            // Paired with the unsubscribe in OnDestroy.
            network.Response += OnResponse;
        }

        internal bool CanApply(Vector3 center, Area area)
        {
            if (controls == null || config == null || !ZNet.instance || !controls.IsControllable || Time.time < nextAction) return false;
            var player = Player.m_localPlayer;
            if (!player || !stonePrefab) return false;
            var item = RightItem.GetValue(player) as ItemDrop.ItemData;
            // Any item in the inventory that carries a pending record blocks new actions, so only
            // one operation is outstanding at a time.
            if (item == null || item.m_durability <= 0f || HasPending(player.GetInventory())) return false;
            if (!player.HaveStamina(BuildStamina(player, item))) return false;
            // A circle uses its radius. A rectangle uses half its diagonal, so width 6 and length
            // 8 give 5. The value must stay within the 32 that the no-build check accepts.
            float protectionRadius = area.Shape == AreaShape.Circle ? (float)area.Radius : (float)Math.Sqrt(area.Width * area.Width + area.Length * area.Length) / 2f;
            return protectionRadius > 0f && protectionRadius <= 32f && TerrainProtection.OutsideNoBuildLocations(center, protectionRadius) &&
                PrivateArea.CheckAccess(center, protectionRadius, false, true) &&
                player.GetInventory().CountItems(stoneName) >= StoneCost(controls.State.Mode, area, config);
        }

        private static int StoneCost(ToolMode mode, Area area, ShovelConfig settings)
        {
            return mode == ToolMode.Road ? area.PavingStoneCost() : mode == ToolMode.Raise ? settings.RaiseStoneCost.Value : 0;
        }

        private void Update()
        {
            var player = Player.m_localPlayer;
            // Runs before the input checks, so pending records are retried or settled even when
            // the player is not acting.
            if (player && ZNet.instance && network != null && Time.unscaledTime >= nextQuery)
            {
                nextQuery = Time.unscaledTime + 5f;
                QueryPending(player);
            }
            if (controls == null || preview == null || config == null || network == null || !controls.IsControllable || !ZInput.GetButtonDown("Attack"))
                return;
            Vector3 center;
            Area area;
            if (!preview.TryGetTarget(out center, out area))
                return;
            player = Player.m_localPlayer;
            // When the action is refused, only one message is shown, in priority order: pending
            // operation, then stamina, then missing stone.
            if (!CanApply(center, area))
            {
                if (player && HasPending(player.GetInventory()))
                {
                    Message(player, "wispshovel_wait");
                    return;
                }
                if (player)
                {
                    var item = RightItem.GetValue(player) as ItemDrop.ItemData;
                    if (item != null && !player.HaveStamina(BuildStamina(player, item)))
                    {
                        if (Hud.instance) Hud.instance.StaminaBarEmptyFlash();
                        Message(player, "wispshovel_stamina");
                        return;
                    }
                }
                if (player && player.GetInventory().CountItems(stoneName) < StoneCost(controls.State.Mode, area, config)) Message(player, "wispshovel_stone");
                return;
            }

            var tool = (ItemDrop.ItemData)RightItem.GetValue(player);
            ToolMode mode = controls.State.Mode;

            // Without alt-place, leveling takes its height from the ground under the player
            // instead of the previewed point.
            if (mode == ToolMode.Level && !ZInput.GetButton("AltPlace") && !ZInput.GetButton("JoyAltPlace"))
            {
                if (!ZoneSystem.instance) return;
                center.y = ZoneSystem.instance.GetGroundHeight(player.transform.position);
            }
            int stoneCost = StoneCost(mode, area, config);
            // With drops enabled, dig gives nothing half the time, otherwise 1 or 2 stones (the
            // upper bound of Range is exclusive).
            int reward = mode == ToolMode.Dig && config.EnableStoneDrops.Value ? (UnityEngine.Random.value < 0.5f ? 0 : UnityEngine.Random.Range(1, 3)) : 0;
            float durabilityCost = mode == ToolMode.Dig ? ShovelConfig.DigCost : mode == ToolMode.Level ? ShovelConfig.LevelCost : mode == ToolMode.Raise ? ShovelConfig.RaiseCost : ShovelConfig.RoadCost;
            float magnitude = mode == ToolMode.Raise ? (float)controls.State.RaiseHeight : 0.5f;
            Guid id = Guid.NewGuid();
            TerrainRequest request;
            try { request = TerrainRequest.Create(id, player.GetZDOID(), center, new Vector3((float)area.ForwardX, 0f, (float)area.ForwardZ), controls.State, magnitude, config.MaxSize.Value); }
            catch (ArgumentException error) { Debug.LogWarning("WispShovel: invalid area: " + error.Message); return; }
            long world = ZNet.instance.GetWorldUID();
            // A world UID of 0 is rejected, because the settlement record cannot store it.
            if (world == 0) return;
            var inventory = player.GetInventory();
            if (stoneCost > 0)
            {
                // The count is compared before and after removal to confirm exactly stoneCost
                // left. On any other result, the part that did leave is put back and nothing is
                // sent.
                int before = inventory.CountItems(stoneName);
                if (before < stoneCost) return;
                inventory.RemoveItem(stoneName, stoneCost);
                int removed = before - inventory.CountItems(stoneName);
                if (removed != stoneCost)
                {
                    if (removed > 0) inventory.AddItem(stonePrefab, removed);
                    Debug.LogError("WispShovel: could not reserve the exact stone amount; action was not sent.");
                    return;
                }
            }
            var pending = new PendingTerrainSettlement(id, world, mode, stoneCost, reward, durabilityCost, request.Write().GetArray());
            // Written to the tool before saving, so a saved character that lost stone also carries
            // the record needed to refund it.
            pending.Write(tool);
            if (!Checkpoint(player))
            {
                // Settle returns at once for Indeterminate, so the stone stays reserved and the
                // record stays on the tool. QueryPending later resends the stored request bytes.
                pending.Result = TerrainReply.Indeterminate;
                pending.Write(tool);
                Settle(player, tool, pending);
                Message(player, "wispshovel_save_error");
                return;
            }
            if (!network.Send(request))
            {
                pending.Result = TerrainReply.Indeterminate;
                pending.Write(tool);
                Settle(player, tool, pending);
                return;
            }
            // Cooldown, animation, stamina and effects apply only after a successful send.
            // Durability is charged later, in Settle, and only on Changed.
            nextAction = Time.time + ActionDelay;
            player.FaceLookDirection();
            player.GetZAnim().SetTrigger(tool.m_shared.m_attack.m_attackAnimation);
            player.UseStamina(BuildStamina(player, tool));
            EffectList effects = ShovelItemFactory.GetActionEffects(mode);
            if (effects != null) effects.Create(center, Quaternion.identity, null, 1f, -1, player.GetZDOID());
        }

        private static bool HasPending(Inventory inventory)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems()) if (item.m_customData.ContainsKey(PendingTerrainSettlement.Key)) return true;
            return false;
        }

        /// <summary>
        /// Only records for the current world are handled. An id found on more than one item is
        /// skipped. A record with a final result is settled, ending this pass. An unresolved record
        /// has its stored request resent.
        /// </summary>
        private void QueryPending(Player player)
        {
            if (network == null || !ZNet.instance) return;
            var items = player.GetInventory().GetAllItems();
            foreach (ItemDrop.ItemData item in items)
            {
                PendingTerrainSettlement pending;
                if (PendingTerrainSettlement.TryRead(item, out pending) && pending != null && pending.World == ZNet.instance.GetWorldUID())
                {
                    if (CountId(items, pending.Id) != 1) { Debug.LogError("WispShovel: duplicate pending operation on items; settlement suspended."); continue; }
                    if (pending.Result.HasValue && pending.Result.Value != TerrainReply.Indeterminate) { Settle(player, item, pending); return; }
                    network.Retry(pending.RequestBytes, pending.Id, player.GetZDOID());
                }
            }
        }

        private void OnResponse(Guid id, TerrainReply reply)
        {
            var player = Player.m_localPlayer;
            // Indeterminate replies are ignored, leaving the record for QueryPending to retry.
            if (!player || !ZNet.instance || reply == TerrainReply.Indeterminate) return;
            var items = player.GetInventory().GetAllItems();
            // Settles only when exactly one item carries this id, matching the duplicate guard in
            // QueryPending.
            if (CountId(items, id) != 1) return;
            foreach (ItemDrop.ItemData item in items)
            {
                PendingTerrainSettlement pending;
                if (!PendingTerrainSettlement.TryRead(item, out pending) || pending == null || pending.Id != id || pending.World != ZNet.instance.GetWorldUID()) continue;
                if (pending.Result.HasValue && pending.Result.Value != TerrainReply.Indeterminate && pending.Result.Value != reply)
                {
                    Debug.LogError("WispShovel: conflicting settlement results; settlement suspended.");
                    return;
                }
                // The reply is stored on the item before settling, so an interrupted settlement
                // resumes from the recorded result.
                pending.Result = reply;
                pending.Write(item);
                Settle(player, item, pending);
                return;
            }
        }

        private static int CountId(System.Collections.Generic.List<ItemDrop.ItemData> items, Guid id)
        {
            int count = 0;
            foreach (ItemDrop.ItemData item in items)
            {
                PendingTerrainSettlement pending;
                if (PendingTerrainSettlement.TryRead(item, out pending) && pending != null && pending.Id == id) ++count;
            }
            return count;
        }

        private void Settle(Player player, ItemDrop.ItemData item, PendingTerrainSettlement pending)
        {
            // Changed pays out StoneReward and only applies to a dig. Any other final reply
            // refunds ReservedStone.
            if (!stonePrefab || !pending.Result.HasValue || pending.Result.Value == TerrainReply.Indeterminate) return;
            bool changed = pending.Result == TerrainReply.Changed;
            int amount = changed ? pending.StoneReward : pending.ReservedStone;
            var inventory = player.GetInventory();
            var stone = stonePrefab.GetComponent<ItemDrop>().m_itemData.Clone();
            stone.m_dropPrefab = stonePrefab;
            stone.m_worldLevel = (byte)Game.m_worldLevel;
            int maximum = Math.Max(1, stone.m_shared.m_maxStackSize);

            if (changed && amount > 0)
            {
                TerrainRequest request;
                // The stored request is parsed again to find where the dig happened. If it fails
                // to parse or does not match this dig, the record is left pending.
                if (!TerrainRequest.TryRead(new ZPackage(pending.RequestBytes), 100f, out request) || request == null || request.Id != pending.Id || request.Mode != ToolMode.Dig)
                {
                    Debug.LogError("WispShovel: cannot restore the dig location; stone settlement is pending.");
                    return;
                }
                Vector3 spawn = request.Center;
                float groundHeight;
                if (!Heightmap.GetHeight(spawn, out groundHeight)) return;
                spawn.y = groundHeight + 0.5f;
                // Drops in stacks of at most the maximum stack size. Each stack is recorded and
                // written at once, so a retry after a failed drop never repeats one.
                while (amount > 0)
                {
                    int size = Math.Min(amount, maximum);
                    if (!ItemDrop.DropItem(stone, size, spawn, Quaternion.identity))
                    {
                        Debug.LogError("WispShovel: could not spawn stone; settlement is pending.");
                        return;
                    }
                    pending.RecordStoneDelivered(size, true);
                    pending.Write(item);
                    amount -= size;
                }
            }
            else if (amount > 0)
            {
                while (amount > 0)
                {
                    int size = Math.Min(amount, maximum);
                    // Binary search for the largest count the inventory accepts. For size 7 with
                    // room for 4: candidate 4 fits, 6 fails, 5 fails, so fit is 4.
                    int lower = 0, upper = Math.Min(size, maximum), fit = 0;
                    while (lower <= upper)
                    {
                        int candidate = lower + (upper - lower + 1) / 2;
                        if (inventory.CanAddItem(stone, candidate)) { fit = candidate; lower = candidate + 1; }
                        else upper = candidate - 1;
                    }
                    // With no room at all, the record is saved and kept, and the player is asked
                    // to make room. A later pass continues the refund.
                    if (fit == 0)
                    {
                        pending.Write(item);
                        Checkpoint(player);
                        Message(player, "wispshovel_make_room");
                        return;
                    }
                    int before = inventory.CountItems(stoneName);
                    inventory.AddItem(stonePrefab, fit);
                    // The amount delivered is measured from the change in count, not assumed. Only
                    // that amount is deducted, so a short add is retried later.
                    int delivered = Math.Max(0, Math.Min(fit, inventory.CountItems(stoneName) - before));
                    pending.RecordStoneDelivered(delivered, changed);
                    pending.Write(item);
                    amount -= delivered;
                    if (delivered != fit) { Checkpoint(player); Debug.LogError("WispShovel: incomplete stone settlement; will retry."); return; }
                }
            }
            // DurabilityApplied stops a second pass from charging the tool twice.
            if (changed && !pending.DurabilityApplied)
            {
                item.m_durability = Mathf.Max(0f, item.m_durability - pending.DurabilityCost);
                pending.DurabilityApplied = true;
            }
            item.m_customData.Remove(PendingTerrainSettlement.Key);
            // If the save fails, the record is written back with zero amounts left and durability
            // marked applied. A later pass then only removes it.
            if (!Checkpoint(player))
            {
                pending.Write(item);
            }
        }

        /// <summary>
        /// Copies the player into the profile and writes it. Returns false when the profile or the
        /// game instance is missing, when a save-system session flag is set, or when saving throws.
        /// </summary>
        private bool Checkpoint(Player player)
        {
            if (config == null)
                return false;
            if (!player || !Game.instance || SaveSystem.HasSessionFlag((SaveSystemSessionFlags)1))
                return false;
            try
            {
                PlayerProfile profile = Game.instance.GetPlayerProfile();
                if (profile == null)
                    return false;
                profile.SavePlayerData(player);
                return profile.Save();
            }
            catch (Exception error)
            {
                Debug.LogError("WispShovel: character checkpoint failed: " + error);
                return false;
            }
        }

        private static void Message(Player player, string key) { player.Message(MessageHud.MessageType.Center, TranslationFiles.Text(key)); }
        private void OnDestroy() { if (network != null) network.Response -= OnResponse; }
    }
}
