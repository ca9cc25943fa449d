/*
 * xUnit tests that start the plug-in through Host in a temp data folder, drive it with text
 * commands and check the returned strings, the files written under that folder and the game's
 * prefab and ObjectDB state. Start stops any running host first, so one test can restart against
 * the same folder to reload edited config or translation files, or to switch role. Run sends its
 * commands in order and joins one output line per command with newlines, which is why tests often
 * keep only the last line. Dispose stops the last host and removes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;
using WispShovel.Example;
using WispShovel.Valheim;
using Xunit;

namespace WispShovel.Tests;

// The plug-in started as the example host starts it, one temp data folder a test.
public sealed class StartTests : IDisposable {
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets its own folder,
    /// named from a Guid in hyphen-free "N" form.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "wispshovel-" + Guid.NewGuid().ToString("N"));
    private Host host;

    /// <summary>
    /// Role defaults to "single"; only one test passes "server".
    /// </summary>
    private Host Start(string role = "single") { host?.Stop(); return host = Host.Start(role, dir); }
    /// <summary>
    /// For example, Run("give Demister", "craft WispShovel") returns two lines, and
    /// Split('\n').Last() keeps only the craft result.
    /// </summary>
    private string Run(params string[] lines) => string.Join("\n", lines.Select(l => host.Execute(l)));
    private static GameObject Prefab(string name) => PrefabManager.Instance.GetPrefab(name);
    /// <summary>
    /// Files sit at dir/config/WispShovel/Translations/&lt;language&gt;/WispShovel.json, for
    /// example the English folder.
    /// </summary>
    private string Translation(string language) => Path.Combine(dir, "config", "WispShovel", "Translations", language, "WispShovel.json");

    public void Dispose() { host?.Stop(); Directory.Delete(dir, true); }

    [Fact]
    public void ConfigKeepsSectionOrderWritesSetValuesAtOnceAndClampsOnLoad() {
        Start();
        // Only lines that start with "[" are section headers, so this yields the sections in file
        // order.
        var sections = File.ReadAllLines(host.ConfigFile).Where(l => l.StartsWith("[")).ToArray();
        Assert.Equal(new[] { "[General]", "[Area]", "[Controls]", "[Raise]", "[Visual]" }, sections);
        Run("set Area.CircleRadius 3.5");
        Assert.Contains("CircleRadius = 3.5", File.ReadAllText(host.ConfigFile));
        string file = host.ConfigFile;
        // Clearing host keeps the next Start from stopping the same host a second time.
        host.Stop(); host = null;
        // The file is edited while no host runs, so the next Start loads MaxSize = 500 from disk.
        File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), "MaxSize = .*", "MaxSize = 500"));
        Start();
        Assert.Equal("3.5", host.Setting("Area.CircleRadius").GetSerializedValue());
        // The 500 written above comes back as 100, so loading clamps out-of-range values, and the
        // section order survives the reload.
        Assert.Equal(100f, host.Setting("Area.MaxSize").BoxedValue);
        Assert.Equal(sections, File.ReadAllLines(host.ConfigFile).Where(l => l.StartsWith("[")).ToArray());
    }

    [Fact]
    public void TranslationsAreWrittenOnceEditsShowAfterRestartAndBadFilesKeepDefaults() {
        Start();
        Assert.Contains("\"Wisp Shovel\"", File.ReadAllText(Translation("English")));
        Assert.Equal("Wisp Shovel", Host.Text("$item_wispshovel"));
        Assert.Equal("language Russian: Лопата", Run("language Russian"));
        // English keeps one key, and Russian gets text that is not valid JSON.
        File.WriteAllText(Translation("English"), "{ \"item_wispshovel\": \"Spade\" }");
        File.WriteAllText(Translation("Russian"), "{ not json");
        Start();
        Assert.Equal("Spade", Host.Text("$item_wispshovel"));
        // A key missing from the edited file falls back to its default text, and the edited file
        // is not overwritten on restart.
        Assert.Equal("Dig", Host.Text("$wispshovel_dig"));
        Assert.Equal("{ \"item_wispshovel\": \"Spade\" }", File.ReadAllText(Translation("English")));
        // The broken Russian file leaves the Russian default in use.
        Assert.Equal("language Russian: Лопата", Run("language Russian"));
    }

    [Fact]
    public void ShovelIsAHoeCloneWithItsOwnDataModelAndMenu() {
        Start();
        var shovel = Prefab("WispShovel");
        var s = shovel.GetComponent<ItemDrop>().m_itemData.m_shared;
        var hoe = Prefab("Hoe").GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Contains(shovel, ObjectDB.instance.m_items);
        Assert.Equal(("$item_wispshovel", "$item_wispshovel_description", 1, 1, 4), (s.m_name, s.m_description, s.m_icons.Length, s.m_maxStackSize, s.m_maxQuality));
        Assert.Equal(("shovel_dig0", ItemDrop.ItemData.AnimationState.TwoHanded, 0f), (s.m_attack.m_attackAnimation, s.m_animationState, s.m_damages.GetTotalDamage()));
        // The Hoe the shovel is cloned from keeps its own name, quality, animation, damage, model
        // and four build pieces.
        Assert.Equal(("$item_hoe", 3, "swing_hoe", 5f), (hoe.m_name, hoe.m_maxQuality, hoe.m_attack.m_attackAnimation, hoe.m_damages.GetTotalDamage()));
        Assert.Null(Prefab("Hoe").transform.Find("attach/visual/WispShovelModel"));
        Assert.Equal(4, hoe.m_buildPieces.m_pieces.Count);
        var model = shovel.transform.Find("attach/visual/WispShovelModel");
        // Inactive renderers are included; ToDictionary throws if two renderers share a name.
        var parts = model.GetComponentsInChildren<Renderer>(true).ToDictionary(r => r.name, r => r.sharedMaterial);
        Assert.Equal(parts["Handle_Wood"].mainTexture, parts["Handle_Triangle"].mainTexture);
        Assert.Equal(Texture2D.whiteTexture, parts["Wisp_Core"].mainTexture);
        Assert.NotEqual(parts["Blade_Iron"].mainTexture, parts["Handle_Wood"].mainTexture);
        Assert.Equal("Wisp_Core", shovel.GetComponentInChildren<Light>(true).transform.parent.name);
        Assert.NotNull(shovel.transform.Find("attach/WispShovelMistClear").GetComponent<Demister>());
        Assert.NotNull(shovel.transform.Find("attach_back/visual/WispShovelModel"));
        Assert.Equal("menu: Dig [shovel icon]; Raise ground [raise_v2] needs Stone 1; Paved road [paved_road_v2] needs Stone 1; Level ground [mud_road_v2]; Path [path_v2]", Run("show menu"));
        Assert.EndsWith("client parts: ShovelControls, AreaPreview, NetworkActions", Run("show item"));
        Start("server");
        // A Unity object tests true while it exists, so the prefab is still registered on a
        // server, just with no client parts.
        Assert.True(Prefab("WispShovel"));
        Assert.EndsWith("client parts: none", Run("show item"));
    }

    [Fact]
    public void ForgeCraftsAndUpgradesByTheTablesOnceTheDemisterIsKnown() {
        Start();
        // The materials alone are enough, but the recipe stays unknown until a Demister has been
        // given.
        Assert.Equal("cannot craft WispShovel: recipe not known", Run("give Silver 30", "give Iron 20", "give RoundLog 29", "craft WispShovel").Split('\n').Last());
        // Totals add up: Silver 4+2+4+6 = 16 of 30 leaves 14, Iron 12 of 20 leaves 8, RoundLog 24
        // of 29 leaves 5, and durability rises by 200 per quality. Skip(1) drops the output of
        // "give Demister".
        Assert.Equal(new[] {
            "crafted Wisp Shovel to quality 1 (durability 200/200) using Silver 4, Iron 3, RoundLog 6, Demister 1",
            "upgraded Wisp Shovel to quality 2 (durability 400/400) using Silver 2, Iron 2, RoundLog 4",
            "upgraded Wisp Shovel to quality 3 (durability 600/600) using Silver 4, Iron 3, RoundLog 6",
            "upgraded Wisp Shovel to quality 4 (durability 800/800) using Silver 6, Iron 4, RoundLog 8",
            "cannot upgrade WispShovel: already at the highest quality" },
            Run("give Demister", "craft WispShovel", "upgrade WispShovel", "upgrade WispShovel", "upgrade WispShovel", "upgrade WispShovel").Split('\n').Skip(1));
        Assert.StartsWith("inventory: Silver 14, Iron 8, RoundLog 5, WispShovel q4 800/800", Run("show"));
        // Only 5 RoundLog remain against the 6 the recipe needs.
        Assert.Equal("cannot craft WispShovel: missing materials", Run("give Demister", "craft WispShovel").Split('\n').Last());
    }

    [Fact]
    public void TheAttackButtonAttacksWithAnotherWeaponButNotWithTheShovel() {
        Start();
        // These are exactly the quality-1 recipe amounts.
        Run("give Silver 4", "give Iron 3", "give RoundLog 6", "give Demister", "craft WispShovel", "give SwordMistwalker");
        Assert.Equal("attack with SwordMistwalker: started (swing_longsword, stamina 100 -> 85)", Run("equip SwordMistwalker", "attack").Split('\n').Last());
        Assert.Equal("attack with Wisp Shovel: none", Run("equip WispShovel", "attack").Split('\n').Last());
        // Exactly one animation trigger is recorded after both attacks, though only the sword's
        // attack reported one as started.
        Assert.Single(host.Player.GetZAnim().m_triggers);
    }

    [Fact]
    public void MistClearingFollowsBothSwitchesAtRunTime() {
        Start();
        string Mist() => Run("show").Split('\n').Last();
        // Clearing needs both General.EnableMod and General.EnableMistClearing on.
        Assert.Equal("mist clearing: on (2 of 2 clearers active)", Mist());
        Run("set General.EnableMistClearing false");
        Assert.Equal("mist clearing: off (0 of 2 clearers active)", Mist());
        Run("set General.EnableMistClearing true", "set General.EnableMod false");
        Assert.StartsWith("mist clearing: off", Mist());
        Run("set General.EnableMod true");
        Assert.StartsWith("mist clearing: on", Mist());
        // The sword's own Demister stays active while the switches change.
        Assert.True(Prefab("SwordMistwalker").GetComponentInChildren<Demister>(true).gameObject.activeSelf);
    }

    [Fact]
    public void ItemStandAlignsTheShovelOnceAndLeavesOtherItemsAlone() {
        Start();
        Run("give Silver 4", "give Iron 3", "give RoundLog 6", "give Demister", "craft WispShovel", "give Hoe");
        string first = Run("stand WispShovel");
        Assert.StartsWith("item stand shows WispShovel: 1 alignment marker(s)", first);
        // A second stand of the shovel gives the same output, so the marker is not added again.
        Assert.Equal(first, Run("stand WispShovel"));
        Assert.StartsWith("item stand shows Hoe: 0 alignment marker(s)", Run("stand Hoe"));
        var visual = host.World.Stand.m_displayPoint.GetChild(0).Find("visual");
        // Child 0 of the display point is the Hoe shown last, and its visual keeps the Hoe
        // prefab's rotation.
        Assert.Equal(Prefab("Hoe").transform.Find("attach/visual").localRotation, visual.localRotation);
    }
}
