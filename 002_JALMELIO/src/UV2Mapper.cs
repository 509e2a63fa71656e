/*
 * Packs extra per-vertex data into a UI graphic's mesh. uv1 gets each vertex's position within the
 * mesh bounds. The normal carries borderColor's rgb, and the tangent holds animationSpeed,
 * overlayAmount, animationSpeed again and highlightAlpha.
 */
using System.Collections.Generic;
using UnityEngine;

using UnityEngine.UI;

public class UV2Mapper : BaseMeshEffect
{
    public float animationSpeed = 0;
    [SerializeField]
    public Color borderColor = Color.white;
    [SerializeField]
    [Range(0f, 1f)]
    public float overlayAmount = 0.4f;
    [SerializeField]
    public float highlightAlpha = 0.2f;

    /// <summary>
    /// Clamps the value to 0..1 and rebuilds the mesh; setting the field directly does neither.
    /// </summary>
    public void SetAnimationSpeed(float animationSpeed)
    {
        this.animationSpeed = Mathf.Clamp01(animationSpeed);
        graphic.SetAllDirty();
    }

    public float GetAnimationSpeed()
    {
        return animationSpeed;
    }

    public override void ModifyMesh(VertexHelper vertexHelper)
    {
        if (!IsActive())
        {
            return;
        }

        var vertexList = new List<UIVertex>();
        vertexHelper.GetUIVertexStream(vertexList);

        int count = vertexList.Count;
        if (count == 0)
        {
            return;
        }

        Vector3 minPos = vertexList[0].position;
        Vector3 maxPos = vertexList[0].position;

        for (int i = 1; i < count; ++i)
        {
            Vector3 pos = vertexList[i].position;
            minPos = Vector3.Min(minPos, pos);
            maxPos = Vector3.Max(maxPos, pos);
        }

        float width = maxPos.x - minPos.x;
        float height = maxPos.y - minPos.y;

        for (int i = 0; i < count; ++i)
        {
            UIVertex vertexHolder = vertexList[i];

            // x is scaled by the aspect ratio so that both axes use the same unit. E.g. bounds 200
            // wide and 100 high give x from 0 to 2, and a vertex 50 from the left edge gets 0.5.
            vertexHolder.uv1.x = Mathf.Lerp(0, width / height, (vertexHolder.position.x - minPos.x) / width);
            vertexHolder.uv1.y = Mathf.Lerp(0, 1, (vertexHolder.position.y - minPos.y) / height);

            vertexHolder.normal = new Vector3(borderColor.r, borderColor.g, borderColor.b);
            vertexHolder.tangent = new Vector4(animationSpeed, overlayAmount, animationSpeed, highlightAlpha);

            vertexList[i] = vertexHolder;
        }

        vertexHelper.Clear();
        vertexHelper.AddUIVertexTriangleStream(vertexList);
    }
}
