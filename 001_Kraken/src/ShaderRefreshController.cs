/*
 * On start, refreshes the shader of each listed material once.
 */
using JALMELIO.Extension;
using UnityEngine;

public class ShaderRefreshController : MonoBehaviour
{
    public Material[] materials;

    void Start()
    {
        foreach (var material in materials)
        {
            material.RefreshShader();
        }
    }
}
