/*
 * Reads enemy health and formats one multi-line log entry per mace hit, covering damage, the
 * height curve, energy cost, health change and swing session. CaptureHealth is called before and
 * after a hit to produce two HealthSnapshots, which LogEnemyHit later compares. Both entry points
 * catch every exception, report only the first through WarnFailureOnce, and return a default or
 * nothing, so diagnostic failures never reach the caller. The damage-resistance field is resolved
 * by name once and cached in static fields shared by all calls.
 */
using System;
using System.Globalization;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Mace;

/// <summary>
/// 命中诊断只读取现有状态并输出 BepInEx 日志，绝不改变 patch 行为。
/// 任何诊断失败（包括反射不可用）都静默降级，不影响命中。
/// </summary>
internal static class MaceHitDiagnostics
{
    /// <summary>
    /// Valid is false in default(HealthSnapshot), which marks a capture that found no enemy or
    /// health; the formatter then prints N/A instead of zeros.
    /// </summary>
    internal readonly struct HealthSnapshot
    {
        public readonly bool Valid;
        public readonly int HealthCurrent;
        public readonly float DamageResistance;

        public HealthSnapshot(bool valid, int healthCurrent, float damageResistance)
        {
            Valid = valid;
            HealthCurrent = healthCurrent;
            DamageResistance = damageResistance;
        }
    }

    /// <summary>
    /// Cached accessor for the damageResistance field, looked up by name; the flag beside it
    /// records that resolution already happened, so the lookup cost is paid once.
    /// </summary>
    private static AccessTools.FieldRef<EnemyHealth, float>? _damageResistanceRef;
    private static bool _damageResistanceRefResolved;
    /// <summary>
    /// Set on the first failure, so every later failure stays silent for the rest of the process.
    /// </summary>
    private static bool _failureWarned;

    internal static HealthSnapshot CaptureHealth(Enemy? enemy)
    {
        try
        {
            if (enemy == null) return default;
            if (!enemy.HasHealth) return default;

            var health = enemy.Health;
            if (health == null) return default;

            return new HealthSnapshot(true, health.healthCurrent, ReadDamageResistance(health));
        }
        catch (Exception e)
        {
            WarnFailureOnce(e);
            return default;
        }
    }

    private static float ReadDamageResistance(EnemyHealth health)
    {
        // If FieldRefAccess throws here, the resolved flag stays false and the next capture tries
        // again; CaptureHealth catches the exception and returns an invalid snapshot.
        if (!_damageResistanceRefResolved)
        {
            _damageResistanceRef = AccessTools.FieldRefAccess<EnemyHealth, float>("damageResistance");
            _damageResistanceRefResolved = true;
        }
        return _damageResistanceRef!(health);
    }

    internal static void LogEnemyHit(
        MaceBehaviour behaviour,
        Enemy? enemy,
        int damage,
        int costDamage,
        bool costCapApplied,
        bool chargedThisHit,
        int actualCostBars,
        float batteryLifeBefore,
        float batteryLifeAfter,
        int batteryLifeIntBefore,
        int batteryLifeIntAfter,
        HealthSnapshot healthBefore,
        HealthSnapshot healthAfter,
        float rawPlayerDrop,
        float targetClearance,
        float adjustedHeight,
        bool isAirHit,
        bool clearanceValid)
    {
        try
        {
            if (behaviour == null) return;

            var settings = behaviour.Settings;
            var configBase = settings != null ? settings.baseDamage : 0;
            var effectiveBase = behaviour.EffectiveBaseDamage;

            var deadHeight = settings != null ? settings.deadHeight : float.NaN;
            var damagePerMeter = settings != null ? settings.damagePerMeter : float.NaN;
            var kneeDamage = settings != null ? settings.kneeDamage : 0;

            // Only the knee heights, slopes and second knee damage are used from this call; any
            // value that comes back NaN or infinite is treated below as absent and printed as N/A.
            MaceBalance.TryComputeKneeInfo(
                settings,
                effectiveBase,
                out var kneeHeight,
                out var segment2Slope,
                out var secondKneeDamage,
                out _,
                out var secondKneeHeight,
                out var segment3Slope);

            var attacker = behaviour.LockedAttacker;
            var time = Time.time;
            var swingSeq = behaviour.SwingSeq;
            var swingIdleGap = behaviour.SwingIdleGap;
            var swingContinued = behaviour.SwingContinued;

            var segmentLabel = DescribeCurveSegment(adjustedHeight, deadHeight, kneeHeight, secondKneeHeight);

            string crossed;
            var hasKnee = IsFinite(kneeHeight);
            var hasSecond = IsFinite(secondKneeHeight);
            // Crossing uses a strict >, so a height exactly on a knee does not count as crossed,
            // even though DescribeCurveSegment already labels it the higher segment. Example: with
            // knees at 5.83 m and 8.33 m, height 9 gives 第一/第二拐点 and height 5.83 gives 无.
            if (!hasKnee && !hasSecond)
            {
                crossed = "N/A";
            }
            else
            {
                string knees = "";
                if (hasKnee && adjustedHeight > kneeHeight) knees = "第一";
                if (hasSecond && adjustedHeight > secondKneeHeight) knees = knees.Length == 0 ? "第二" : knees + "/第二";
                crossed = knees.Length == 0 ? "无" : knees + "拐点";
            }

            var special = settings != null
                ? YesNo(MaceBalance.IsSpecial(damage, settings, effectiveBase))
                : "N/A";

            string healthPart;
            string healthActual;
            string healthResistance;
            // Actual damage is before minus after, so 300 then 150 gives 150; it is computed only
            // when both snapshots are valid. Resistance prefers the pre-hit reading and falls back
            // to the post-hit one.
            if (healthBefore.Valid && healthAfter.Valid)
            {
                healthPart = I(healthBefore.HealthCurrent) + "->" + I(healthAfter.HealthCurrent);
                healthActual = I(healthBefore.HealthCurrent - healthAfter.HealthCurrent);
                healthResistance = F2(healthBefore.DamageResistance);
            }
            else
            {
                healthPart = healthBefore.Valid
                    ? I(healthBefore.HealthCurrent) + "->N/A"
                    : healthAfter.Valid ? "N/A->" + I(healthAfter.HealthCurrent) : "N/A";
                healthActual = "N/A";
                if (healthBefore.Valid)
                {
                    healthResistance = F2(healthBefore.DamageResistance);
                }
                else if (healthAfter.Valid)
                {
                    healthResistance = F2(healthAfter.DamageResistance);
                }
                else
                {
                    healthResistance = "N/A";
                }
            }

            // Remaining HP in the energy line is the pre-hit value, not the post-hit one.
            var remainingHealth = healthBefore.Valid ? I(healthBefore.HealthCurrent) : "N/A";

            var enemyName = enemy != null ? enemy.name : "<N/A>";
            var attackerName = attacker != null ? attacker.name : "<无>";
            var masterOrSingle = SemiFunc.IsMasterClientOrSingleplayer();

            var soundTier = isAirHit ? "空中" : "普通档";

            // The entry is four lines joined with Environment.NewLine and written in one LogInfo
            // call, so the whole entry forms a single log record.
            var sb = new System.Text.StringBuilder(512);
            sb.Append("[MaceHit] 伤害=").Append(I(damage))
              .Append(" 高度=").Append(F2(adjustedHeight)).Append('m')
              .Append("（原始").Append(F2(rawPlayerDrop)).Append(" - 净空")
              .Append(F2(targetClearance)).Append("，有效=").Append(B(clearanceValid)).Append('）')
              .Append(" | 目标=").Append(enemyName)
              .Append(" | 曲线=").Append(segmentLabel)
              .Append(" | 特殊=").Append(special)
              .Append(" | 音效=").Append(soundTier)
              .Append(" | 主机=").Append(B(masterOrSingle));
            sb.Append(Environment.NewLine);

            sb.Append("[MaceHit]   曲线: 有效基础=").Append(I(effectiveBase));
            // The configured base is shown only when it differs from the effective base, for
            // example 有效基础=120(配置=100).
            if (configBase != effectiveBase)
            {
                sb.Append("(配置=").Append(I(configBase)).Append(')');
            }
            sb.Append(" 起步=").Append(IsFinite(deadHeight) ? F2(deadHeight) + "m" : "N/A")
              .Append(" | ").Append(FormatSegment("第一段", damagePerMeter, kneeDamage, kneeHeight))
              .Append(" | ").Append(FormatSegment("第二段", segment2Slope, secondKneeDamage, secondKneeHeight))
              .Append(" | ");
            sb.Append(IsFinite(segment3Slope) ? "第三段 " + F2(segment3Slope) + "/m" : "第三段 N/A");
            sb.Append(" | 越过=").Append(crossed);
            sb.Append(Environment.NewLine);

            sb.Append("[MaceHit]   能量: 计费=").Append(I(costDamage)).Append("/阈值=")
              .Append(settings != null ? I(settings.heavyCostDamageThreshold) : "N/A")
              .Append(" 重扣=").Append(Plugin.HeavyCostEnabled ? "开" : "关")
              .Append(" | 扣").Append(I(actualCostBars)).Append("格 ")
              .Append(I(batteryLifeIntBefore)).Append("→").Append(I(batteryLifeIntAfter))
              .Append(" (").Append(F1(batteryLifeBefore)).Append("→").Append(F1(batteryLifeAfter)).Append(')')
              .Append(" | 封顶=").Append(YesNo(costCapApplied))
              .Append(" 剩余HP=").Append(remainingHealth)
              .Append(" 本次扣费=").Append(YesNo(chargedThisHit));
            sb.Append(Environment.NewLine);

            sb.Append("[MaceHit]   结果: 生命 ").Append(healthPart)
              .Append(" (实际=").Append(healthActual)
              .Append(" 抗性=").Append(healthResistance)
              .Append(')')
              .Append(" | 挥击#").Append(I(swingSeq)).Append(' ')
              .Append(swingContinued ? "续挥" : "新挥击")
              .Append(" gap=").Append(F2(swingIdleGap)).Append('s')
              .Append(" | time=").Append(F2(time))
              .Append(" | 攻击者=").Append(attackerName);

            // If Plugin.Log is null, the entry is dropped without any output.
            Plugin.Log?.LogInfo(sb.ToString());
        }
        catch (Exception e)
        {
            WarnFailureOnce(e);
        }
    }

    /// <summary>
    /// Logs only the exception message, not the stack trace.
    /// </summary>
    private static void WarnFailureOnce(Exception e)
    {
        if (_failureWarned) return;
        _failureWarned = true;
        Plugin.Log?.LogWarning("[MaceHit] 命中诊断读取/格式化失败（已忽略，不影响命中）：" + e.Message);
    }

    /// <summary>
    /// A height exactly on a boundary gets the higher label; for example, a height equal to
    /// deadHeight reads "第一段". Checks go upward; without a usable second knee the curve keeps its
    /// second segment, so every height past the first knee reads "第二段".
    /// </summary>
    private static string DescribeCurveSegment(float height, float deadHeight, float kneeHeight, float secondKneeHeight)
    {
        if (!IsFinite(height) || !IsFinite(deadHeight)) return "N/A";
        if (height < deadHeight) return "基础段";
        // Without a finite first knee, no height above deadHeight can be placed in a segment, so
        // the label is N/A rather than a guess.
        if (!IsFinite(kneeHeight)) return "N/A";
        if (height < kneeHeight) return "第一段";
        return !IsFinite(secondKneeHeight) || height < secondKneeHeight ? "第二段" : "第三段";
    }

    private static string FormatSegment(string name, float slope, float damage, float atHeight)
    {
        bool hasSlope = IsFinite(slope);
        bool hasDmg = IsFinite(damage) && IsFinite(atHeight);
        if (!hasSlope && !hasDmg) return name + " N/A";
        var sb = new System.Text.StringBuilder(32);
        sb.Append(name);
        if (hasSlope) sb.Append(' ').Append(F2(slope)).Append("/m");
        if (hasDmg) sb.Append(" → ").Append(N(damage)).Append('@').Append(F2(atHeight)).Append('m');
        return sb.ToString();
    }

    /// <summary>
    /// All float formatters use the invariant culture, so the decimal separator is a dot in every
    /// locale, and they print N/A for NaN or infinity.
    /// </summary>
    private static string F1(float value)
    {
        if (!IsFinite(value)) return "N/A";
        return value.ToString("F1", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Whole numbers drop their decimals when the value is within 0.005 of an integer: 350.002
    /// prints 350, while 349.5 prints 349.50.
    /// </summary>
    private static string N(float value)
    {
        if (!IsFinite(value)) return "N/A";
        var rounded = Mathf.Round(value);
        if (Mathf.Abs(value - rounded) < 0.005f)
        {
            return rounded.ToString("F0", CultureInfo.InvariantCulture);
        }
        return value.ToString("F2", CultureInfo.InvariantCulture);
    }

    private static string YesNo(bool value) => value ? "是" : "否";

    private static string F2(float value)
    {
        if (!IsFinite(value)) return "N/A";
        return value.ToString("F2", CultureInfo.InvariantCulture);
    }

    private static string I(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// B prints English True/False while YesNo prints 是/否; each field in the entry uses one or the
    /// other.
    /// </summary>
    private static string B(bool value) => value ? "True" : "False";

    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
