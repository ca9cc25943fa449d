/*
 * Binds the shovel's area settings to player input and the game's build UI while the shovel is the
 * equipped right-hand item. Initialize builds a ToolState from config, installs Harmony patches
 * and stores this instance in a static slot that the static patch methods read; OnDestroy undoes
 * this only for that stored instance. Each frame Update maps the selected menu piece to a mode,
 * handles shape keys and pushes costs and a description to the menu, and LateUpdate keeps a hint
 * label cloned from the HUD. Modifier plus wheel resizes the area and writes the sizes back to
 * config, and the patches replace placement and ghost handling for the shovel's piece table.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using WispShovel.Core;

namespace WispShovel.Valheim
{
    /// <summary>Owns scroll input, menu/HUD selection, and area-preview propagation.</summary>
    public sealed class ShovelControls : MonoBehaviour
    {
        /// <summary>
        /// The one registered instance; the static patch methods reach instance state only through
        /// this, and Initialize refuses to run while it is set.
        /// </summary>
        private static ShovelControls active;
        /// <summary>
        /// Reflection handles for private game members, resolved once when the type loads.
        /// </summary>
        private static readonly FieldInfo RightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        private static readonly FieldInfo PlacementGhost = AccessTools.Field(typeof(Player), "m_placementGhost");
        private static readonly MethodInfo BuildInput = AccessTools.Method(typeof(Player), "UpdateBuildGuiInput");
        private ShovelConfig config;
        /// <summary>
        /// Frame of the last resize step; Update and the game can both query the wheel in one
        /// frame, so this limits resizing to one step per frame. Starting at -1 means the first
        /// frame never matches.
        /// </summary>
        private int scrollFrame = -1;
        private Harmony harmony;
        private TMP_Text controlHints;

        /// <summary>
        /// Default state, used until Initialize replaces it with one built from config.
        /// </summary>
        public ToolState State { get; private set; } = new ToolState(2, 4, 2, 5, 8, 0.6);
        /// <summary>
        /// Input is ignored while the piece selection menu is open, so scrolling and keys there
        /// keep their usual meaning.
        /// </summary>
        public bool IsControllable => CanControl() && !Hud.IsPieceSelectionVisible();
        public bool PreviewEnabled => config != null && config.EnableAreaPreview.Value;

        public void Initialize(ShovelConfig settings)
        {
            if (active != null || config != null) throw new InvalidOperationException("Shovel controls are already initialized.");
            config = settings ?? throw new ArgumentNullException(nameof(settings));
            State = new ToolState(settings.CircleRadius.Value, settings.SquareSize.Value, settings.RectangleWidth.Value,
                settings.RectangleLength.Value, settings.MaxSize.Value, 0.6);
            // Keeps the state's maximum in step with later edits to the MaxSize setting.
            settings.MaxSize.SettingChanged += OnMaximumChanged;
            harmony = new Harmony("org.wispshovel.controls");
            // Set before patching because the patched methods read this slot as soon as they are
            // installed.
            active = this;
            try
            {
                harmony.Patch(AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel)), postfix: new HarmonyMethod(typeof(ShovelControls), nameof(ScrollPostfix)));
                harmony.Patch(AccessTools.Method(typeof(PieceTable), nameof(PieceTable.UpdateAvailable)), prefix: new HarmonyMethod(typeof(ShovelControls), nameof(AvailablePrefix)));
                harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.UpdatePlacement)), prefix: new HarmonyMethod(typeof(ShovelControls), nameof(PlacementPrefix)));
                harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetupPlacementGhost)), prefix: new HarmonyMethod(typeof(ShovelControls), nameof(GhostPrefix)));
                // The Vector2Int overload is named explicitly so the patch resolves to that one
                // overload.
                harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetSelectedPiece), new[] { typeof(Vector2Int) }), postfix: new HarmonyMethod(typeof(ShovelControls), nameof(SelectionPostfix)));
            }
            catch
            {
                // Rolls back the subscription, any patches already applied and the static slot, so
                // a failed call leaves nothing registered and can be retried.
                Unsubscribe(settings);
                harmony.UnpatchSelf();
                active = null;
                config = null;
                throw;
            }
        }

        private void Unsubscribe(ShovelConfig settings) => settings.MaxSize.SettingChanged -= OnMaximumChanged;
        private void OnMaximumChanged(object sender, EventArgs args)
        {
            // Config is null after a failed Initialize, so a late event does nothing.
            if (config != null) State.SetMaximumSize(config.MaxSize.Value);
        }

        private bool CanControl()
        {
            Player player = Player.m_localPlayer;
            if (config == null || !config.EnableMod.Value || !player || player.IsDead() || player.IsTeleporting()) return false;
            if ((Console.IsVisible() || (Chat.instance && Chat.instance.HasFocus()) || TextInput.IsVisible() ||
                InventoryGui.IsVisible() || Menu.IsVisible() || StoreGui.IsVisible() || (TextViewer.instance && TextViewer.instance.IsVisible()))) return false;
            // Control requires the equipped right-hand item to carry the shovel's name token.
            return RightItem.GetValue(player) is ItemDrop.ItemData item && item.m_shared != null &&
                item.m_shared.m_name == ShovelItemFactory.NameToken && item.m_equipped;
        }

        private static bool Down(KeyboardShortcut shortcut)
        {
            // A main key of None counts as unbound; every listed modifier must also be held, while
            // other held keys are not checked.
            if (shortcut.MainKey == KeyCode.None || !ZInput.GetKeyDown(shortcut.MainKey)) return false;
            foreach (KeyCode modifier in shortcut.Modifiers) if (!ZInput.GetKey(modifier)) return false;
            return true;
        }

        private void Update()
        {
            if (!IsControllable || config == null) return;
            SyncSelection();
            // Calling the patched getter here runs ScrollPostfix every controllable frame, so
            // resizing works even when the game does not query the wheel.
            ZInput.GetMouseScrollWheel();
            // The side key is checked first; if both shortcuts fire in one frame only the side
            // toggles.
            if (Down(config.RectangleSideKey.Value)) State.ToggleRectangleSide();
            else if (Down(config.ShapeKey.Value)) State.CycleShape();
            NativeShovelMenu.UpdateCosts(State.AreaFacing(0, 1), config.RaiseStoneCost.Value);
            var selected = NativeShovelMenu.Table ? NativeShovelMenu.Table.GetSelectedPiece() : null;
            // With the tool HUD disabled the description is blanked instead of left stale.
            if (selected) NativeShovelMenu.UpdateDescription(selected, config.ShowToolHud.Value ? Description() : "");
        }

        private static void ScrollPostfix(ref float __result)
        {
            var controls = active;
            // The null check covers a missing reference and the second check a destroyed Unity
            // object; a zero scroll passes through untouched.
            if (controls == null || !controls || !controls.IsControllable || controls.config == null || __result == 0f) return;
            // Without the size modifier held, the wheel reaches the game unchanged.
            if (!ZInput.GetKey(controls.config.SizeModifier.Value)) return;
            if (controls.scrollFrame != Time.frameCount)
            {
                controls.scrollFrame = Time.frameCount;
                // Only the sign matters, so scroll values of 0.1 and 3 each make one step.
                int direction = __result > 0 ? 1 : -1;
                controls.State.AdjustSize(direction);
                controls.SaveState();
            }
            // Zeroed on every call, repeats in the same frame included, so the game never sees the
            // wheel while it resizes.
            __result = 0f;
        }

        private static void AvailablePrefix(PieceTable __instance, ref bool __3)
        {
            // Forces the method's fourth argument to true, for the shovel's table only.
            if (__instance == NativeShovelMenu.Table) __3 = true;
        }

        /// <summary>
        /// The final table check rejects the case where both the build tool and the table are
        /// missing and so compare equal.
        /// </summary>
        private static bool IsShovel(Player player) => player && player == Player.m_localPlayer &&
            player.GetBuildTool() == NativeShovelMenu.Table && NativeShovelMenu.Table;

        private static bool PlacementPrefix(Player __instance, bool __0)
        {
            // For the shovel the original placement is skipped; build GUI input still runs when
            // the first argument is true and a HUD exists, so the menu stays usable.
            if (!IsShovel(__instance)) return true;
            if (__0 && Hud.instance) BuildInput.Invoke(__instance, null);
            return false;
        }
        private static bool GhostPrefix(Player __instance)
        {
            if (!IsShovel(__instance)) return true;
            // Destroys any existing ghost and clears the field, so the shovel never shows a
            // placement ghost.
            if (PlacementGhost.GetValue(__instance) is GameObject ghost && ghost) UnityEngine.Object.Destroy(ghost);
            PlacementGhost.SetValue(__instance, null);
            return false;
        }
        /// <summary>
        /// Syncing here makes the mode follow a new selection at once instead of on the next
        /// Update.
        /// </summary>
        private static void SelectionPostfix(Player __instance) { if (IsShovel(__instance) && active) active.SyncSelection(); }

        private void SyncSelection()
        {
            var selected = NativeShovelMenu.Table ? NativeShovelMenu.Table.GetSelectedPiece() : null;
            // A piece with no mapped mode leaves the current mode unchanged.
            if (selected && NativeShovelMenu.TryGetMode(selected, out ToolMode mode)) State.SelectMode(mode);
        }

        private void LateUpdate()
        {
            Hud hud = Hud.instance;
            // Any failing condition hides the label; it is created lazily only once the build HUD
            // is active.
            if (!IsControllable || config == null || !config.ShowToolHud.Value || !hud || !hud.m_buildHud.activeInHierarchy)
            { if (controlHints) controlHints.gameObject.SetActive(false); return; }
            if (!controlHints)
            {
                TMP_Text source = hud.m_pieceDescription;
                // Cloning the piece description copies its font and style; passing false keeps the
                // clone's local layout, so the offsets below are relative to the source.
                controlHints = UnityEngine.Object.Instantiate(source, source.transform.parent, false);
                controlHints.name = "WispShovelControlHints";
                RectTransform rect = controlHints.rectTransform;
                rect.anchoredPosition += new Vector2(535, -120);
                rect.sizeDelta = new Vector2(300, 160);
                controlHints.alignment = TextAlignmentOptions.TopLeft;
            }
            controlHints.gameObject.SetActive(true);
            controlHints.text = TranslationFiles.Text("wispshovel_shape") + ": <color=yellow>" + Shortcut(config.ShapeKey.Value) + "</color>\n" +
                TranslationFiles.Text("wispshovel_side") + ": <color=yellow>" + Shortcut(config.RectangleSideKey.Value) + "</color>\n" +
                TranslationFiles.Text("wispshovel_size") + ": <color=yellow>" + KeyName(config.SizeModifier.Value) + " + " + TranslationFiles.Text("wispshovel_wheel") + "</color>";
            if (State.Mode == ToolMode.Level) controlHints.text += "\n" + TranslationFiles.Text("wispshovel_free_level") + ": <color=yellow>Shift</color>";
        }

        private static string KeyName(KeyCode key) => key switch
        {
            KeyCode.LeftControl => "Ctrl", KeyCode.RightControl => "Ctrl",
            KeyCode.LeftAlt => "Alt", KeyCode.RightAlt => "Alt",
            KeyCode.LeftShift => "Shift", KeyCode.RightShift => "Shift",
            _ => key.ToString()
        };
        private static string Shortcut(KeyboardShortcut key)
        {
            string result = "";
            // For example, LeftShift as modifier and R as main key gives "Shift + R".
            foreach (KeyCode modifier in key.Modifiers) result += KeyName(modifier) + " + ";
            return result + KeyName(key.MainKey);
        }
        /// <summary>
        /// Writes the four sizes back to config as floats; the maximum size is not written.
        /// </summary>
        private void SaveState()
        {
            if (config == null) return;
            config.CircleRadius.Value = (float)State.CircleRadius;
            config.SquareSize.Value = (float)State.SquareSize;
            config.RectangleWidth.Value = (float)State.RectangleWidth;
            config.RectangleLength.Value = (float)State.RectangleLength;
        }

        private string Description()
        {
            // Indexed by (int)State.Shape, so this order must match the AreaShape values.
            string[] names = { "wispshovel_circle", "wispshovel_square", "wispshovel_lengthwise", "wispshovel_crosswise" };
            // A circle of radius 2 gives "r 2.0 m"; a 2 by 5 rectangle gives "2.0 × 5.0 m".
            string size = State.Shape == AreaShape.Circle ? $"r {State.CircleRadius:0.0} m" :
                State.Shape == AreaShape.Square ? $"{State.SquareSize:0.0} m" :
                $"{State.RectangleWidth:0.0} × {State.RectangleLength:0.0} m";
            return TranslationFiles.Text(names[(int)State.Shape]) + " · " + size;
        }

        private void OnDestroy()
        {
            // The label belongs to this instance, while patches and the subscription are removed
            // only by the registered one.
            if (controlHints) UnityEngine.Object.Destroy(controlHints.gameObject);
            if (active == this)
            {
                if (config != null) Unsubscribe(config);
                harmony?.UnpatchSelf();
                active = null;
            }
        }
    }
}
