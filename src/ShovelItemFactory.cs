/*
 * Builds the custom shovel item with Jotunn by cloning the vanilla hoe and giving it a forge
 * recipe of four resources with costs from config. Before its piece table is replaced, Create
 * records the placement effects of three hoe pieces so GetActionEffects can return them by tool
 * mode. It then copies the vanilla snow shovel's animation, sets quality and durability, clears
 * damage and the equip effect, and installs the shovel's own piece table. GetActionEffects returns
 * null for every mode until Create has run, and Create throws when Jotunn or the vanilla Shovel
 * prefab cannot supply what it needs.
 */
using System;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using WispShovel.Core;
using UnityEngine;
using HarmonyLib;

namespace WispShovel.Valheim
{
    public static class ShovelItemFactory
    {
        public const string PrefabName = "WispShovel";
        public const string NameToken = "$item_wispshovel";
        public const string DescriptionToken = "$item_wispshovel_description";
        /// <summary>
        /// Static effect lists filled once by CaptureHoeEffects.
        /// </summary>
        private static EffectList levelEffects;
        private static EffectList raiseEffects;
        private static EffectList roadEffects;

        private static void CaptureHoeEffects(PieceTable table)
        {
            foreach (var prefab in table.m_pieces)
            {
                if (!prefab) continue;
                var piece = prefab.GetComponent<Piece>();
                if (!piece) continue;
                // Pieces are matched by prefab name; the raise entry takes the TerrainOp's placed
                // effect instead of the Piece's.
                if (prefab.name == "mud_road_v2") levelEffects = piece.m_placeEffect;
                else if (prefab.name == "raise_v2")
                {
                    var op = prefab.GetComponent<TerrainOp>();
                    if (op) raiseEffects = op.m_onPlacedEffect;
                }
                else if (prefab.name == "paved_road_v2") roadEffects = piece.m_placeEffect;
            }
            // Missing effects only log a warning; GetActionEffects then returns null for the
            // affected modes.
            if (levelEffects == null || raiseEffects == null || roadEffects == null)
                Debug.LogWarning("WispShovel: some vanilla hoe action effects are unavailable.");
        }

        /// <summary>
        /// Any mode not listed falls back to the level effects.
        /// </summary>
        internal static EffectList GetActionEffects(ToolMode mode) => mode switch
        {
            ToolMode.Level => levelEffects,
            ToolMode.Road => roadEffects,
            ToolMode.Raise => raiseEffects,
            _ => levelEffects
        };

        public static CustomItem Create(ShovelConfig config, Sprite icon)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (!icon) throw new ArgumentNullException(nameof(icon));
            var recipeConfig = new ItemConfig
            {
                Name = NameToken,
                Description = DescriptionToken,
                CraftingStation = CraftingStations.Forge,
                RepairStation = CraftingStations.Forge,
                MinStationLevel = 1,
                StackSize = 1,
                Icon = icon
            };

            string[] resources = { "Silver", "Iron", "RoundLog", "Demister" };
            // Resource index i is passed to GetResourceCost with level 1, so Silver costs
            // GetResourceCost(1, 0), with a third argument of 1.
            for (int i = 0; i < resources.Length; ++i)
                recipeConfig.AddRequirement(resources[i], config.GetResourceCost(1, i), 1);

            // Clones the vanilla "Hoe" prefab, which supplies the build piece table captured
            // below.
            var item = new CustomItem(PrefabName, "Hoe", recipeConfig);
            if (!item.ItemPrefab || !item.ItemDrop || item.ItemDrop.m_itemData?.m_shared == null ||
                item.Recipe?.Recipe == null)
                throw new InvalidOperationException("Jotunn failed to construct the shovel or its recipe.");

            var shared = item.ItemDrop.m_itemData.m_shared;
            // Must run before the table is replaced further down, since the hoe's pieces are no
            // longer reachable afterwards.
            if (shared.m_buildPieces) CaptureHoeEffects(shared.m_buildPieces);
            var shovel = PrefabManager.Instance.GetPrefab("Shovel");
            var shovelDrop = shovel ? shovel.GetComponent<ItemDrop>() : null;
            if (shovelDrop == null || !shovelDrop || shovelDrop.m_itemData?.m_shared?.m_attack == null)
                throw new InvalidOperationException("The vanilla snow shovel animation is unavailable.");
            shared.m_animationState = shovelDrop.m_itemData.m_shared.m_animationState;
            var shovelAttack = shovelDrop.m_itemData.m_shared.m_attack;
            // Chained attacks need an index suffix, so an animation named A with three chain
            // levels becomes A0.
            shared.m_attack.m_attackAnimation = shovelAttack.m_attackAnimation + (shovelAttack.m_attackChainLevels > 1 ? "0" : "");
            shared.m_maxQuality = 4;
            shared.m_useDurability = true;
            shared.m_destroyBroken = false;
            shared.m_canBeReparied = true;
            // Maximum and current durability both start at the first Durability entry, and a
            // per-level gain of 0 keeps quality upgrades from raising it.
            shared.m_maxDurability = config.Durability[0];
            shared.m_durabilityPerLevel = 0f;
            item.ItemDrop.m_itemData.m_durability = config.Durability[0];
            // Default damage types leave the shovel without base or per-level damage.
            shared.m_damages = default(HitData.DamageTypes);
            shared.m_damagesPerLevel = default(HitData.DamageTypes);
            shared.m_equipStatusEffect = null;
            shared.m_buildPieces = NativeShovelMenu.Create(shared.m_buildPieces, icon);
            return item;
        }
    }
}
