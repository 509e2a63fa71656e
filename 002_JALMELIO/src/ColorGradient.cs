/*
 * Colors a UI graphic's vertices with a vertical gradient. ModifyMesh finds the lowest and highest
 * vertex y, blends from bottomColor to topColor by each vertex's height between them, and rebuilds
 * the mesh from the recolored list.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("UI/Effects/ColorGradient")]
public class ColorGradient: BaseMeshEffect
{
    [SerializeField]
    public Color32 topColor = Color.white;
    [SerializeField]
    public Color32 bottomColor = Color.black;

    public void SetGradient(Color top, Color bottom)
    {
        topColor = top;
        bottomColor = bottom;
        // Marks the graphic dirty so the mesh is rebuilt and ModifyMesh applies the new colors.
        graphic.SetAllDirty();
    }

    public override void ModifyMesh(VertexHelper vertexHelper)
    {
        if (!IsActive())
        {
            return;
        }

        var vertexList = new List<UIVertex>();
        float bottomY = 0, topY = 0;
        vertexHelper.GetUIVertexStream(vertexList);

        int count = vertexList.Count;
        if (count == 0)
        {
            return;
        }

        bottomY = vertexList[0].position.y;
        topY = vertexList[0].position.y;

        for (int i = 1; i < count; i++)
        {
            float y = vertexList[i].position.y;
            if (y > topY)
            {
                topY = y;
            }
            else if (y < bottomY)
            {
                bottomY = y;
            }
        }

        float uiElementHeight = topY - bottomY;

        for (int i = 0; i < count; i++)
        {
            UIVertex vertex = vertexList[i];
            // E.g. bottomY 0, topY 100 and a vertex at y 25 give t 0.25, so the vertex gets a
            // color a quarter of the way from bottomColor to topColor.
            vertex.color = Color32.Lerp(bottomColor, topColor, (vertex.position.y - bottomY) / uiElementHeight);
            vertexList[i] = vertex;
        }

        vertexHelper.Clear();
        vertexHelper.AddUIVertexTriangleStream(vertexList);
    }
}
