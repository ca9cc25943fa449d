/*
 * Builds a hidden piece table whose five pieces stand for shovel modes, so the build menu can act
 * as a mode picker. Create copies each mode's icon and description from the matching hoe piece, or
 * from the prefab manager when the hoe table lacks it. Create also gives two modes a one-stone
 * requirement. Two dictionaries keyed by the created Piece map a selection back to its ToolMode
 * and keep the base description. This lets UpdateDescription and UpdateCosts rewrite text and
 * costs in place. Dispose destroys the table and clears both maps, so Create can run again.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using WispShovel.Core;
using Object = UnityEngine.Object;

namespace WispShovel.Valheim
{
    internal static class NativeShovelMenu
    {
        /// <summary>
        /// Filled only by Create. Each piece's mode is its index in the names array cast to
        /// ToolMode.
        /// </summary>
        private static readonly Dictionary<Piece, ToolMode> Modes = new Dictionary<Piece, ToolMode>();
        /// <summary>
        /// Keeps the unmodified description so that appended area text is replaced, not stacked, on
        /// each update.
        /// </summary>
        private static readonly Dictionary<Piece, string> Descriptions = new Dictionary<Piece, string>();
        internal static PieceTable Table { get; private set; }

        internal static PieceTable Create(PieceTable source, Sprite shovelIcon)
        {
            if (!source) throw new System.InvalidOperationException("The vanilla hoe piece table is unavailable.");
            var root = new GameObject("WispShovelModeTable");
            // The root stays inactive and persists across scene loads, so the template pieces
            // never act as live scene objects.
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);
            var table = root.AddComponent<PieceTable>();
            table.m_hideAdvancedMenu = true;
            table.m_canRemovePieces = false;
            // The names and vanilla arrays are parallel. An empty vanilla entry means dig has no
            // hoe counterpart and keeps the shovel icon.
            string[] names = { "$wispshovel_dig", "$wispshovel_raise", "$wispshovel_pave", "$wispshovel_level", "$wispshovel_path" };
            string[] vanilla = { "", "raise_v2", "paved_road_v2", "mud_road_v2", "path_v2" };
            for (int i = 0; i < names.Length; ++i)
            {
                var icon = shovelIcon;
                string description = "";
                foreach (GameObject prefab in source.m_pieces)
                {
                    if (prefab && prefab.name == vanilla[i])
                    {
                        var piece = prefab.GetComponent<Piece>();
                        if (!piece) break;
                        if (piece.m_icon) icon = piece.m_icon;
                        description = piece.m_description;
                        break;
                    }
                }
                // Falls back to a global prefab lookup when the hoe table had no usable match. A
                // match whose description is empty also triggers the lookup.
                if (vanilla[i] != "" && description == "")
                {
                    var prefab = PrefabManager.Instance.GetPrefab(vanilla[i]);
                    var piece = prefab ? prefab.GetComponent<Piece>() : null;
                    if (piece)
                    {
                        if (piece.m_icon) icon = piece.m_icon;
                        description = piece.m_description;
                    }
                }

                var child = new GameObject("WispShovelMode" + i);
                child.transform.SetParent(root.transform, false);
                var data = child.AddComponent<Piece>();
                data.m_name = names[i];
                // Dig always uses its own localization key. The other modes reuse the copied text,
                // which can be empty.
                data.m_description = i == 0 ? "$wispshovel_dig_description" : description;
                data.m_icon = icon;
                data.m_category = Piece.PieceCategory.Misc;
                var stonePrefab = PrefabManager.Instance.GetPrefab("Stone");
                var stone = stonePrefab ? stonePrefab.GetComponent<ItemDrop>() : null;
                // Indices 1 and 2 (raise and pave) get one stone that is not recovered. The
                // others, or these two when no Stone prefab exists, get an empty requirement
                // array.
                data.m_resources = (i == 1 || i == 2) && stone
                    ? new[] { new Piece.Requirement { m_resItem = stone, m_amount = 1, m_amountPerLevel = 0, m_recover = false } }
                    : System.Array.Empty<Piece.Requirement>();
                table.m_pieces.Add(child);
                Modes.Add(data, (ToolMode)i);
                Descriptions.Add(data, data.m_description);
            }
            Table = table;
            return table;
        }

        internal static bool TryGetMode(Piece piece, out ToolMode mode) { return Modes.TryGetValue(piece, out mode); }
        /// <summary>
        /// Pieces not made by Create are left unchanged. A null or empty area string restores the
        /// base text.
        /// </summary>
        internal static void UpdateDescription(Piece piece, string area) { string baseText; if (Descriptions.TryGetValue(piece, out baseText)) piece.m_description = baseText + (string.IsNullOrEmpty(area) ? "" : "\n" + area); }
        /// <summary>
        /// Only pieces with a requirement are touched. Road reads the area's paving cost, and every
        /// other costed mode takes raiseCost.
        /// </summary>
        internal static void UpdateCosts(Area area, int raiseCost)
        {
            foreach (var entry in Modes)
                if (entry.Key.m_resources.Length != 0)
                    entry.Key.m_resources[0].m_amount = entry.Value == ToolMode.Road ? area.PavingStoneCost() : raiseCost;
        }

        internal static void Dispose()
        {
            if (Table)
                Object.Destroy(Table.gameObject);
            Table = null;
            Modes.Clear();
            Descriptions.Clear();
        }
    }
}
