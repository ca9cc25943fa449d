/*
 * Single-player tests of the shovel through the example host. Each test drives script commands
 * with Run and inspects the player, the tool, the config file, the character file and the terrain
 * heights. Start stops any running host and starts another on the same folder, which acts as a
 * restart with the saved world, character and config. Vertices takes heights on a grid around the
 * target, along with whether the area contains each point. Tests compare those heights before and
 * after an attack to check that only the inside changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using WispShovel.Core;
using WispShovel.Example;
using WispShovel.Valheim;
using Xunit;

namespace WispShovel.Tests;

// The shovel in single player, driven by script commands through the example host.
public sealed class SinglePlayerTests : IDisposable {
    private readonly string dir = Path.Combine(Path.GetTempPath(), "wispshovel-" + Guid.NewGuid().ToString("N"));
    private Host host;

    /// <summary>
    /// Reusing the folder turns a second Start into a restart that loads the saved state.
    /// </summary>
    private Host Start() { host?.Stop(); host = Host.Start("single", dir); return host; }
    /// <summary>
    /// Executes each line and joins their outputs with newlines. Last keeps only the final line of
    /// that.
    /// </summary>
    private string Run(params string[] lines) => string.Join("\n", lines.Select(l => host.Execute(l)));
    private string Last(params string[] lines) => Run(lines).Split('\n').Last();
    /// <summary>
    /// Crafts and equips the shovel without giving stone, so Raise starts with none.
    /// </summary>
    private void Shovel() { Start(); Run("give Silver 4", "give Iron 3", "give RoundLog 6", "give Demister", "craft WispShovel", "equip WispShovel"); }
    private ToolState State => host.Controls.State;
    /// <summary>
    /// Rounded to 2 decimals so that sums of 0.1 steps compare exactly.
    /// </summary>
    private (double, double, double, double) Sizes => (Math.Round(State.CircleRadius, 2), Math.Round(State.SquareSize, 2), Math.Round(State.RectangleWidth, 2), Math.Round(State.RectangleLength, 2));
    private ItemDrop.ItemData Tool => host.Find("WispShovel");
    private int Stone => host.Player.GetInventory().CountItems("$item_stone");
    private static float Height(Vector3 p) { Heightmap.GetHeight(p, out var h); return h; }

    // Heights of the vertices within 7 m of the target, and whether the target's area contains them.
    private List<(Vector3 p, float h, bool inside)> Vertices() {
        // A 15 by 15 grid of whole-metre points around the rounded target. Containment is tested
        // against the exact target centre, so each point is judged as the area itself judges it.
        Assert.True(host.Plugin.GetComponent<AreaPreview>().TryGetTarget(out var c, out var area));
        var list = new List<(Vector3, float, bool)>();
        for (int x = -7; x <= 7; x++) for (int z = -7; z <= 7; z++) {
            var p = new Vector3(MathF.Round(c.x) + x, 0f, MathF.Round(c.z) + z);
            list.Add((p, Height(p), area.Contains(p.x - c.x, p.z - c.z)));
        }
        return list;
    }

    public void Dispose() { host?.Stop(); Directory.Delete(dir, true); }

    [Fact]
    public void MenuSelectsModesOffersAllFiveShowsCostsAndNoGhostForTheShovel() {
        Shovel();
        // The third line of the show tool output describes the menu.
        Assert.StartsWith("menu: 5 of 5 offered, selected Dig; ghost none", Run("show tool").Split('\n')[2]);
        foreach (var (name, mode) in new[] { ("Raise", ToolMode.Raise), ("Paved", ToolMode.Road), ("Level", ToolMode.Level), ("Path", ToolMode.Path), ("Dig", ToolMode.Dig) }) {
            Assert.Contains("ghost none", Run("select " + name));
            Assert.Equal(mode, State.Mode);
        }
        Assert.StartsWith("selected Raise ground (needs Stone 1): Raise the ground. | Circle · r 2.0 m", Run("select Raise"));
        // With Raise selected on a circle, six Alt+wheel steps of 0.1 grow the radius from 2.0 to
        // 2.6. The menu then prices the paved road at Stone 2, and Raise follows the configured
        // cost of 3.
        Run("set Raise.StoneCost 3", "wheel 1 LeftAlt", "wheel 1 LeftAlt", "wheel 1 LeftAlt", "wheel 1 LeftAlt", "wheel 1 LeftAlt", "wheel 1 LeftAlt");
        Assert.Contains("Raise ground [raise_v2] needs Stone 3; Paved road [paved_road_v2] needs Stone 2", Run("show menu"));
        Run("set Visual.ShowToolHUD false");
        // With the HUD off, the selection line ends after the description and omits the shape and
        // size.
        Assert.StartsWith("selected Paved road (needs Stone 2): Pave the ground.\n", Run("select Paved"));
        // The hoe keeps the game's placement: a ghost of the selected piece and the wheel turning it.
        Run("give Hoe", "equip Hoe");
        Assert.EndsWith("ghost raise_v2 (ghost), place rotation 0", Run("select raise"));
        Assert.Contains("place rotation 1", Run("wheel 1"));
    }

    [Fact]
    public void ShapeKeyCyclesSideKeyTogglesAndAltWheelResizesAndIsSavedAndClamped() {
        Shovel();
        // V cycles from Circle through Square, Longitudinal and Transverse back to Circle.
        Assert.Equal(new[] { "Square", "Longitudinal", "Transverse", "Circle" }, Enumerable.Range(0, 4).Select(_ => { Run("key V"); return State.Shape.ToString(); }));
        Run("key V");
        // Alt+V toggles the side between Length and Width.
        Assert.Contains("shape Square, side Length", Run("key LeftAlt+V"));
        Assert.Contains("shape Square, side Width", Run("key LeftAlt+V"));
        // Alt+wheel on the square adds 0.5, giving 4.5.
        Assert.Equal("wheel 1 with LeftAlt: mode Dig, shape Square, side Width, circle r 2.0, square 4.5, rectangle 2.0 x 5.0 (max 8); camera distance 4.0, place rotation 0", Run("wheel 1 LeftAlt"));
        // On the longitudinal rectangle, one step down on the Width side gives 1.9. Two more V
        // reach Circle, where one step up gives 2.1.
        Run("key V", "wheel -1 LeftAlt", "key V", "key V", "wheel 1 LeftAlt");
        Assert.Equal((2.1, 4.5, 1.9, 5.0), Sizes);
        // The plain wheel changes the camera distance, not the area.
        Assert.Contains("camera distance 3.0", Run("wheel 1"));
        Assert.Equal(2.1, Sizes.Item1);
        // The new radius is written to the config and survives the restart below.
        Assert.Contains("CircleRadius = 2.1", File.ReadAllText(host.ConfigFile));
        Start();
        Assert.Equal((2.1, 4.5, 1.9, 5.0), Sizes);
        // Limit 3 clamps the radius to 1.5 and the square and the length to 3. The width of 1.9
        // already fits.
        Run("set Area.MaxSize 3");
        Assert.Equal((1.5, 3.0, 1.9, 3.0), Sizes);
    }

    [Fact]
    public void HintsShowWithTheBuildHudInTheGameLanguageAndHideOtherwise() {
        Shovel();
        Assert.Equal("Shape: V; Side: Alt + V; Size: Alt + wheel", host.Hint());
        Run("select Level");
        // Level adds the Shift binding. Changing the language translates the labels. Turning the
        // HUD off or holding another weapon hides the hint.
        Assert.Equal("Shape: V; Side: Alt + V; Size: Alt + wheel; Free level: Shift", host.Hint());
        Run("language Russian");
        Assert.StartsWith("Форма: V; Сторона: Alt + V; Размер: Alt + колесо; ", host.Hint());
        Run("set Visual.ShowToolHUD false");
        Assert.Equal("hidden", host.Hint());
        Run("set Visual.ShowToolHUD true", "give SwordMistwalker", "equip SwordMistwalker");
        Assert.Equal("hidden", host.Hint());
    }

    [Fact]
    public void PreviewFollowsTheGroundGreenOnlyWhereTheActionIsAllowed() {
        Shovel();
        // Aiming at (0, 4) gives a green preview of 64 points lying on the ground. Targets 6 m
        // either way on X are red.
        Assert.Equal("preview green (64 points, within 0.00 m of the ground)", Run("aim 0 4").Split("; ").Last());
        Assert.Contains("preview red", Run("aim 6 0"));
        Assert.Contains("preview red", Run("aim -6 0"));
        // Raise without stone shows red until one stone is given, and 5 stamina shows red too.
        Assert.Contains("preview red", Run("select Raise", "aim 0 4"));
        Assert.Contains("preview green", Run("give Stone 1", "aim 0 4.5"));
        host.Player.m_stamina = 5f;
        Assert.Contains("preview red", Run("aim 0 4"));
        Run("set General.EnableAreaPreview false");
        Assert.Equal("preview hidden", host.PreviewLine());
    }

    [Fact]
    public void DigLowersEachShapeByHalfAMetreInsideOnlyAndMayDropStone() {
        Shovel();
        int drops = 0;
        // Covers all four shapes at least once, then keeps going to 12 attacks in all until a
        // stone drops.
        for (int i = 0; i < 4 || drops == 0 && i < 12; i++) {
            while ((int)State.Shape != i % 4) Run("key V");
            Run("aim 0 4");
            var before = Vertices();
            host.Plugin.GetComponent<AreaPreview>().TryGetTarget(out var center, out _);
            float durability = Tool.m_durability, stamina = host.Player.m_stamina;
            // Counts active dropped items before the attack so that new ones can be measured.
            int dropped = Resources.FindObjectsOfTypeAll<ItemDrop>().Where(d => d.gameObject.activeInHierarchy).Sum(d => d.m_itemData.m_stack);
            Run("attack");
            // Inside points drop by 0.5 to 3 decimals and outside points keep their height. Each
            // dig costs 1 durability and 10 stamina.
            foreach (var v in before) Assert.Equal(v.inside ? v.h - 0.5f : v.h, Height(v.p), 3);
            Assert.Contains(before, v => v.inside);
            Assert.Equal((durability - 1, stamina - 10), (Tool.m_durability, host.Player.m_stamina));
            var drop = Resources.FindObjectsOfTypeAll<ItemDrop>().Where(d => d.gameObject.activeInHierarchy).Sum(d => d.m_itemData.m_stack) - dropped;
            // A dig drops 0 to 2 stones, and the newest drop lies at the target's X and Z.
            Assert.InRange(drop, 0, 2);
            if (drop > 0) Assert.Equal((center.x, center.z), Resources.FindObjectsOfTypeAll<ItemDrop>().Where(d => d.gameObject.activeInHierarchy).Select(d => (d.transform.position.x, d.transform.position.z)).Last());
            drops += drop;
            // Stamina is refilled so that up to 12 digs in a row do not run out.
            host.Player.m_stamina = 100f;
        }
        Assert.True(drops > 0);
        Assert.All(Resources.FindObjectsOfTypeAll<ItemDrop>().Where(d => d.gameObject.activeInHierarchy), d => Assert.Equal("Stone", d.name));
    }

    [Fact]
    public void RaisePavePathAndLevelChangeTheAreaAndSettleStoneAndDurability() {
        Shovel();
        Run("give Stone 10", "select Raise", "aim 0 4");
        var before = Vertices();
        Run("attack");
        // Raise adds State.RaiseHeight inside the area, taking stone from 10 to 9 and durability
        // to 199.
        foreach (var v in before) Assert.Equal(v.inside ? v.h + (float)State.RaiseHeight : v.h, Height(v.p), 3);
        Assert.Equal((9, 199f), (Stone, Tool.m_durability));
        Run("select Paved", "aim 0 4", "attack");
        // Paving costs one stone and marks (0, 4) paved while (0, 7) stays grass. Path costs no
        // stone and leaves dirt.
        Assert.Equal((8, 198f, "paved", "grass"), (Stone, Tool.m_durability, Host.Ground(0, 4).Split(' ')[1], Host.Ground(0, 7).Split(' ')[1]));
        Run("select Path", "aim 0 4", "attack");
        Assert.Equal((8, 197f, "dirt", "grass"), (Stone, Tool.m_durability, Host.Ground(0, 4).Split(' ')[1], Host.Ground(0, 7).Split(' ')[1]));
        // Level: to the ground under the player, or with AltPlace to the point under the cursor.
        float ground = ZoneSystem.instance.GetGroundHeight(host.Player.transform.position);
        Run("select Level", "aim 0 4");
        before = Vertices();
        Run("attack");
        Assert.All(before.Where(v => v.inside), v => Assert.Equal(ground, Height(v.p), 3));
        // Raises the ground again, aims at (0, 3.5) and levels with AltPlace held, so the inside
        // takes the cursor's height.
        Run("select Raise", "aim 0 4", "attack", "aim 0 3.5", "select Level", "hold AltPlace");
        before = Vertices();
        Assert.True(host.Plugin.GetComponent<AreaPreview>().TryGetTarget(out var cursor, out _));
        Run("attack", "release AltPlace");
        Assert.All(before.Where(v => v.inside), v => Assert.Equal(cursor.y, Height(v.p), 2));
        // Raise, pave, path, level, raise and level cost 6 durability, 200 to 194. The two raises
        // and the paving cost 3 stone, 10 to 7.
        Assert.Equal((7, 194f), (Stone, Tool.m_durability));
    }

    [Fact]
    public void UnchangedActionRefundsAndARefundWithoutRoomWaitsThroughARestartUntilThePollPaysIt() {
        Shovel();
        // The first paving works: stone goes from 2 to 1 and durability to 199.
        Run("give Stone 2", "select Paved", "aim 0 4", "attack");
        Assert.Equal((1, 199f), (Stone, Tool.m_durability));
        // Paving the same spot again changes nothing, so its stone is owed back and no durability
        // is charged. The 1550 logs leave no room, so the refund waits.
        Assert.EndsWith("message: Make room for stone", Run("attack; give RoundLog 1550"));
        Assert.Equal((0, 199f), (Stone, Tool.m_durability));
        // The record is checkpointed into the character file at once, not only when the game quits.
        Assert.Contains(PendingTerrainSettlement.Key, System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(dir, "characters", "player.fch"))));
        // While the record is pending, a new attack is turned away.
        Assert.EndsWith("message: Waiting for the previous action to finish", Run("attack"));
        Start();
        // After the restart the record comes back from the character: an unchanged road with 1
        // stone owed.
        Assert.Contains("pending Road (Unchanged, 1 stone)", Run("show tool"));
        // Dropping 50 logs makes room, but one second later nothing has been paid. Within 4.5
        // seconds more the stone is back and the key is gone from the tool.
        Run("drop RoundLog 50", "wait 1");
        Assert.Equal(0, Stone);
        host.Wait(4.5f);
        Assert.Equal((1, 199f), (Stone, Tool.m_durability));
        Assert.DoesNotContain(PendingTerrainSettlement.Key, Tool.m_customData.Keys);
    }

    [Fact]
    public void RefusalsTellWhyAndProtectedGroundStaysUnchanged() {
        Shovel();
        // Raise without stone says why it was refused.
        Assert.EndsWith("message: Not enough stone", Run("select Raise", "aim 0 4", "attack"));
        Run("select Dig");
        // Targets 6 m either way on X are refused. Nothing happens, and ground, durability and
        // stamina stay as they were.
        foreach (var x in new[] { 6f, -6f }) {
            host.Aim(x, 0f);
            var before = Vertices();
            Assert.Equal("attack with Wisp Shovel: none", Run("attack").Split('\n')[0]);
            Assert.All(before, v => Assert.Equal(v.h, Height(v.p)));
        }
        Assert.Equal((200f, 100f), (Tool.m_durability, host.Player.m_stamina));
        Run("aim 0 4");
        // 9 stamina is below the 10 a dig costs.
        host.Player.m_stamina = 9f;
        Assert.EndsWith("message: Not enough stamina", Run("attack"));
        Assert.Equal(200f, Tool.m_durability);
        // A character that cannot be saved sends nothing: the record stays on the tool without an answer.
        host.Player.m_stamina = 100f;
        SaveSystem.SetSessionFlag(SaveSystemSessionFlags.SavingDisabled, true);
        // Holds attack for one frame with saving disabled. The flag is restored in finally so that
        // later steps can save.
        try { ZInput.SetButton("Attack", true); host.RunFrames(1); ZInput.SetButton("Attack", false); }
        finally { SaveSystem.SetSessionFlag(SaveSystemSessionFlags.SavingDisabled, false); }
        Assert.Equal("Could not save the character", MessageHud.instance.m_messages.Last().Value);
        Assert.True(PendingTerrainSettlement.TryRead(Tool, out var pending));
        // The record stays on the tool with an Indeterminate result.
        Assert.Equal(TerrainReply.Indeterminate, pending.Result);
    }

    [Fact]
    public void EachOperationIsJournaledAndAResentRequestIsAnsweredFromTheJournalOnlyAlsoAfterARestart() {
        Shovel();
        Run("aim 0 4");
        // Presses attack for a single frame, so the record is read before the half-second wait
        // lets the action settle.
        ZInput.SetButton("Attack", true); host.RunFrames(1); ZInput.SetButton("Attack", false);
        Assert.True(PendingTerrainSettlement.TryRead(Tool, out var pending));
        Run("wait 0.5");
        var journal = Directory.GetFiles(Path.Combine(dir, "cache", "WispShovel", "operations"), "*.journal");
        // One journal per world, named by the world UID as 16 uppercase hex digits.
        Assert.Equal(((ulong)ZNet.instance.GetWorldUID()).ToString("X16") + ".journal", Path.GetFileName(Assert.Single(journal)));
        var heights = Vertices();
        // Started again, the game loads the world from its save: the terrain still shows the dig once.
        foreach (var restart in new[] { false, true }) {
            if (restart) Start();
            Assert.All(heights, v => Assert.Equal(v.h, Height(v.p)));
            // The private terrainNetwork field is reached by reflection so that the stored request
            // bytes can be sent again directly.
            var network = (TerrainNetwork)typeof(Plugin).GetField("terrainNetwork", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(host.Plugin);
            var replies = new List<TerrainReply>();
            network.Response += (id, reply) => { if (id == pending.Id) replies.Add(reply); };
            // Before and after the restart, the resent request gets exactly one reply, Changed.
            // The heights stay as after the single dig and durability stays at 199.
            Assert.True(network.Retry(pending.RequestBytes, pending.Id, host.Player.GetZDOID()));
            Run("wait 0.5");
            Assert.Equal(new[] { TerrainReply.Changed }, replies);
            Assert.All(heights, v => Assert.Equal(v.h, Height(v.p)));
            Assert.Equal(199f, Tool.m_durability);
        }
    }
}
