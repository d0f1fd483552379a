/*
 * A Harmony prefix saves ItemMelee's state before SetState runs, and the postfix compares it with
 * the state afterwards, so the mace hears only real changes.
 */
using HarmonyLib;

namespace Mace;

/// <summary>
/// 监听 ItemMelee 的状态切换，把旧/新状态交给 MaceBehaviour.OnMeleeStateApplied 维护挥击会话。
/// </summary>
[HarmonyPatch(typeof(ItemMelee), "SetState")]
internal class MaceMeleeStatePatch
{
    /// <summary>
    /// Harmony hands the __state value from this prefix to the postfix of the same call.
    /// </summary>
    private static void Prefix(ItemMelee __instance, out ItemMelee.State __state)
    {
        __state = __instance.currentState;
    }

    private static void Postfix(ItemMelee __instance, ItemMelee.State __state)
    {
        if (__instance.currentState == __state) return;
        if (!MaceBehaviour.TryGet(__instance, out var behaviour) || behaviour == null) return;
        behaviour.OnMeleeStateApplied(__state, __instance.currentState);
    }
}
