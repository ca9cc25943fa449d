// The example host's single-player commands: what a player does with the shovel's menu, keys, wheel
// and aim, and what the screen and the ground show of it (tool state, hints, preview, heights, paint).
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using WispShovel.Valheim;

namespace WispShovel.Example
{
    public sealed partial class Host
    {
        /// <summary>
        /// Reads Player's private placement ghost by reflection, for GhostLine.
        /// </summary>
        private static readonly FieldInfo Ghost = typeof(Player).GetField("m_placementGhost", BindingFlags.Instance | BindingFlags.NonPublic);
        // Shown once the game has answered the command (see Answer).
        private Func<string> report;
        /// <summary>
        /// A negative value means no swing is waiting. Answer sets it back after waiting.
        /// </summary>
        private float attackedAt = -1f;
        /// <summary>
        /// The last point passed to Aim. Before any aim, Settlement reads the ground at 0, 4.
        /// </summary>
        private float aimX, aimZ = 4f;

        public ShovelControls Controls => Plugin.GetComponent<ShovelControls>();
        public LineRenderer Preview => Plugin.GetComponentInChildren<LineRenderer>(true);
        private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        /// <summary>
        /// "LeftShift+Q" gives LeftShift and Q, matched case-insensitively. An unknown name throws
        /// ArgumentException, which Execute reports.
        /// </summary>
        private static KeyCode[] Keys(string text) => text.Split('+').Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
        private int Stone() => Player.GetInventory().CountItems("$item_stone");
        private ItemDrop.ItemData Hand() => Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_equipped);
        /// <summary>
        /// Gives null for a missing item, or for one without a readable record.
        /// </summary>
        private static PendingTerrainSettlement Pending(ItemDrop.ItemData item) =>
            item != null && PendingTerrainSettlement.TryRead(item, out var p) ? p : null;
        // Stone lying in the world (dropped items are active; prefabs are not).
        private static int Dropped() => Resources.FindObjectsOfTypeAll<ItemDrop>().Where(d => d.gameObject.activeInHierarchy && d.name == "Stone").Sum(d => d.m_itemData.m_stack);

        // Waits for the game's answer: an attack's pending record settled (or waiting for room), and
        // the swing's 0.45 s over, so the next attack is not too early.
        private void Answer(StringBuilder o)
        {
            // This waits up to 120 frames (about two seconds) while any carried item holds a
            // record with no result or an Indeterminate one. The Player test ends it at once on a
            // dedicated server.
            for (int i = 0; i < 120 && Player && Player.GetInventory().GetAllItems().Any(t => Pending(t) is { Result: null or TerrainReply.Indeterminate }); i++) RunFrames(1);
            while (attackedAt >= 0f && Time.time < attackedAt + 0.45f) RunFrames(1);
            attackedAt = -1f;
            // The report runs only after both waits, so it describes the settled state.
            if (report != null) o.Append(report());
            report = null;
        }

        private bool ShovelCommand(string[] f, StringBuilder o)
        {
            switch (f[0])
            {
                case "select":
                    var table = Player.GetBuildTool() ?? throw new ArgumentException("no build tool in hand");
                    var pieces = table.GetAvailablePieces();
                    // The first piece whose translated or prefab name starts with the text,
                    // ignoring case.
                    int index = pieces.FindIndex(p => Text(p.m_name).StartsWith(f[1], StringComparison.OrdinalIgnoreCase) || p.name.StartsWith(f[1], StringComparison.OrdinalIgnoreCase));
                    if (index < 0) throw new ArgumentException("no " + f[1] + " among the " + pieces.Count + " pieces offered");
                    var piece = pieces[index];
                    // Converts the list index into a row-major grid position. With a 10-wide grid,
                    // for instance, index 13 is column 3, row 1.
                    Player.SetSelectedPiece(new Vector2Int(index % PieceTable.Columns, index / PieceTable.Columns));
                    // The text is built after the frames, so the ghost shown is the one the game
                    // made for the selection. The tool line is added only while the same build
                    // table is in hand and the hand holds the shovel.
                    report = () => "selected " + Text(piece.m_name) + string.Concat(piece.m_resources.Select(r => " (needs " + r.m_resItem.name + " " + r.m_amount + ")")) +
                        ": " + Text(piece.m_description).Replace("\n", " | ") + "\n  " + (table == Player.GetBuildTool() && Hand()?.m_shared.m_name == ShovelItemFactory.NameToken ? ToolLine() + "; " : "") + GhostLine();
                    break;
                case "key":
                    var keys = Keys(f[1]);
                    // The keys are held down for exactly one frame, all pressed together and
                    // released together.
                    foreach (var k in keys) ZInput.SetKey(k, true);
                    RunFrames(1);
                    foreach (var k in keys) ZInput.SetKey(k, false);
                    o.Append("key " + f[1] + ": " + ToolLine());
                    break;
                case "wheel":
                    var held = f.Length > 2 ? Keys(f[2]) : new KeyCode[0];
                    foreach (var k in held) ZInput.SetKey(k, true);
                    // The scroll amount counts for the one frame that runs while the optional keys
                    // are held.
                    ZInput.SetScroll(Num(f[1]));
                    RunFrames(1);
                    foreach (var k in held) ZInput.SetKey(k, false);
                    o.Append("wheel " + f[1] + (f.Length > 2 ? " with " + f[2] : "") + ": " + ToolLine() + $"; camera distance {GameCamera.instance.m_distance:0.0}, place rotation {Player.m_placeRotation}");
                    break;
                case "aim":
                    float x = Num(f[1]), z = Num(f[2]);
                    Aim(x, z);
                    // Seven frames give the preview time to follow the new aim before the report
                    // reads it.
                    RunFrames(7);
                    report = () => $"aim at {x:0.##} {z:0.##}: ground {Ground(x, z)}; " + PreviewLine();
                    break;
                case "drop":
                    var item = Find(f[1]) ?? throw new ArgumentException("no " + f[1] + " in the inventory");
                    // Without a count, the whole amount carried under that item's name is dropped.
                    int n = f.Length > 2 ? int.Parse(f[2]) : Player.GetInventory().CountItems(item.m_shared.m_name);
                    Player.GetInventory().RemoveItem(item.m_shared.m_name, n);
                    // The item lands one metre ahead of the player and one metre up.
                    ItemDrop.DropItem(item, n, Player.transform.position + Player.transform.forward + Vector3.up, Quaternion.identity);
                    o.Append("dropped " + n + " " + f[1]);
                    break;
                case "hold": ZInput.SetButton(f[1], true); o.Append("holding " + f[1]); break;
                case "release": ZInput.SetButton(f[1], false); o.Append("released " + f[1]); break;
                case "height":
                    // Reads x z pairs, so "height 1 2 3 4" gives two readings. A trailing odd
                    // number is ignored.
                    for (int i = 1; i + 1 < f.Length; i += 2) o.Append((i > 1 ? "; " : "height ") + f[i] + " " + f[i + 1] + ": " + Ground(Num(f[i]), Num(f[i + 1])));
                    break;
                default: return false;
            }
            return true;
        }

        // Turns the player and the camera (at the eyes) to the ground at x z.
        public void Aim(float x, float z)
        {
            var eye = Player.GetEyePoint();
            // The ground height at x z becomes the target's y, so the aim points at the surface
            // itself and not at height 0.
            Heightmap.GetHeight(new Vector3(x, 0f, z), out float y);
            var direction = (new Vector3(x, y, z) - eye).normalized;
            Player.SetLookDir(direction);
            // The camera is put at the eyes with the same direction, so a ray cast from the camera
            // meets the same ground point as the player's look.
            GameCamera.instance.transform.position = eye;
            GameCamera.instance.transform.rotation = Quaternion.FromToRotation(Vector3.forward, direction);
            aimX = x; aimZ = z;
        }

        // Before an attack: what it will be compared with once settled.
        private Func<string> Settlement(ItemDrop.ItemData tool)
        {
            if (tool == null || tool.m_shared.m_name != ShovelItemFactory.NameToken) return null;
            // Values are snapshotted now, while the closure reads live ones later. tool is the
            // same item object, so its durability after the swing shows the wear.
            int stone = Stone(), dropped = Dropped(); float durability = tool.m_durability; string ground = Ground(aimX, aimZ);
            return () => $"\n  ground {ground} -> {Ground(aimX, aimZ)}; durability {durability:0} -> {tool.m_durability:0}; stone {stone} -> {Stone()}" +
                (Dropped() > dropped ? $"; {Dropped() - dropped} stone dropped" : "") + (Pending(tool) != null ? "; " + PendingLine(tool) : "");
        }

        // Height and paint of the terrain at x z.
        public static string Ground(float x, float z)
        {
            var point = new Vector3(x, 0f, z);
            var map = Heightmap.FindHeightmap(point);
            // "no terrain" is returned when no heightmap covers the point or no height is found.
            if (!map || !Heightmap.GetHeight(point, out float height)) return "no terrain";
            map.WorldToVertexMask(point, out int mx, out int my);
            var c = map.GetPaintMask(mx, my);
            // Each colour channel must lie within 0.01 of the mask. Alpha is ignored.
            bool Is(Color m) => Mathf.Abs(c.r - m.r) < .01f && Mathf.Abs(c.g - m.g) < .01f && Mathf.Abs(c.b - m.b) < .01f;
            // The masks are checked in the order paved, dirt, grass. A paint colour matching none
            // of them reads "mixed".
            return $"{height:0.00} " + (Is(Heightmap.m_paintMaskPaved) ? "paved" : Is(Heightmap.m_paintMaskDirt) ? "dirt" : Is(Heightmap.m_paintMaskNothing) ? "grass" : "mixed");
        }

        private string ToolLine()
        {
            // With no controls component, or no state, the line says so instead of throwing.
            var s = Controls ? Controls.State : null;
            return s == null ? "no shovel controls" : $"mode {s.Mode}, shape {s.Shape}, side {s.SelectedSide}, circle r {s.CircleRadius:0.0}, square {s.SquareSize:0.0}, rectangle {s.RectangleWidth:0.0} x {s.RectangleLength:0.0} (max {s.MaxSize:0.#})";
        }

        private string GhostLine() => "ghost " + (Ghost.GetValue(Player) is GameObject g && g ? g.name : "none") + ", place rotation " + Player.m_placeRotation;

        public string Hint()
        {
            var label = Hud.instance.m_buildHud.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.name == "WispShovelControlHints");
            // Rich-text tags are stripped, so "<b>Q</b>" reads "Q", and the lines are joined with
            // "; ".
            return label && label.gameObject.activeInHierarchy ? Regex.Replace(label.text, "<[^>]+>", "").Replace("\n", "; ") : "hidden";
        }

        // The outline's colour and how far its points lie from the lifted ground (0.05 m above it).
        public string PreviewLine()
        {
            var line = Preview;
            if (!line || !line.enabled) return "preview hidden";
            // The worst point decides the result. A point with no terrain below counts as 99 m, so
            // a single such point shows 99.00.
            float off = line.positions.Max(p => Heightmap.GetHeight(p, out float h) ? Mathf.Abs(p.y - h - .05f) : 99f);
            // The colour must equal pure green or pure red exactly, otherwise it reads "other".
            return "preview " + (line.startColor == Color.green ? "green" : line.startColor == Color.red ? "red" : "other") + $" ({line.positionCount} points, within {off:0.00} m of the ground)";
        }

        // The tool's pending record; one without an answer reads back as Indeterminate.
        private static string PendingLine(ItemDrop.ItemData tool) => Pending(tool) is { } p
            ? $"pending {p.Mode} ({(p.Result is null or TerrainReply.Indeterminate ? "no answer" : p.Result.ToString())}, {p.ReservedStone} stone)" : "nothing pending";

        private void ShowTool(StringBuilder o)
        {
            var tool = Hand();
            var build = Player.GetBuildTool();
            o.Append("tool: " + ToolLine());
            o.Append("\nhand: " + (tool == null ? "empty" : Name(tool) + $" {tool.m_durability:0}/{tool.GetMaxDurability():0}") + $"; stone {Stone()}; stamina {Player.m_stamina:0}; " +
                PendingLine(tool));
            // A selected piece that is null or destroyed reads "none".
            o.Append("\nmenu: " + (build == null ? "none" : $"{build.GetAvailablePieces().Count} of {build.m_pieces.Count} offered, selected " +
                (build.GetSelectedPiece() is { } s && s ? Text(s.m_name) : "none") + "; " + GhostLine()) + $"; camera distance {GameCamera.instance.m_distance:0.0}");
            o.Append("\nhint: " + Hint() + "\n" + PreviewLine() + $"\ndropped: {Dropped()} stone");
        }
    }
}
