/*
 * Draws an Image as a single quad with a vertical colour gradient, cropped by a two-axis fill.
 * Each property setter marks the vertices dirty, so OnPopulateMesh rebuilds the quad through
 * GenerateQuad in place of Image's own mesh.
 */
using UnityEngine.Sprites;
using UnityEngine;

namespace UnityEngine.UI
{
    [ExecuteInEditMode]
    [AddComponentMenu("UI/Image Panel")]
    public class ImagePanel : Image
    {
	    [SerializeField]
	    private Color topFillColor = Color.white;
	    
	    [SerializeField]
	    private Color bottomFillColor = Color.white;
	    
	    /// <summary>
	    /// x fills from the left edge and y from the top edge downward; both are clamped to the
	    /// range 0 to 1 when drawn.
	    /// </summary>
	    [SerializeField]
	    private Vector2 fillAmount = new Vector2 (1f, 1f);
        
        public Color TopFillColor
        {
	        get
	        {
		        return topFillColor;
	        }
	        set
	        { 
		        topFillColor = value;
				    this.SetVerticesDirty ();
	        }
        }

        public Color BottomFillColor
        {
	        get
	        {
		        return bottomFillColor;
	        }
	        set
	        { 
		        bottomFillColor = value;
				    this.SetVerticesDirty ();
	        }
        }
        
        public Vector2 FillAmount
        {
	        get
	        {
		        return fillAmount;
	        }
	        set
	        { 
		        fillAmount = value;
				    this.SetVerticesDirty ();
	        }
        }
		
		protected override void OnPopulateMesh (VertexHelper vh)
		{
			GenerateQuad (vh);
		}

		private void GenerateQuad (VertexHelper vh)
		{
			var r = GetPixelAdjustedRect ();

			// Fill values
			var fillX = Mathf.Clamp01 (fillAmount.x);
			// Example: a 200 by 100 rect at the origin with fill (0.5, 0.25) gives fillY 0.75,
			// vertex bounds (0, 75) to (100, 100) and UVs (0, 0.75) to (0.5, 1), so the texture is
			// cropped rather than squashed.
			var fillY = 1f - Mathf.Clamp01 (fillAmount.y);
			
			var v = new Vector4 (r.x, r.y + (fillY * r.height), r.x + r.width * fillX, r.y + r.height);
			var uv  = new Vector4 (0, fillY, fillX, 1);

			var scaleFactor = new Vector2 (r.width, r.height) * pixelsPerUnit;

			Vector3 pos = Vector3.zero;
			Vector4 tangent = Vector3.zero;

			// Bottom vertices take bottomFillColor and top vertices topFillColor, each multiplied
			// by the graphic colour, and the gradient is interpolated between them.
			var colors = new Color32 [] { color * bottomFillColor, color * topFillColor };

			vh.Clear ();
			vh.AddVert (new Vector3 (v.x, v.y), colors [0], new Vector2 (uv.x, uv.y), scaleFactor, pos, tangent);
			vh.AddVert (new Vector3 (v.x, v.w), colors [1], new Vector2 (uv.x, uv.w), scaleFactor, pos, tangent);
			vh.AddVert (new Vector3 (v.z, v.w), colors [1], new Vector2 (uv.z, uv.w), scaleFactor, pos, tangent);
			vh.AddVert (new Vector3 (v.z, v.y), colors [0], new Vector2 (uv.z, uv.y), scaleFactor, pos, tangent);

			// The vertices run bottom-left, top-left, top-right, bottom-right, so these two
			// triangles cover the quad.
			vh.AddTriangle (0, 1, 2);
			vh.AddTriangle (2, 3, 0);
		}
	}
}
