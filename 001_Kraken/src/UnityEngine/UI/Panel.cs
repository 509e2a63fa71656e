/*
 * Draws a single quad with a vertical colour gradient, from bottomFillColor at its lower edge to
 * topFillColor at its upper edge, both multiplied by the graphic's color. fillAmount crops the
 * quad while it stays anchored at the rect's top-left corner: x trims from the right and y trims
 * from the bottom. Changing either colour property marks the vertices dirty, so OnPopulateMesh
 * rebuilds the quad.
 */
namespace UnityEngine.UI
{
	[ExecuteInEditMode, AddComponentMenu("UI/Panel")]
	public class Panel : MaskableGraphic
	{
		[SerializeField]
		private Color topFillColor = Color.white;

		[SerializeField]
		private Color bottomFillColor = Color.white;

		[SerializeField]
		private Vector2 fillAmount = new Vector2 (1f, 1f);

		public Color TopFillColor{ 
			get{ 
				return topFillColor;
			} 
			set { 
				topFillColor = value;
				SetVerticesDirty ();
			}
		}

		public Color BottomFillColor{ 
			get{ 
				return bottomFillColor;
			} 
			set { 
				bottomFillColor = value;
				SetVerticesDirty ();
			}
		}

		protected override void OnPopulateMesh(VertexHelper vh) {
			GenerateQuad (vh);
		}
		private void GenerateQuad (VertexHelper vh)
		{
			Rect adjustedRect = GetPixelAdjustedRect ();

			float x = Mathf.Clamp01 (fillAmount.x);
			// Example: fillAmount (0.5, 0.25) gives x 0.5 and y 0.75, so the quad covers the left
			// half of the width and the top quarter of the height.
			float y = 1 - Mathf.Clamp01 (fillAmount.y);

			var outer = new Vector4 (adjustedRect.x, adjustedRect.y + y * adjustedRect.height, adjustedRect.x + adjustedRect.width * x, adjustedRect.y + adjustedRect.height);
			// The first UV channel holds the quad's corners as 0 to 1 fractions of the full rect.
			var inner = new Vector4 (0, y, x, 1);

			var size = new Vector2 (adjustedRect.width, adjustedRect.height);
			var normal = Vector3.zero;
			var tangent = (Vector4)Vector3.zero;
			// Colours apply to the cropped quad's edges, so the full gradient always spans the
			// visible area.
			Color32[] colors = new Color32[]{ color * bottomFillColor, color * topFillColor };

			vh.Clear ();

			// Vertices go bottom-left, top-left, top-right, bottom-right, matching the two
			// triangles below.
			vh.AddVert (new Vector3(outer.x, outer.y), colors[0], new Vector2(inner.x, inner.y), size, normal, tangent);
			vh.AddVert (new Vector3(outer.x, outer.w), colors[1], new Vector2(inner.x, inner.w), size, normal, tangent);
			vh.AddVert (new Vector3(outer.z, outer.w), colors[1], new Vector2(inner.z, inner.w), size, normal, tangent);
			vh.AddVert (new Vector3(outer.z, outer.y), colors[0], new Vector2(inner.z, inner.y), size, normal, tangent);

			vh.AddTriangle (0, 1, 2);
			vh.AddTriangle (2, 3, 0);
		}
	}
}
