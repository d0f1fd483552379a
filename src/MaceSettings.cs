/*
 * Designer-editable asset holding the mace's damage curve, energy cost, primary and area stun and
 * force, height reporting and swing-session values; instances are created from the Mace menu. It
 * only stores values, and other code reads them: the hurt patch applies the primary stun, force
 * and torque on special hits, and the diagnostics print the curve and cost threshold.
 */
using UnityEngine;

namespace Mace;

/// <summary>
/// 挥击曲线：
/// 高度 ≤ deadHeight → 基础段 baseDamage；之后以固定每米斜率 damagePerMeter 上涨；
/// 达到 kneeDamage 拐点后，使用 postKneeSlopeScale 下调斜率，
/// 直到 secondKneeDamage 第二拐点后再次使用 secondKneeSlopeScale。
/// 注意：旧资产没有第二拐点字段（两项均读到 0）时回退到 500/0.5，不会把第二拐点关闭。
/// </summary>
[CreateAssetMenu(fileName = "MaceSettings", menuName = "Mace/Mace Settings")]
public class MaceSettings : ScriptableObject
{
    [Tooltip("每次挥击首次命中时在 BepInEx 日志记录有效高度与伤害，用于校准四跳高度。")]
    public bool debugHeightLogging = false;

    [Header("伤害与高度曲线")]
    [Tooltip("高度不超过 deadHeight 时的固定伤害。")]
    public int baseDamage = 100;
    [Tooltip("开始按高度增伤的基准高度（米）。默认 2.5m，让普通单跳保持基础伤害。")]
    public float deadHeight = 2.5f;
    /// <summary>
    /// With the defaults, the first segment starts at 100 at 2.5 m and rises 75 per metre, reaching
    /// the 350 knee at 2.5 + 250 / 75 ≈ 5.83 m.
    /// </summary>
    [Tooltip("拐点前每高出 1 米增加的伤害；默认 75，与基础100、四跳约6.67m=400配套。")]
    public float damagePerMeter = 75f;
    [Tooltip("曲线拐点处的伤害。超过拐点后斜率按 postKneeSlopeScale 收窄。")]
    public int kneeDamage = 350;
    /// <summary>
    /// After the knee the slope is 75 × 0.8 = 60 per metre, so 400 is reached about 50 / 60 ≈ 0.83
    /// m above the knee, near 6.67 m.
    /// </summary>
    [Tooltip("拐点后斜率比例。默认 0.8：拐点前75/m、之后60/m，约5.83m=350、6.67m=400。")]
    [Range(0f, 1f)]
    public float postKneeSlopeScale = 0.8f;

    [Header("第二伤害拐点")]
    [Tooltip("第二拐点处的伤害值（不是高度）。超过该伤害后斜率按 secondKneeSlopeScale 再次收窄。默认 500。旧资产缺少字段（两项均读到 0）时回退代码默认 500/0.5，不会意外禁用第二拐点。")]
    public float secondKneeDamage = 500f;
    [Tooltip("第二拐点后斜率相对“第一拐点后斜率”的比例。默认 0.5（60/m × 0.5 = 30/m）；0 表示 500 伤害后不再增长。")]
    [Range(0f, 1f)]
    public float secondKneeSlopeScale = 0.5f;

    [Header("充能消耗")]
    [Tooltip("伤害超过该值时按重击计费，否则按普通攻击计费。")]
    public int heavyCostDamageThreshold = 200;
    [Tooltip("普通攻击消耗的充能格数。")]
    public int normalCostBars = 1;
    [Tooltip("重击消耗的充能格数。")]
    public int heavyCostBars = 2;

    [Header("主目标命中")]
    [Tooltip("主目标被命中的眩晕时长（秒）。")]
    public float primaryStunTime = 5f;
    [Tooltip("主目标命中时的击退力度。")]
    public float primaryHitForce = 30f;
    [Tooltip("主目标命中时的扭矩。")]
    public float primaryHitTorque = 15f;

    [Header("范围冲击")]
    [Tooltip("范围冲击半径（米）。")]
    public float aoeRadius = 6f;
    [Tooltip("范围冲击造成的眩晕时长（秒）。")]
    public float aoeStunTime = 2f;
    [Tooltip("范围冲击的水平/径向力度。")]
    public float aoeHitForce = 25f;
    [Tooltip("范围冲击的向上力度。")]
    public float aoeUpwardForce = 8f;
    [Tooltip("范围冲击的扭矩。")]
    public float aoeHitTorque = 10f;

    [Header("高度上报与延迟")]
    [Tooltip("本地高度上报的最小间隔（秒）。")]
    public float heightReportInterval = 0.1f;
    [Tooltip("落地后保留本次落差的宽限时间；挥击快照会在整个本次 Swinging 期间保留。")]
    public float landingGrace = 0.5f;
    [Tooltip("远端高度数据的最大有效时长（秒），超过视为过期。")]
    public float remoteHeightMaxAge = 0.35f;
    [Tooltip("从玩家位置向下寻找可落脚地面的最大距离（米）；找不到时回退到原版 fallDistance。")]
    public float groundRaycastDistance = 100f;

    [Header("空中目标净空")]
    [Tooltip("从目标最低实心碰撞体向下寻找可站立支撑面的最大射线距离（米）；非法值（<=0 / NaN / Infinity）或旧资产读到 0 时回退 10 米。")]
    public float targetClearanceRayDistance = 10f;
    [Tooltip("目标净空大于该值（米）时视为空中命中并改播空中音效；非法值或旧资产读到 0 时回退 0.5 米。")]
    public float airHitClearanceThreshold = 0.5f;

    [Header("连续挥动会话")]
    [Tooltip("离开 Swinging 后在该窗口（秒）内重新进入视为同一次连续挥动；只有超过窗口才重新计费/锁伤。")]
    public float swingContinuationGrace = 0.3f;
}
