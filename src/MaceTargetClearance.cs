using UnityEngine;

namespace Mace;

/// <summary>
/// 目标净空：目标最低实心碰撞体底部到其下方可站立支撑面的高度，用于从落差中扣除并判定空中命中。
/// </summary>
internal static class MaceTargetClearance
{
    private const float DefaultRayDistance = 10f;
    // The ray starts this far above the bottom, as the mace's own ground test does, so a floor
    // the target rests on is still hit.
    private const float RayLift = 0.1f;
    private static readonly RaycastHit[] Hits = new RaycastHit[32];

    /// <summary>
    /// Valid is false when no support lies within reach; Clearance is then 0.
    /// </summary>
    internal readonly struct Result
    {
        public readonly float Clearance;
        public readonly bool Valid;

        public Result(float clearance, bool valid)
        {
            Clearance = clearance;
            Valid = valid;
        }
    }

    /// <summary>
    /// False only when there is nothing to measure: no target, or no enabled non-trigger collider
    /// on it.
    /// </summary>
    internal static bool TryGet(Enemy? target, MaceSettings? settings, PhysGrabObject self, out Result result)
    {
        result = default;
        if (target == null) return false;

        Collider? lowest = null;
        foreach (var collider in target.GetComponentsInChildren<Collider>(false))
        {
            if (collider == null || !collider.enabled || collider.isTrigger) continue;
            if (lowest == null || collider.bounds.min.y < lowest.bounds.min.y) lowest = collider;
        }
        if (lowest == null) return false;

        float reach = settings != null ? settings.targetClearanceRayDistance : 0f;
        if (float.IsNaN(reach) || float.IsInfinity(reach) || reach <= 0f) reach = DefaultRayDistance;

        var bounds = lowest.bounds;
        var bottom = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
        if (!MaceBehaviour.TryFindGround(bottom + Vector3.up * RayLift, reach + RayLift, MaceBehaviour.GroundLayerMask, self, Hits, out float groundY))
        {
            result = new Result(0f, false);
            return true;
        }

        result = new Result(Mathf.Max(0f, bottom.y - groundY), true);
        return true;
    }
}
