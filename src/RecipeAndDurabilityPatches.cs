/*
 * Makes the shovel's recipe costs, durability and recipe visibility follow ShovelConfig through
 * Harmony patches on Requirement.GetAmount, ItemData.GetMaxDurability and
 * Player.GetAvailableRecipes. The patch methods are static, so the active config, the recipe and
 * the requirement-to-column map live in static fields, and only one instance may be installed at a
 * time. Dispose unpatches and clears those fields so another instance can be built. The prefixes
 * let the game's method run for anything that is not the shovel or has a quality outside 1–4.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace WispShovel.Valheim
{
    public sealed class RecipeAndDurabilityPatches : IDisposable
    {
        private static ShovelConfig settings;
        private static Recipe shovelRecipe;
        /// <summary>
        /// Maps each of the shovel recipe's requirements to its column in ShovelConfig's cost
        /// table; requirements not in the map are left to the game.
        /// </summary>
        private static readonly Dictionary<Piece.Requirement, int> Requirements = new Dictionary<Piece.Requirement, int>();

        private readonly Harmony harmony;
        private readonly ShovelConfig config;
        private readonly Piece.Requirement[] recipeRequirements;
        private bool disposed;

        public RecipeAndDurabilityPatches(ShovelConfig config, Recipe recipe)
        {
            if (config == null) throw new ArgumentNullException("config");
            if (recipe == null) throw new ArgumentNullException("recipe");
            if (settings != null) throw new InvalidOperationException("Shovel rules are already installed.");
            if (recipe.m_resources == null || recipe.m_resources.Length != 4)
                throw new ArgumentException("Expected requirements in Silver, Iron, RoundLog, Demister order.", "recipe");

            // Everything is validated before any static state is set; entries must be distinct
            // because they become dictionary keys, and a duplicate would make Add throw halfway
            // through.
            HashSet<Piece.Requirement> unique = new HashSet<Piece.Requirement>();
            for (int i = 0; i < recipe.m_resources.Length; i++)
            {
                if (recipe.m_resources[i] == null || !unique.Add(recipe.m_resources[i]))
                    throw new ArgumentException("Recipe requirements must be distinct and non-null.", "recipe");
            }

            harmony = new Harmony("org.wispshovel.rules");
            this.config = config;
            recipeRequirements = recipe.m_resources;
            settings = config;
            shovelRecipe = recipe;
            for (int i = 0; i < recipe.m_resources.Length; i++)
                Requirements.Add(recipe.m_resources[i], i);

            try
            {
                harmony.Patch(AccessTools.Method(typeof(Piece.Requirement), "GetAmount", new[] { typeof(int) }),
                    prefix: new HarmonyMethod(typeof(RecipeAndDurabilityPatches), "RequirementPrefix"));
                harmony.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), "GetMaxDurability", new[] { typeof(int) }),
                    prefix: new HarmonyMethod(typeof(RecipeAndDurabilityPatches), "DurabilityPrefix"));
                harmony.Patch(AccessTools.Method(typeof(Player), "GetAvailableRecipes", new[] { typeof(List<Recipe>).MakeByRefType() }),
                    postfix: new HarmonyMethod(typeof(RecipeAndDurabilityPatches), "AvailableRecipesPostfix"));
            }
            catch
            {
                // If any patch cannot be applied, patches already made and the static state are
                // undone before rethrowing, so nothing stays half installed.
                harmony.UnpatchSelf();
                Requirements.Clear();
                settings = null;
                shovelRecipe = null;
                throw;
            }
        }

        private void UpdateRecipeAmounts(object sender, EventArgs args)
        {
            for (int i = 0; i < recipeRequirements.Length; i++)
                recipeRequirements[i].m_amount = config.GetResourceCost(1, i);
        }

        private static bool RequirementPrefix(Piece.Requirement __instance, int __0, ref int __result)
        {
            int resource;
            // __0 is the quality level; for example, quality 3 on the requirement in column 1
            // returns recipe[2,1], which is 3.
            if (settings == null || __0 < 1 || __0 > 4 || !Requirements.TryGetValue(__instance, out resource)) return true;
            __result = settings.GetResourceCost(__0, resource);
            return false;
        }

        private static bool DurabilityPrefix(ItemDrop.ItemData __instance, int __0, ref float __result)
        {
            // The shovel is recognised by its shared name token, so every copy is covered; quality
            // 2 gives Durability[1], which is 400 by default.
            if (settings == null || __0 < 1 || __0 > 4 || __instance.m_shared == null || __instance.m_shared.m_name != ShovelItemFactory.NameToken) return true;
            __result = settings.Durability[__0 - 1];
            return false;
        }

        private static void AvailableRecipesPostfix(Player __instance, List<Recipe> __0)
        {
            // When the quality-1 cost in column 3 is above zero (1 in the table), the recipe is
            // dropped from the available list until the player knows the material of that
            // requirement's item; the constructor guarantees that index 3 exists.
            if (shovelRecipe == null || settings == null || settings.GetResourceCost(1, 3) <= 0) return;
            ItemDrop demister = shovelRecipe.m_resources[3].m_resItem;
            if (!demister || demister.m_itemData?.m_shared == null || !__instance.IsKnownMaterial(demister.m_itemData.m_shared.m_name))
                __0.Remove(shovelRecipe);
        }

        public void Dispose()
        {
            if (disposed) return;
            harmony.UnpatchSelf();
            Requirements.Clear();
            settings = null;
            shovelRecipe = null;
            disposed = true;
        }
    }
}
