/*
 * Spawns short-lived, self-destroying particle bursts at a world position for hit, shockwave and
 * stun effects. Each spawn cleans up its inputs, builds a fresh GameObject with a non-looping
 * ParticleSystem through Create, configures the main module, and assigns the caller's material
 * through ApplyRenderer. Because automatic emission is off, particles are emitted explicitly. Hit
 * and stun emit one burst from a small sphere, while the shockwave places every particle itself on
 * a ring. A null material or a non-positive count spawns nothing.
 */
using UnityEngine;

namespace Mace;

/// <summary>
/// 程序化圆点粒子。颜色仅来自传入的 material + 每粒子白色，无硬编码颜色。
/// </summary>
internal static class MaceProceduralParticles
{
    /// <summary>
    /// Fallback sizes, used only when a caller passes NaN or infinite sizes.
    /// </summary>
    private const float DefaultHitMinSize = 0.18f;
    private const float DefaultHitMaxSize = 0.30f;
    private const float DefaultShockwaveMinSize = 0.12f;
    private const float DefaultShockwaveMaxSize = 0.24f;
    private const float DefaultStunMinSize = 0.12f;
    private const float DefaultStunMaxSize = 0.20f;

    internal static void SpawnHit(
        Vector3 position,
        Material? material,
        int count,
        float destroyDelay,
        float minSize,
        float maxSize)
    {
        if (material == null || count <= 0) return;

        SanitizeSizeRange(ref minSize, ref maxSize, DefaultHitMinSize, DefaultHitMaxSize);
        var ps = Create("MaceHitParticles", position, Quaternion.identity, scale: 1f, destroyDelay: destroyDelay);
        var main = ps.main;
        main.duration = 0.2f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.50f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 5f);
        main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
        main.startColor = Color.white;
        main.gravityModifier = 1.2f;
        // Capacity equals the burst size, so the single Emit(count) call is not truncated.
        main.maxParticles = Mathf.Max(1, count);

        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.15f;
        // A thickness of 1 spawns particles throughout the sphere's volume, not only on its
        // surface.
        shape.radiusThickness = 1f;

        ApplyRenderer(ps, material);
        PlayAndEmit(ps, count);
    }

    // 圆环平面内等面积采样：用 sqrt(U) 消除越外越稀。
    internal static void SpawnShockwave(
        Vector3 position,
        Material? material,
        float innerRadius,
        float outerRadius,
        float minHeight,
        float maxHeight,
        int count,
        float destroyDelay,
        float minSize,
        float maxSize)
    {
        if (material == null || count <= 0) return;

        SanitizeShockwaveRange(ref innerRadius, ref outerRadius, ref minHeight, ref maxHeight);
        SanitizeSizeRange(ref minSize, ref maxSize, DefaultShockwaveMinSize, DefaultShockwaveMaxSize);

        var ps = Create("MaceShockwaveParticles", position, Quaternion.identity, scale: 1f, destroyDelay: destroyDelay);
        var main = ps.main;
        main.duration = 0.3f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.75f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(5f, 9f);
        main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
        main.startColor = Color.white;
        main.gravityModifier = 0.15f;
        main.maxParticles = Mathf.Max(1, count);

        var shape = ps.shape;
        // The shape module is off because every particle's position is set explicitly through
        // EmitParams below.
        shape.enabled = false;

        ApplyRenderer(ps, material);
        // Play must come before the per-particle Emit calls; startSpeed above does not govern
        // these particles because each EmitParams supplies its own velocity.
        ps.Play(withChildren: false);

        float innerSq = innerRadius * innerRadius;
        float outerSq = outerRadius * outerRadius;
        // Squaring can overflow to infinity for very large radii; in that case sampling falls back
        // to a plain uniform radius.
        bool useAreaSampling = IsFinite(innerSq) && IsFinite(outerSq);
        for (int i = 0; i < count; i++)
        {
            float angle = Random.Range(0f, Mathf.PI * 2f);
            Vector3 dir = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            // Example: inner 1 and outer 3 draw U from [1, 9], and the midpoint U = 5 gives radius
            // 2.24 rather than 2. This pushes points outward so density per unit area stays even.
            float radius = useAreaSampling
                ? Mathf.Sqrt(Random.Range(innerSq, outerSq))
                : Random.Range(innerRadius, outerRadius);
            float height = Random.Range(minHeight, maxHeight);
            // Guards against non-finite results so an emitted position can never become NaN.
            if (!IsFinite(radius)) radius = 0f;
            if (!IsFinite(height)) height = 0f;

            // Velocity points straight out from the centre, along the same direction as the
            // offset, with a small upward lift, so the ring expands outward.
            Vector3 velocity = dir * Random.Range(5f, 9f) + Vector3.up * Random.Range(0.2f, 1.2f);
            ps.Emit(new ParticleSystem.EmitParams
            {
                position = position + dir * radius + Vector3.up * height,
                velocity = velocity
            }, 1);
        }
    }

    internal static void SpawnStun(
        Vector3 position,
        Material? material,
        int count,
        float destroyDelay,
        float minSize,
        float maxSize)
    {
        if (material == null || count <= 0) return;

        SanitizeSizeRange(ref minSize, ref maxSize, DefaultStunMinSize, DefaultStunMaxSize);
        var ps = Create("MaceStunParticles", position, Quaternion.identity, scale: 1f, destroyDelay: destroyDelay);
        var main = ps.main;
        main.duration = 0.2f;
        main.startLifetime = 0.3f;
        main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 3f);
        main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
        main.startColor = Color.white;
        main.gravityModifier = 0.6f;
        main.maxParticles = Mathf.Max(1, count);

        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.2f;

        ApplyRenderer(ps, material);
        PlayAndEmit(ps, count);
    }

    /// <summary>
    /// Non-finite or negative radii and non-finite heights become 0, and reversed pairs are swapped
    /// (inner 4 with outer 2 becomes 2..4), keeping the Random.Range bounds ordered.
    /// </summary>
    private static void SanitizeShockwaveRange(
        ref float innerRadius,
        ref float outerRadius,
        ref float minHeight,
        ref float maxHeight)
    {
        innerRadius = IsFinite(innerRadius) && innerRadius > 0f ? innerRadius : 0f;
        outerRadius = IsFinite(outerRadius) && outerRadius > 0f ? outerRadius : 0f;
        minHeight = IsFinite(minHeight) ? minHeight : 0f;
        maxHeight = IsFinite(maxHeight) ? maxHeight : 0f;
        if (innerRadius > outerRadius)
        {
            (innerRadius, outerRadius) = (outerRadius, innerRadius);
        }
        if (minHeight > maxHeight)
        {
            (minHeight, maxHeight) = (maxHeight, minHeight);
        }
    }

    /// <summary>
    /// Non-finite sizes take the defaults, negatives clamp to 0, and a reversed pair is swapped.
    /// For example, min 0.3 with max NaN and the hit defaults becomes 0.30..0.30.
    /// </summary>
    private static void SanitizeSizeRange(ref float minSize, ref float maxSize, float defaultMin, float defaultMax)
    {
        minSize = IsFinite(minSize) ? Mathf.Max(0f, minSize) : defaultMin;
        maxSize = IsFinite(maxSize) ? Mathf.Max(0f, maxSize) : defaultMax;
        if (minSize > maxSize)
        {
            (minSize, maxSize) = (maxSize, minSize);
        }
    }

    private static ParticleSystem Create(string name, Vector3 position, Quaternion rotation, float scale, float destroyDelay)
    {
        // Spawners keep no reference to this object; the Object.Destroy call below is what removes
        // it.
        var root = new GameObject(name);
        root.transform.SetPositionAndRotation(position, rotation);
        if (IsFinite(scale) && scale > 0f)
        {
            root.transform.localScale = Vector3.one * scale;
        }

        var ps = root.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.duration = 0.2f;
        main.loop = false;
        // Autoplay and emission are both off, so nothing appears until a spawner calls Play and
        // Emit.
        main.playOnAwake = false;
        // World simulation keeps emitted particles where they spawned, independent of the root's
        // transform.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = 0.4f;
        main.startSpeed = 1f;
        main.startSize = DefaultStunMaxSize;
        main.startColor = Color.white;
        main.gravityModifier = 0f;
        main.maxParticles = 32;

        var emission = ps.emission;
        emission.enabled = false;

        // The delay is at least 0.1 s, so NaN or 0.05 both become 0.1; a delay shorter than the
        // particle lifetime cuts the effect off, since destroying the root removes its particles.
        var delay = IsFinite(destroyDelay) && destroyDelay >= 0.1f ? destroyDelay : 0.1f;
        Object.Destroy(root, delay);
        return ps;
    }

    private static void ApplyRenderer(ParticleSystem ps, Material material)
    {
        var renderer = ps.GetComponent<ParticleSystemRenderer>();
        if (renderer == null) return;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sharedMaterial = material;
    }

    private static void PlayAndEmit(ParticleSystem ps, int count)
    {
        // Emit is skipped for a non-positive count, so the system is never started with nothing to
        // show.
        if (count <= 0) return;
        ps.Play(withChildren: false);
        ps.Emit(count);
    }

    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
