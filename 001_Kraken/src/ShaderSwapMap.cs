/*
 * An asset that maps shaders to replacements by name. OnEnable builds a lookup from each pair's
 * original shader name, and the swap methods replace a material's shader when its name is in that
 * lookup.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Replaces shaders on materials according to the configured shader pairs
/// </summary>
public class ShaderSwapMap : ScriptableObject
{
    [System.Serializable]
    public class ShaderPair
    {
        public Shader originalShader;
        public Shader swapShader;
    }


    public ShaderPair[] swapPairs;
    
    private Dictionary<string, Shader> internalShaderSwapMap = new Dictionary<string, Shader>();
    
    void OnEnable()
    {
        internalShaderSwapMap.Clear();
        
        for (int i = 0; i < swapPairs.Length; i++)
        {
            var sandwich = swapPairs[i];
            // Keying by name lets any shader with that name match; a later pair with a duplicate
            // name overwrites an earlier one.
            internalShaderSwapMap[sandwich.originalShader.name] = sandwich.swapShader;
        }
    }

    public void SwapMaterialShaders(Material[] materials)
    {
        for (int i = 0; i < materials.Length; i++)
        {
            var material = materials[i];
            SwapMaterialShader(material);
        }
    }

    public void SwapMaterialShader(Material material)
    {
        Shader swapShader = null;
        // A material whose shader has no entry keeps it unchanged.
        if (internalShaderSwapMap.TryGetValue(material.shader.name, out swapShader))
        {
            material.shader = swapShader;
        }
    }
}
