/*
 * Serializable pair of materials, so Unity can show and save it inside other components'
 * inspectors.
 */
using UnityEngine;

namespace Mace;

[System.Serializable]
public sealed class MaceMaterialSwap
{
    [Tooltip("正常材质。留空表示将 Broken Material 应用于所有模型材质槽，适用于 glTF 嵌入材质。")]
    public Material? healthyMaterial;
    [Tooltip("进入 Broken 状态时替换成的材质；留空则保留正常材质。")]
    public Material? brokenMaterial;
}
