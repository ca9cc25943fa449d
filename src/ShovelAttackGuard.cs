/*
 * Cancels any attack started by a humanoid whose right-hand item is the shovel, recognised by its
 * shared name token. The Harmony prefix on StartAttack sets the result to false and skips the
 * game's method, while other items attack normally. The right-hand field is reflected once,
 * construction fails if it is missing, and Dispose removes the patch.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace WispShovel.Valheim
{
    public sealed class ShovelAttackGuard : IDisposable
    {
        private readonly Harmony harmony = new Harmony("org.wispshovel.attackguard");
        private static readonly FieldInfo RightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");

        public ShovelAttackGuard()
        {
            if (RightItem == null) throw new InvalidOperationException("Cannot find the equipped right-hand item field.");
            harmony.Patch(
                AccessTools.Method(typeof(Humanoid), "StartAttack", new[] { typeof(Character), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(ShovelAttackGuard), "Prefix"));
        }

        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            ItemDrop.ItemData equipped = RightItem.GetValue(__instance) as ItemDrop.ItemData;
            if (equipped?.m_shared == null || equipped.m_shared.m_name != ShovelItemFactory.NameToken) return true;
            __result = false;
            return false;
        }

        public void Dispose()
        {
            harmony.UnpatchSelf();
        }
    }
}
