/*
 * Binds the mod's BepInEx settings and holds fixed recipe-cost and durability tables. Entries
 * built through Synced, through Integer, or through Float with synced set are marked IsAdminOnly,
 * which Jötunn synchronises from the server. Preview, HUD, key bindings and all area sizes except
 * MaxSize stay local. The cost table has one row per quality level 1–4 and one column per recipe
 * requirement, read through GetResourceCost or copied by ReadItemRules.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using WispShovel.Core;

namespace WispShovel.Valheim
{
    public sealed class ShovelConfig
    {
        /// <summary>
        /// Indexed by quality minus one and read directly by the durability prefix.
        /// </summary>
        public readonly float[] Durability = { 200f, 400f, 600f, 800f };
        /// <summary>
        /// Row q-1 is what the GetAmount prefix reports for quality q; for example, quality 4 gives
        /// 6, 4, 8 and 0 of the four requirements, and only quality 1 needs the last one.
        /// </summary>
        private static readonly int[,] recipe =
        {
            { 4, 3, 6, 1 }, { 2, 2, 4, 0 }, { 4, 3, 6, 0 }, { 6, 4, 8, 0 }
        };

        public ShovelConfig(ConfigFile file)
        {
            EnableMod = file.Bind("General", "EnableMod", true, Synced("Enable WispShovel actions and mist clearing."));
            EnableMistClearing = file.Bind("General", "EnableMistClearing", true, Synced("Enable mist clearing while the shovel is equipped."));
            EnableStoneDrops = file.Bind("General", "EnableStoneDrops", true, Synced("Give stone only when a dig is confirmed to have changed terrain."));
            EnableAreaPreview = file.Bind("General", "EnableAreaPreview", true, "Show the targeted area.");
            ShowToolHud = file.Bind("Visual", "ShowToolHUD", true, "Show shovel controls and current settings.");
            RaiseStoneCost = Integer(file, "Raise", "StoneCost", 1);
            CircleRadius = Float(file, "Area", "CircleRadius", 2f, 0.8f, 50f);
            SquareSize = Float(file, "Area", "SquareSize", 4f, 0.1f, 100f);
            RectangleLength = Float(file, "Area", "RectangleLength", 5f, 0.1f, 100f);
            RectangleWidth = Float(file, "Area", "RectangleWidth", 2f, 0.1f, 100f);
            // MaxSize is the only area entry bound as synced, so the server's value applies to
            // everyone; its minimum is 1.6.
            MaxSize = Float(file, "Area", "MaxSize", 8f, 1.6f, 100f, true);
            ShapeKey = file.Bind("Controls", "ShapeKey", new KeyboardShortcut(KeyCode.V), "Cycle the area shape.");
            RectangleSideKey = file.Bind("Controls", "RectangleSideKey", new KeyboardShortcut(KeyCode.V, KeyCode.LeftAlt), "Change the adjustable rectangle side.");
            SizeModifier = file.Bind("Controls", "SizeModifier", KeyCode.LeftAlt, "Hold with the mouse wheel to change area size.");
        }

        public ConfigEntry<bool> EnableMod { get; }
        public ConfigEntry<bool> EnableMistClearing { get; }
        public ConfigEntry<bool> EnableStoneDrops { get; }
        public ConfigEntry<bool> EnableAreaPreview { get; }
        public ConfigEntry<bool> ShowToolHud { get; }
        public ConfigEntry<int> RaiseStoneCost { get; }
        public ConfigEntry<float> CircleRadius { get; }
        public ConfigEntry<float> SquareSize { get; }
        public ConfigEntry<float> RectangleWidth { get; }
        public ConfigEntry<float> RectangleLength { get; }
        public ConfigEntry<float> MaxSize { get; }
        public ConfigEntry<KeyboardShortcut> ShapeKey { get; }
        public ConfigEntry<KeyboardShortcut> RectangleSideKey { get; }
        public ConfigEntry<KeyCode> SizeModifier { get; }

        /// <summary>
        /// Builds fresh arrays on each call, so the returned ItemRules does not share the
        /// Durability array.
        /// </summary>
        public ItemRules ReadItemRules()
        {
            var costs = new ResourceCost[4];
            var durability = new float[4];
            for (int i = 0; i < 4; ++i)
            {
                costs[i] = new ResourceCost(recipe[i, 0], recipe[i, 1], recipe[i, 2], recipe[i, 3]);
                durability[i] = Durability[i];
            }
            return new ItemRules(costs, durability);
        }

        public const bool DurableActionSaves = false;
        public const float DigCost = 1f;
        public const float RaiseCost = 1f;
        public const float RoadCost = 1f;
        public const float LevelCost = 1f;

        /// <summary>
        /// Out-of-range arguments throw rather than clamp, and the GetAmount prefix checks quality
        /// before calling; for example, quality 4 with resource 2 returns 8.
        /// </summary>
        public int GetResourceCost(int quality, int resource)
        {
            if (quality < 1 || quality > 4) throw new ArgumentOutOfRangeException("quality");
            if (resource < 0 || resource > 3) throw new ArgumentOutOfRangeException("resource");
            return recipe[quality - 1, resource];
        }

        private static ConfigDescription Synced(string description)
        {
            // Synced entries carry no value range, only the admin-only flag.
            return new ConfigDescription(description, null, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        private static ConfigEntry<float> Float(ConfigFile f, string section, string key, float value, float min, float max, bool synced = false)
        {
            // Float entries are limited to [min, max] through AcceptableValueRange; only the
            // synced form adds the admin-only flag.
            return f.Bind(section, key, value, synced
                ? new ConfigDescription(string.Empty, new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true })
                : new ConfigDescription(string.Empty, new AcceptableValueRange<float>(min, max)));
        }

        private static ConfigEntry<int> Integer(ConfigFile f, string section, string key, int value)
        {
            // Integer entries are always admin-only and limited to 0–10000.
            return f.Bind(section, key, value, new ConfigDescription(string.Empty, new AcceptableValueRange<int>(0, 10000), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
    }
}
