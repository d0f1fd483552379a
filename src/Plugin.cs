using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace Mace;

/// <summary>
/// BepInEx 入口：绑定配置并应用本程序集内的全部 Harmony patch。
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BaseUnityPlugin
{
    internal const string PluginGuid = "mace";
    internal const string PluginName = "Mace";
    internal const string PluginVersion = "1.0.0";

    internal static ManualLogSource? Log;

    private static ConfigEntry<bool>? _detailedHitLogging;
    private static ConfigEntry<bool>? _heavyCost;
    private static ConfigEntry<int>? _baseDamage;

    internal static bool DetailedHitLoggingEnabled => _detailedHitLogging != null && _detailedHitLogging.Value;

    // Unbound (before Awake) reads as the entry's default, on.
    internal static bool HeavyCostEnabled => _heavyCost == null || _heavyCost.Value;

    /// <summary>
    /// A base damage entry above 0 replaces the asset's baseDamage; 0 keeps the asset's. No
    /// settings and no entry give 0. Never throws.
    /// </summary>
    internal static int ResolveBaseDamage(MaceSettings? settings)
    {
        int configured = _baseDamage != null ? _baseDamage.Value : 0;
        if (configured > 0) return configured;
        return settings != null ? settings.baseDamage : 0;
    }

    private void Awake()
    {
        Log = Logger;
        _detailedHitLogging = Config.Bind("Debug", "DetailedHitLogging", false, "每次命中输出四行 [MaceHit] 诊断日志。");
        _heavyCost = Config.Bind("Balance", "HeavyCost", true, "开启时重击按 heavyCostBars 扣电，关闭时一律按 normalCostBars。");
        _baseDamage = Config.Bind("Balance", "BaseDamage", 0, "基础伤害；0 表示使用 MaceSettings 资产的 baseDamage，大于 0 时替换它。");
        new Harmony(PluginGuid).PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo("[Mace] 插件已加载 v" + PluginVersion);
    }
}
