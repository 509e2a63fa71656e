/*
 * Bends a UI graphic's mesh into a circular arc. Each vertex's x, as a fraction of the rect width,
 * becomes a rotation about the local origin, and its height above a circle of the given radius
 * becomes its distance from that origin.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("UI/Effects/ArcEffect")]
public class ArcMeshEffect : BaseMeshEffect
{
    [SerializeField]
    public float radius = 100;
    [SerializeField]
    public float wrapAngle = 90;
    [SerializeField]
    public bool offsetByRadius = true;

    public override void ModifyMesh(VertexHelper vertexHelper)
    {
        if (!IsActive())
        {
            return;
        }

        var verts = new List<UIVertex>();
        vertexHelper.GetUIVertexStream(verts);

        int count = verts.Count;
        RectTransform rt = this.transform as RectTransform;

        for (int i = 0; i < count; i++)
        {
            UIVertex uiVertex = verts[i];
            // E.g. x 50 in a 200-wide rect gives 0.25, which with wrapAngle 90 becomes a rotation
            // of -22.5 degrees.
            double mCurveFactor = uiVertex.position.x / rt.rect.width;

            uiVertex.position = new Vector3(0f, radius + uiVertex.position.y, uiVertex.position.z);
            uiVertex.position = Quaternion.Euler(0f, 0f, (float)(-wrapAngle * mCurveFactor)) * uiVertex.position;

            if (offsetByRadius)
            {
                // Moves the arc back down so that a vertex at x 0 keeps its original y.
                uiVertex.position -= new Vector3(0, radius, 0);
            }

            verts[i] = uiVertex;
        }

        // Replacing old verts with new ones
        vertexHelper.Clear();
        vertexHelper.AddUIVertexTriangleStream(verts);
    }
}
