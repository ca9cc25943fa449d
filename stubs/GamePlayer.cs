// Stand-in for the game's character, item, crafting, HUD and input types (global namespace): plain working
// replacement written from the plug-in's calls. Methods the plug-in patches with Harmony are NoInlining.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public float m_maxStamina = 100f;
    public float m_stamina = 100f;
    public float m_staminaRegen = 6f;        // per second, once the delay after the last use has passed
    public float m_staminaRegenDelay = 1f;
    public bool m_teleporting;
    [NonSerialized] private SEMan m_seman;
    [NonSerialized] private float m_lastStaminaUse = float.MinValue;
    [NonSerialized] private float m_lastRegen = -1f;

    protected virtual void Awake() => m_seman = new SEMan();
    public bool IsDead() => m_health <= 0f;
    public bool IsTeleporting() => m_teleporting;
    public SEMan GetSEMan() => m_seman ??= new SEMan();
    public ZSyncAnimation GetZAnim() => GetComponent<ZSyncAnimation>();
    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public void UseStamina(float amount)
    {
        if (amount <= 0f) return;
        m_stamina = Math.Max(0f, m_stamina - amount);
        m_lastStaminaUse = Time.time;
    }

    // Regenerates stamina by the real time passed since the last call.
    protected void UpdateStamina()
    {
        float now = Time.time;
        float dt = m_lastRegen < 0f ? 0f : now - m_lastRegen;
        m_lastRegen = now;
        if (now - m_lastStaminaUse >= m_staminaRegenDelay) m_stamina = Math.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
    }

    // The character's id is the id of the ZDO behind its network view; none without one.
    public ZDOID GetZDOID() => ZNetView.ZdoOf(this)?.m_uid ?? default(ZDOID);
}

public class Humanoid : Character
{
    public int m_inventoryWidth = 8, m_inventoryHeight = 4;
    [NonSerialized] protected Inventory m_inventory;
    [NonSerialized] private ItemDrop.ItemData m_rightItem;

    protected override void Awake() { base.Awake(); m_inventory = new Inventory(m_inventoryWidth, m_inventoryHeight); }
    public Inventory GetInventory() => m_inventory ??= new Inventory(m_inventoryWidth, m_inventoryHeight);

    // Every equipped item goes to the right hand; equipping replaces what was there.
    public virtual bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !GetInventory().ContainsItem(item)) return false;
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        item.m_equipped = true;
        return true;
    }

    protected ItemDrop.ItemData RightItem => m_rightItem;

    // Starts the right-hand item's attack: needs the item's attack stamina, spends it and fires its animation.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var attack = m_rightItem?.m_shared?.m_attack;
        if (attack == null || IsDead() || !HaveStamina(attack.m_attackStamina)) return false;
        UseStamina(attack.m_attackStamina);
        var anim = GetZAnim();
        if (anim && !string.IsNullOrEmpty(attack.m_attackAnimation)) anim.SetTrigger(attack.m_attackAnimation);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_maxPlaceDistance = 8f;
    public float m_eyeHeight = 1.6f;
    public bool m_noPlacementCost;
    [NonSerialized] public int m_placeRotation;
    [NonSerialized] private Vector3 m_lookDir = Vector3.forward;
    [NonSerialized] private GameObject m_placementGhost;
    // Every layer is a placement layer in the stand-in; callers filter hits by component.
    [NonSerialized] private int m_placeRayMask = -1;
    [NonSerialized] private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    [NonSerialized] private float m_lastUpdate = -1f;

    protected override void Awake()
    {
        base.Awake();
        GetInventory().m_onChanged += LearnInventory;
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    protected virtual void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    private void Update()
    {
        if (m_localPlayer != this) return;
        UpdateStamina();
        float dt = m_lastUpdate < 0f ? 0f : Time.time - m_lastUpdate;
        m_lastUpdate = Time.time;
        if (IsDead()) return;
        if (GetBuildTool() != null) UpdatePlacement(true, dt);
        // The attack button places the ghost's piece when there is a ghost (placing is not stood in),
        // and otherwise attacks with the right-hand item.
        if (ZInput.GetButtonDown("Attack") && !m_placementGhost) StartAttack(null, false);
    }

    // Materials become known once they have been in the inventory.
    private void LearnInventory() { foreach (var item in GetInventory().GetAllItems()) AddKnownItem(item); }
    public void AddKnownItem(ItemDrop.ItemData item) { if (item?.m_shared != null) m_knownMaterial.Add(item.m_shared.m_name); }
    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);

    public long GetPlayerID() => ZNetView.ZdoOf(this)?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;

    // The character as the profile keeps it: position, then the inventory (equipped items re-equipped).
    public void Save(ZPackage pkg) { pkg.Write(transform.position); GetInventory().Save(pkg); }
    public void Load(ZPackage pkg)
    {
        transform.position = pkg.ReadVector3();
        ZNetView.ZdoOf(this)?.SetPosition(transform.position);
        GetInventory().Load(pkg);
        foreach (var item in GetInventory().GetAllItems().ToArray()) if (item.m_equipped) { item.m_equipped = false; EquipItem(item); }
    }

    public void SetLookDir(Vector3 dir) => m_lookDir = dir;
    public Vector3 GetLookDir() => m_lookDir;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * m_eyeHeight;
    public void FaceLookDirection()
    {
        if (m_lookDir.x == 0f && m_lookDir.z == 0f) return;
        transform.rotation = Quaternion.Euler(0f, (float)(Math.Atan2(m_lookDir.x, m_lookDir.z) * 180.0 / Math.PI), 0f);
    }

    // Sum of the equipped items' home-item stamina modifiers.
    public float GetEquipmentHomeItemModifier()
    {
        float sum = 0f;
        foreach (var item in GetInventory().GetAllItems()) if (item.m_equipped && item.m_shared != null) sum += item.m_shared.m_homeItemsStaminaModifier;
        return sum;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public PieceTable GetBuildTool() => RightItem?.m_shared?.m_buildPieces;

    public override bool EquipItem(ItemDrop.ItemData item)
    {
        if (!base.EquipItem(item)) return false;
        var tool = GetBuildTool();
        if (tool) { tool.UpdateAvailable(m_knownMaterial, this, false, m_noPlacementCost); SetupPlacementGhost(); }
        return true;
    }

    // A recipe is available once its item is set, it is enabled and at least one of its materials is known.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available ??= new List<Recipe>();
        available.Clear();
        if (!ObjectDB.instance) return;
        foreach (var recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || !recipe.m_enabled || !recipe.m_item) continue;
            foreach (var req in recipe.m_resources)
                if (req?.m_resItem && IsKnownMaterial(req.m_resItem.m_itemData.m_shared.m_name)) { available.Add(recipe); break; }
        }
    }

    public bool HaveRequirements(Piece.Requirement[] resources, int qualityLevel)
    {
        foreach (var req in resources)
        {
            if (!req.m_resItem) continue;
            int amount = req.GetAmount(qualityLevel);
            if (amount > 0 && GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) < amount) return false;
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] resources, int qualityLevel)
    {
        foreach (var req in resources)
            if (req.m_resItem && req.GetAmount(qualityLevel) > 0) GetInventory().RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel));
    }

    // Build-mode update: menu input, the ghost, and wheel rotation. Placing pieces is not stood in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (GetBuildTool() == null) return;
        if (takeInput)
        {
            UpdateBuildGuiInput();
            float wheel = ZInput.GetMouseScrollWheel();
            if (wheel != 0f) m_placeRotation += Math.Sign(wheel);
        }
        if (!m_placementGhost) SetupPlacementGhost();
    }

    // The ghost is a bare marker object named after the selected piece, not a copy of its prefab.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPlacementGhost()
    {
        if (m_placementGhost) Destroy(m_placementGhost);
        m_placementGhost = null;
        var piece = GetBuildTool()?.GetSelectedPiece();
        if (piece) m_placementGhost = new GameObject(piece.gameObject.name + " (ghost)");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSelectedPiece(Vector2Int p)
    {
        var tool = GetBuildTool();
        if (tool == null) return;
        tool.SetSelected(p);
        SetupPlacementGhost();
    }

    private void UpdateBuildGuiInput()
    {
        var tool = GetBuildTool();
        if (tool == null) return;
        tool.UpdateAvailable(m_knownMaterial, this, false, m_noPlacementCost);
        if (ZInput.GetButtonDown("BuildMenu") && Hud.instance) Hud.instance.TogglePieceSelection();
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // Spawns the item's drop prefab in the world at the point (networked when it has a ZNetView),
    // holding a copy of the item with the given stack.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || !item.m_dropPrefab || amount <= 0) return null;
        GameObject copy = ZNetScene.instance ? ZNetScene.instance.CreateObject(item.m_dropPrefab, position, rotation) : Instantiate(item.m_dropPrefab, position, rotation);
        copy.name = item.m_dropPrefab.name;
        var drop = copy.GetComponent<ItemDrop>();
        if (!drop) { Destroy(copy); return null; }
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        copy.SetActive(true);
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        // Shares m_shared like every copy of an item does; the custom data is its own.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public enum AnimationState { Unarmed, TwoHanded }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public AnimationState m_animationState;
            public Attack m_attack = new Attack();
            public bool m_useDurability;
            public bool m_destroyBroken = true;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public StatusEffect m_equipStatusEffect;
            public float m_homeItemsStaminaModifier;
            public PieceTable m_buildPieces;
        }
    }
}

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public float m_attackStamina = 20f;
}

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        /// <summary>
        /// The game's struct also carries lightning, poison and spirit damage, which neither these
        /// fields nor GetTotalDamage include.
        /// </summary>
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost;
    }
}

public class StatusEffect
{
    public float m_homeItemStaminaModifier;   // fraction of the base cost added to home-item stamina use
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public void AddStatusEffect(StatusEffect effect) { if (effect != null && !m_statusEffects.Contains(effect)) m_statusEffects.Add(effect); }
    public void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (var effect in m_statusEffects) staminaUse += baseStaminaUse * effect.m_homeItemStaminaModifier;
        if (minZero && staminaUse < 0f) staminaUse = 0f;
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    // The stand-in has no animator: fired triggers are recorded in order for the host to show.
    [NonSerialized] public readonly List<string> m_triggers = new List<string>();
    public void SetTrigger(string name) => m_triggers.Add(name);
}

// A grid of one item stack per slot.
public class Inventory
{
    public int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(int w, int h) { m_width = w; m_height = h; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    private void Changed() => m_onChanged?.Invoke();

    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel) =>
        item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (var item in m_inventory) if (Matches(item, name, quality, matchWorldLevel)) count += item.m_stack;
        return count;
    }

    // Takes from the smallest stacks first; removes emptied stacks.
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        var stacks = m_inventory.FindAll(i => Matches(i, name, itemQuality, worldLevelBased));
        stacks.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (var item in stacks)
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    private static bool Stackable(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel && a.m_shared.m_maxStackSize > 1;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        int amount = stack < 0 ? item.m_stack : stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        foreach (var other in m_inventory) if (Stackable(other, item)) room += Math.Max(0, max - other.m_stack);
        return amount <= room;
    }

    // Tops up matching stacks, then fills empty slots; all or nothing.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0 || !CanAddItem(item)) return false;
        int remaining = item.m_stack, max = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (var other in m_inventory)
        {
            if (remaining == 0) break;
            if (!Stackable(other, item)) continue;
            int put = Math.Min(remaining, max - other.m_stack);
            if (put > 0) { other.m_stack += put; remaining -= put; }
        }
        bool first = true;
        while (remaining > 0)
        {
            var slot = first && remaining <= max ? item : item.Clone();
            first = false;
            slot.m_stack = Math.Min(remaining, max);
            slot.m_equipped = false;
            m_inventory.Add(slot);
            remaining -= slot.m_stack;
        }
        Changed();
        return true;
    }

    // Each stack by its prefab name with quality, durability, variant, world level, equipped flag and custom data.
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : ""); pkg.Write(item.m_stack); pkg.Write(item.m_quality); pkg.Write(item.m_durability);
            pkg.Write(item.m_variant); pkg.Write(item.m_worldLevel); pkg.Write(item.m_equipped); pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }
    // Items whose prefab is no longer known are dropped, as the game does.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(pkg.ReadString()) : null;
            var item = prefab ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            item.m_dropPrefab = prefab; item.m_stack = pkg.ReadInt(); item.m_quality = pkg.ReadInt(); item.m_durability = pkg.ReadSingle();
            item.m_variant = pkg.ReadInt(); item.m_worldLevel = pkg.ReadInt(); item.m_equipped = pkg.ReadBool();
            for (int c = pkg.ReadInt(); c > 0; c--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (prefab) m_inventory.Add(item);
        }
        Changed();
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop || amount <= 0) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_worldLevel = Game.m_worldLevel;
        return AddItem(item) ? item : null;
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public EffectList m_placeEffect = new EffectList();
    public long m_creator;

    // A networked piece keeps its creator in its ZDO.
    public long GetCreator() => ZNetView.ZdoOf(this)?.GetLong(ZDOVars.s_creator, 0L) ?? m_creator;
    public void SetCreator(long uid) { m_creator = uid; ZNetView.ZdoOf(this)?.Set(ZDOVars.s_creator, uid); }

    /// <summary>
    /// Only Misc is declared here; the game's category enum has more members.
    /// </summary>
    public enum PieceCategory { Misc }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        /// <summary>
        /// GetAmount charges this flat for every upgrade level, whereas the game multiplies it by
        /// the quality level minus one. With m_amountPerLevel 2, quality 3 costs 2 here but 4 in
        /// the game.
        /// </summary>
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        // First level costs m_amount; each upgrade level costs m_amountPerLevel.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : m_amountPerLevel;
    }
}

// Pieces are selected in a grid of Columns per row over the currently available pieces.
public class PieceTable : MonoBehaviour
{
    public const int Columns = 10;
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_hideAdvancedMenu;
    public bool m_canRemovePieces = true;
    [NonSerialized] private readonly List<Piece> m_availablePieces = new List<Piece>();
    [NonSerialized] private int m_selectedIndex;

    // A piece is available when placement is free or all its materials are known; hiding unavailable
    // pieces also asks the player to hold the first-level cost.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownMaterials, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        foreach (var prefab in m_pieces)
        {
            var piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (!piece) continue;
            bool known = true;
            foreach (var req in piece.m_resources)
                if (req.m_resItem && (knownMaterials == null || !knownMaterials.Contains(req.m_resItem.m_itemData.m_shared.m_name))) known = false;
            if (!noPlacementCost && !known) continue;
            if (hideUnavailable && !noPlacementCost && (!player || !player.HaveRequirements(piece.m_resources, 1))) continue;
            m_availablePieces.Add(piece);
        }
    }

    public List<Piece> GetAvailablePieces() => m_availablePieces;
    public void SetSelected(Vector2Int p) => m_selectedIndex = p.y * Columns + p.x;
    public Piece GetSelectedPiece() => m_selectedIndex >= 0 && m_selectedIndex < m_availablePieces.Count ? m_availablePieces[m_selectedIndex] : null;
}

public class Recipe
{
    public string name = "";
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_all = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 20f;
    private void Awake() => s_all.Add(this);
    private void OnDestroy() => s_all.Remove(this);
    public static bool HaveStationInRange(string name, Vector3 point) =>
        s_all.Exists(s => s && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    protected virtual void Awake() => instance = this;
    protected virtual void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) => m_items.Find(p => p && p.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.Find(p => p && p.name.GetStableHashCode() == hash);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_buildHud;
    public TMP_Text m_pieceDescription;
    [NonSerialized] public bool m_pieceSelectionVisible;
    [NonSerialized] public float m_staminaFlashTime = -1f;
    [NonSerialized] public int m_staminaFlashCount;

    protected virtual void Awake() => instance = this;
    protected virtual void OnDestroy() { if (instance == this) instance = null; }
    // The build HUD shows while the local player holds a build tool.
    private void Update()
    {
        var player = Player.m_localPlayer;
        bool build = player && player.GetBuildTool() != null;
        if (m_buildHud && m_buildHud.activeInHierarchy != build) m_buildHud.SetActive(build);
        if (!build) m_pieceSelectionVisible = false;
    }

    public static bool IsPieceSelectionVisible() => instance && instance.m_buildHud && instance.m_buildHud.activeInHierarchy && instance.m_pieceSelectionVisible;
    public void TogglePieceSelection() => m_pieceSelectionVisible = !m_pieceSelectionVisible;
    public void StaminaBarEmptyFlash() { m_staminaFlashTime = Time.time; m_staminaFlashCount++; }
}

public class MessageHud : MonoBehaviour
{
    /// <summary>
    /// Only Center is declared here; the game's enum also has TopLeft as 1.
    /// </summary>
    public enum MessageType { Center = 2 }
    public static MessageHud instance;
    // Shown messages, oldest first, localized as the player would read them.
    [NonSerialized] public readonly List<KeyValuePair<MessageType, string>> m_messages = new List<KeyValuePair<MessageType, string>>();
    protected virtual void Awake() => instance = this;
    protected virtual void OnDestroy() { if (instance == this) instance = null; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        if (Localization.instance != null) text = Localization.instance.Localize(text);
        if (amount > 1) text += " x" + amount;
        m_messages.Add(new KeyValuePair<MessageType, string>(type, text));
    }
}

// Reads the host's input feed: the host sets held buttons/keys and the wheel with the setters below and
// calls EndFrame() after every frame, which ends this frame's presses and wheel turn.
public static class ZInput
{
    private static readonly HashSet<string> s_held = new HashSet<string>(), s_down = new HashSet<string>();
    private static readonly HashSet<KeyCode> s_keys = new HashSet<KeyCode>(), s_keysDown = new HashSet<KeyCode>();
    private static float s_scroll;

    public static void SetButton(string name, bool held)
    {
        if (held && s_held.Add(name)) s_down.Add(name);
        else if (!held) s_held.Remove(name);
    }
    public static void SetKey(KeyCode key, bool held)
    {
        if (held && s_keys.Add(key)) s_keysDown.Add(key);
        else if (!held) s_keys.Remove(key);
    }
    public static void SetScroll(float delta) => s_scroll = delta;
    public static void EndFrame() { s_down.Clear(); s_keysDown.Clear(); s_scroll = 0f; }
    public static void Reset() { EndFrame(); s_held.Clear(); s_keys.Clear(); }

    public static bool GetButtonDown(string name) => s_down.Contains(name);
    public static bool GetButton(string name) => s_held.Contains(name);
    public static bool GetKey(KeyCode key) => s_keys.Contains(key);
    public static bool GetKeyDown(KeyCode key) => s_keysDown.Contains(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => s_scroll;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    // The wheel zooms the camera (a distance kept for the host to show; the view stays at the eyes).
    public float m_distance = 4f, m_minDistance = 1f, m_maxDistance = 8f;
    private void Update() { float wheel = ZInput.GetMouseScrollWheel(); if (wheel != 0f) m_distance = Math.Clamp(m_distance - wheel, m_minDistance, m_maxDistance); }
    protected virtual void Awake() => instance = this;
    protected virtual void OnDestroy() { if (instance == this) instance = null; }
}

// Word table of the selected language; Localize replaces each `$token` that has a word.
public class Localization
{
    public static Localization instance { get; private set; }
    public static event Action OnLanguageChange;
    private static readonly Regex Token = new Regex(@"\$([A-Za-z0-9_]+)");
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    private string m_language;

    public Localization(string language) => m_language = language ?? "English";
    // Raises OnLanguageChange so word providers can fill the new table.
    public static Localization Initialize(string language)
    {
        instance = new Localization(language);
        OnLanguageChange?.Invoke();
        return instance;
    }
    public static void Shutdown() => instance = null;

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language)
    {
        if (language == m_language) return;
        m_language = language;
        m_words.Clear();
        OnLanguageChange?.Invoke();
    }
    public void AddWord(string key, string text) => m_words[key.TrimStart('$')] = text;
    public string Localize(string text) =>
        string.IsNullOrEmpty(text) ? text : Token.Replace(text, m => m_words.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}

public class Demister : MonoBehaviour { }

public class ItemStand : MonoBehaviour
{
    public Transform m_displayPoint;
    [NonSerialized] private GameObject m_visualItem;
    [NonSerialized] private int m_visualHash, m_visualVariant;

    public void SetItem(ItemDrop.ItemData item)
    {
        SetVisualItem(item != null && item.m_dropPrefab ? item.m_dropPrefab.name.GetStableHashCode() : 0, item?.m_variant ?? 0);
    }

    // Shows a copy of the item prefab's "attach" object at the display point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetVisualItem(int itemHash, int variant)
    {
        // The same item already on display is kept as it is.
        if (m_visualItem && itemHash == m_visualHash && variant == m_visualVariant) return;
        m_visualHash = itemHash; m_visualVariant = variant;
        if (m_visualItem) Destroy(m_visualItem);
        m_visualItem = null;
        if (itemHash == 0 || !ObjectDB.instance) return;
        var prefab = ObjectDB.instance.GetItemPrefab(itemHash);
        var attach = prefab ? prefab.transform.Find("attach") : null;
        if (!attach) return;
        m_visualItem = Instantiate(attach.gameObject, m_displayPoint ? m_displayPoint : transform, false);
        m_visualItem.transform.localPosition = Vector3.zero;
        m_visualItem.SetActive(true);
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    // Spawns each enabled effect prefab at the point, under the parent when it asks to attach.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID owner = default)
    {
        var created = new List<GameObject>();
        foreach (var effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || !effect.m_prefab) continue;
            var go = UnityEngine.Object.Instantiate(effect.m_prefab, effect.m_attach ? baseParent : null, false);
            go.transform.position = basePos;
            go.transform.rotation = baseRot;
            if (scale != 1f) go.transform.localScale = go.transform.localScale * scale;
            created.Add(go);
        }
        return created.ToArray();
    }
}

// Interface windows that the controls check: a window is open while its object is active and enabled.
public abstract class GuiWindow<T> : MonoBehaviour where T : GuiWindow<T>
{
    public static T instance { get; private set; }
    protected virtual void Awake() => instance = (T)this;
    protected virtual void OnDestroy() { if (instance == this) instance = null; }
    protected static bool Visible() => instance && instance.isActiveAndEnabled;
}

public class InventoryGui : GuiWindow<InventoryGui>
{
    public static bool IsVisible() => Visible();

    // Crafts a recipe (upgrade null) or upgrades an item by one quality level, as the crafting window
    // does: the recipe must be listed for the player and its station in range; the level's materials
    // are taken and the item gets the full durability of its new quality. Null with a reason on refusal.
    public static ItemDrop.ItemData DoCrafting(Player player, Recipe recipe, ItemDrop.ItemData upgrade, out string error)
    {
        var available = new List<Recipe>();
        player.GetAvailableRecipes(ref available);
        int quality = upgrade == null ? 1 : upgrade.m_quality + 1;
        error = !available.Contains(recipe) ? "recipe not known"
            : recipe.m_craftingStation && !CraftingStation.HaveStationInRange(recipe.m_craftingStation.m_name, player.transform.position) ? "no " + recipe.m_craftingStation.m_name + " in range"
            : upgrade != null && quality > upgrade.m_shared.m_maxQuality ? "already at the highest quality"
            : !player.HaveRequirements(recipe.m_resources, quality) ? "missing materials"
            : upgrade == null && !player.GetInventory().CanAddItem(recipe.m_item.m_itemData, recipe.m_amount) ? "inventory full" : null;
        if (error != null) return null;
        player.ConsumeResources(recipe.m_resources, quality);
        var item = upgrade ?? player.GetInventory().AddItem(recipe.m_item.gameObject, recipe.m_amount);
        item.m_quality = quality;
        item.m_durability = item.GetMaxDurability(quality);
        return item;
    }
}
public class StoreGui : GuiWindow<StoreGui> { public static bool IsVisible() => Visible(); }
public class Menu : GuiWindow<Menu> { public static bool IsVisible() => Visible(); }
public class TextInput : GuiWindow<TextInput> { public static bool IsVisible() => Visible(); }
public class Console : GuiWindow<Console> { public static bool IsVisible() => Visible(); }
public class TextViewer : GuiWindow<TextViewer> { public bool IsVisible() => isActiveAndEnabled; }
public class Chat : GuiWindow<Chat> { public bool HasFocus() => isActiveAndEnabled; }
