/*
 * Sets the mod up in two stages. Awake binds settings from their own file, registers that file for
 * server synchronisation, creates the terrain network and waits for vanilla prefabs. RegisterItem
 * then builds the shovel item, its visuals and Harmony rules, and adds the item to Jötunn. Where a
 * graphics device exists, it also attaches input, preview and action components that share the
 * settings and terrain network. Two settings switch the mist-clearing objects on and off, and
 * OnDestroy tears down whatever was created.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace WispShovel.Valheim
{
    [BepInPlugin("org.wispshovel.valheim", "WispShovel", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        private ShovelConfig settings;
        private ShovelVisuals visuals;
        private RecipeAndDurabilityPatches rules;
        private ShovelAttackGuard attackGuard;
        private CustomItem registeredItem;
        private TerrainNetwork terrainNetwork;
        private ShovelControls controls;
        private AreaPreview preview;
        private NetworkActions actions;

        private void Awake()
        {
            var file = new BepInEx.Configuration.ConfigFile(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "WispShovel.cfg"), true);
            // With automatic saving off, assigning an entry's value does not write the file on
            // each change.
            file.SaveOnConfigSet = false;
            settings = new ShovelConfig(file);
            ConfigLayout.Initialize(file);
            // Jötunn synchronises the entries in this file that are marked IsAdminOnly from the
            // server, which is how the synced ShovelConfig entries reach clients.
            SynchronizationManager.Instance.RegisterCustomConfig(file);
            terrainNetwork = new TerrainNetwork(this, settings);
            TranslationFiles.Load();
            PrefabManager.OnVanillaPrefabsAvailable += RegisterItem;
            Logger.LogWarning("WispShovel has not been verified in Valheim. Use a separate test world first.");
        }

        private void RegisterItem()
        {
            // Unsubscribing first makes registration run only once, even if the event is raised
            // again or the body below throws.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterItem;
            try
            {
                if (settings == null) throw new InvalidOperationException("Configuration is unavailable.");
                visuals = new ShovelVisuals();
                CustomItem item = ShovelItemFactory.Create(settings, visuals.Icon);
                visuals.Apply(item.ItemPrefab);
                rules = new RecipeAndDurabilityPatches(settings, item.Recipe.Recipe);
                attackGuard = new ShovelAttackGuard();
                if (!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Jötunn rejected the custom item.");
                registeredItem = item;
                // Applies the current mist settings immediately, since the handlers subscribed
                // below only react to later changes.
                OnMistSettingChanged(this, EventArgs.Empty);
                settings.EnableMistClearing.SettingChanged += OnMistSettingChanged;
                settings.EnableMod.SettingChanged += OnMistSettingChanged;
                // A Null graphics device means nothing is rendered, as on a dedicated server; the
                // item and its patches are still installed there, but no client components are
                // added.
                if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
                {
                    if (terrainNetwork == null) throw new InvalidOperationException("Terrain network is unavailable.");
                    GameObject stone = PrefabManager.Instance.GetPrefab("Stone");
                    if (!stone) throw new InvalidOperationException("Vanilla Stone prefab is unavailable.");
                    controls = gameObject.AddComponent<ShovelControls>();
                    preview = gameObject.AddComponent<AreaPreview>();
                    actions = gameObject.AddComponent<NetworkActions>();
                    controls.Initialize(settings);
                    // Controls are initialised first because both other components take them;
                    // actions.CanApply is passed as a delegate, so actions can be initialised
                    // afterwards.
                    preview.Initialize(controls, actions.CanApply);
                    actions.Initialize(controls, preview, settings, terrainNetwork, stone);
                }
                Logger.LogInfo("WispShovel item and terrain handlers registered.");
            }
            catch (Exception ex)
            {
                if (actions) Destroy(actions);
                if (preview) Destroy(preview);
                if (controls) Destroy(controls);
                // Once Jötunn has accepted the item, the rules, attack guard, visuals and terrain
                // network stay installed for it and only the components are removed; before that
                // point everything is disposed.
                if (registeredItem == null)
                {
                    NativeShovelMenu.Dispose();
                    terrainNetwork?.Dispose();
                    rules?.Dispose();
                    rules = null;
                    attackGuard?.Dispose();
                    attackGuard = null;
                    visuals?.Dispose();
                    visuals = null;
                }
                Logger.LogError("Could not register WispShovel: " + ex);
            }
        }

        private void OnMistSettingChanged(object sender, EventArgs args)
        {
            if (settings == null || registeredItem == null) return;
            // FindObjectsOfTypeAll also returns inactive objects, so mist clearers switched off
            // earlier are found again; they are matched by game object name and are active only
            // while both EnableMod and EnableMistClearing are true.
            foreach (Demister demister in Resources.FindObjectsOfTypeAll<Demister>())
            {
                if (demister && demister.gameObject.name == "WispShovelMistClear")
                    demister.gameObject.SetActive(settings.EnableMod.Value && settings.EnableMistClearing.Value);
            }
        }

        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterItem;
            if (settings != null)
            {
                settings.EnableMistClearing.SettingChanged -= OnMistSettingChanged;
                settings.EnableMod.SettingChanged -= OnMistSettingChanged;
            }
            if (actions) Destroy(actions);
            if (preview) Destroy(preview);
            if (controls) Destroy(controls);
            terrainNetwork?.Dispose();
            attackGuard?.Dispose();
            rules?.Dispose();
            visuals?.Dispose();
            NativeShovelMenu.Dispose();
        }
    }
}
