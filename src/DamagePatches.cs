using HarmonyLib;
using UnityEngine;

namespace DeathRecap
{
    /// <summary>
    /// Records the damage the local player takes and notices the local player's death.
    /// The hit's totals are read in the RPC_Damage prefix; the health before each hit
    /// is taken in the ApplyDamage prefix and the hit is recorded in its postfix.
    /// </summary>
    internal static class DamagePatches
    {
        /// <summary>
        /// Runs before the game applies the hit, so the totals are read before armor and
        /// resistances change it; only hits on the local player are kept.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void RpcDamagePrefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null || __instance == null || __instance != Player.m_localPlayer) return;
                DeathRecapPlugin.PendingHit = hit;
                DeathRecapPlugin.PendingRaw = hit.GetTotalDamage();
                DeathRecapPlugin.PendingTypes = hit.m_damage;
                // Fire, poison and spirit are summed as the part of the hit that can go on as
                // damage over time.
                DeathRecapPlugin.PendingDot = hit.m_damage.m_fire + hit.m_damage.m_poison + hit.m_damage.m_spirit;
            }
            catch { }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static void ApplyDamagePrefix(Character __instance, out float __state)
        {
            // -1 tells the postfix to record nothing: another character, a dead player, or a
            // failed read.
            __state = -1f;
            try
            {
                if (__instance != null && __instance == Player.m_localPlayer && !__instance.IsDead())
                    __state = __instance.GetHealth();
            }
            catch { }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static void ApplyDamagePostfix(Character __instance, HitData hit, float __state)
        {
            // A prefix that skipped or failed leaves -1, so no hit is recorded without a health
            // value taken before it.
            if (__state < 0f || hit == null) return;
            DeathRecapPlugin.Instance?.Record(__instance, hit, __state);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static void OnDeathPostfix(Player __instance)
        {
            try
            {
                // Deaths of other players are left to the shared grave list.
                if (__instance != null && __instance == Player.m_localPlayer)
                    DeathRecapPlugin.Instance?.OnLocalDeath(__instance);
            }
            catch { }
        }
    }
}
