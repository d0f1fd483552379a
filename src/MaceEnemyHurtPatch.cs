/*
 * Rewrites the damage that a mace-tagged HurtCollider applies to an enemy, along with the stun and
 * knockback for special hits, and then puts the collider's own values back. Prefix acts only on
 * the master client or in single player, and only for colliders that MaceBehaviour.TryGet
 * recognises. In every other case __state stays null, and Postfix and Finalizer do nothing. The
 * HurtState carries the original fields, the computed damage and the pre-hit health from Prefix on
 * to Postfix and Finalizer, so the override lasts for exactly one original call.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Mace;

/// <summary>
/// 拦截 HurtCollider.EnemyHurt，将 Enemy 路径伤害改写为 Mace 伤害。
/// Patch 是进程级的，因此 Prefix/Postfix 通过实例标记判断是否接管本次调用。
/// </summary>
[HarmonyPatch(typeof(HurtCollider), "EnemyHurt", new[] { typeof(Enemy) })]
internal class MaceEnemyHurtPatch
{
    // Per-call snapshot handed between the Harmony hooks through __state; Restored stops the
    // Finalizer from writing the fields a second time after Postfix has already restored them.
    internal sealed class HurtState
    {
        public MaceBehaviour? Behaviour;
        public int Damage;
        public int EnemyDamage;
        public bool EnemyStun;
        public float EnemyStunTime;
        public EnemyType EnemyStunType;
        public float EnemyHitForce;
        public float EnemyHitTorque;
        public MaceHitDiagnostics.HealthSnapshot HealthBefore;
        public bool Restored;
    }

    private static bool Prefix(HurtCollider __instance, Enemy _enemy, out HurtState? __state)
    {
        __state = null;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return true;
        if (!MaceBehaviour.TryGet(__instance, out var behaviour) || behaviour == null) return true;

        var damage = behaviour.GetDamage(__instance.playerCausingHurt, _enemy);
        var state = new HurtState
        {
            Behaviour = behaviour,
            Damage = damage,
            EnemyDamage = __instance.enemyDamage,
            EnemyStun = __instance.enemyStun,
            EnemyStunTime = __instance.enemyStunTime,
            EnemyStunType = __instance.enemyStunType,
            EnemyHitForce = __instance.enemyHitForce,
            EnemyHitTorque = __instance.enemyHitTorque
        };
        // State is assigned before any collider field is overwritten, so if a later step throws,
        // the Finalizer still has the originals to put back.
        __state = state;
        state.HealthBefore = MaceHitDiagnostics.CaptureHealth(_enemy);

        __instance.enemyDamage = damage;
        if (MaceBalance.IsSpecial(damage, behaviour.Settings, behaviour.EffectiveBaseDamage))
        {
            __instance.enemyStun = true;
            __instance.enemyStunTime = behaviour.Settings.primaryStunTime;
            __instance.enemyStunType = EnemyType.Level4;
            __instance.enemyHitForce = behaviour.Settings.primaryHitForce;
            __instance.enemyHitTorque = behaviour.Settings.primaryHitTorque;
        }
        // Always returns true, so the game's EnemyHurt still runs and reads the substituted
        // values.
        return true;
    }

    private static void Postfix(HurtCollider __instance, Enemy _enemy, HurtState? __state, bool __result)
    {
        if (__state == null) return;
        Restore(__instance, __state);
        // Restoring comes first, so the collider is back to normal even when the hurt did not land
        // (false result); only a landed hit is reported to the behaviour.
        if (!__result || __state.Behaviour == null) return;

        var healthAfter = MaceHitDiagnostics.CaptureHealth(_enemy);
        __state.Behaviour.OnEnemyHurt(_enemy, __state.Damage, __state.HealthBefore, healthAfter);
    }

    // Runs even when EnemyHurt or Postfix throws; returning the same exception lets it propagate
    // unchanged once the fields are restored.
    private static Exception? Finalizer(HurtCollider __instance, HurtState? __state, Exception? __exception)
    {
        if (__state != null && !__state.Restored) Restore(__instance, __state);
        return __exception;
    }

    private static void Restore(HurtCollider instance, HurtState state)
    {
        instance.enemyDamage = state.EnemyDamage;
        instance.enemyStun = state.EnemyStun;
        instance.enemyStunTime = state.EnemyStunTime;
        instance.enemyStunType = state.EnemyStunType;
        instance.enemyHitForce = state.EnemyHitForce;
        instance.enemyHitTorque = state.EnemyHitTorque;
        state.Restored = true;
    }
}
