/*
 * An Image that draws its nine-sliced sprite with the width cut to a fill ratio, keeping both end
 * caps whole and growing from the rect's left edge. SetProgress stores the target value and then
 * either applies it to fillRatio at once or tweens fillRatio toward it with DOTween. Every
 * fillRatio change marks the vertices dirty, so OnPopulateMesh rebuilds the mesh. Each vertex also
 * carries a second UV set holding its position in the cropped rect, with x scaled by the aspect
 * ratio. The vertex normal's x component holds the overlay speed, which is zero unless Animated is
 * set.
 */
using UnityEngine;
using UnityEngine.Sprites;

namespace UnityEngine.UI
{

	using DG.Tweening;

	public class ProgressBar : Image {
		
		#region Variables
		[SerializeField]
		[Range(0f,1f)]
		private float progress = 1f;
		
		[SerializeField]
		[Range(0f,1f)]
		private float overlayAnimationSpeed = 1f;

		/// <summary>
		/// Shared by every instance, and fully rewritten in GenerateSlicedSprite before each read.
		/// </summary>
		private static readonly Vector2[] s_VertScratch = new Vector2[4];
		private static readonly Vector2[] s_UVScratch = new Vector2[4];
		private static readonly Vector2[] s_UV1Scratch = new Vector2[4];

		/// <summary>
		/// Holds overlayAnimationSpeed while Animated is true and 0 otherwise. It is copied only
		/// when Animated is set, so later changes to overlayAnimationSpeed need another assignment.
		/// </summary>
		private float currentAnimationSpeed = 0f;
		/// <summary>
		/// The fraction actually drawn. It can lag behind progress while a tween runs.
		/// </summary>
		private float fillRatio;

		private Tween progressTween;
		#endregion

		#region Getters and Setters
		public float Progress {
			get { return progress; }
			set { SetProgress ( value , false) ; }
		}

		public bool Animated {
			get { return !(currentAnimationSpeed == 0f);}
			set { currentAnimationSpeed = (value ? overlayAnimationSpeed : 0f); SetVerticesDirty ();}
		}

		#endregion

		protected override void Start(){

			base.Start ();

			// Applies the serialized progress so the first mesh matches the inspector value.
			SetFillRatio (progress);

		}

		public void SetProgress(float progress, bool animate = false, float animateSpeed = 2f , bool isSpeedBased = true) {

			// Stored immediately even when animating, so Progress reports the target, not the
			// drawn value.
			this.progress = progress;

			// Kills any running tween first so two tweens never write fillRatio at once.
			if (progressTween != null) {
				progressTween.Kill ();
				progressTween = null;
			}

			if (animate) 
			{
				// By default animateSpeed is a speed in fill units per second; with isSpeedBased
				// false it is a duration in seconds.
				progressTween = DOTween.To (GetFillRatio , SetFillRatio , progress , animateSpeed).SetSpeedBased(isSpeedBased).Play();
			} else {
				SetFillRatio (progress);
			}

		}

		private float GetFillRatio()
		{
			return fillRatio;
		}

		private void SetFillRatio(float amount)
		{
			fillRatio = amount;
			SetVerticesDirty ();
		}

		protected override void OnPopulateMesh(VertexHelper toFill)
		{

			// With no sprite the plain Image mesh is used and the fill ratio has no effect.
			if (overrideSprite == null)
			{
				// base method will do simple box mesh
				base.OnPopulateMesh(toFill);
			}
			else
			{
				toFill.Clear ();
				GenerateSlicedSprite(toFill , fillRatio);
			}

		}

		private void GenerateSimpleSprite(VertexHelper vh, bool lPreserveAspect)
		{
			var v = GetDrawingDimensions (lPreserveAspect);
			var uv = (overrideSprite != null) ? DataUtility.GetOuterUV (overrideSprite) : Vector4.zero;
			var color32 = color;
			vh.AddVert (new Vector3(v.x, v.y), color32, new Vector2(uv.x, uv.y));
			vh.AddVert (new Vector3(v.x, v.w), color32, new Vector2(uv.x, uv.w));
			vh.AddVert (new Vector3(v.z, v.w), color32, new Vector2(uv.z, uv.w));
			vh.AddVert (new Vector3(v.z, v.y), color32, new Vector2(uv.z, uv.y));

			vh.AddTriangle (0, 1, 2);
			vh.AddTriangle (2, 3, 0);
		}

		private void GenerateSlicedSprite(VertexHelper toFill , float toFillRatio = 1.0f)
		{
			// A sprite without a border is drawn whole, ignoring the fill ratio.
			if (!hasBorder)
			{
				GenerateSimpleSprite(toFill , false);
				return;
			}

			Vector4 padding, border;
			var outerUV = Vector4.zero;
			var innerUV = Vector4.zero;
			var m_OverrideSpriteRectSize = Vector2.zero;

			if (overrideSprite != null)
			{
				outerUV = DataUtility.GetOuterUV(overrideSprite);
				innerUV = DataUtility.GetInnerUV(overrideSprite);
				padding = DataUtility.GetPadding(overrideSprite);
				border = overrideSprite.border;
				m_OverrideSpriteRectSize = overrideSprite.rect.size;
			}
			else
			{
				padding = Vector4.zero;
				border = Vector4.zero;
			}

			Rect r = GetPixelAdjustedRect ();
			border /= pixelsPerUnit;
			padding /= pixelsPerUnit;

			// Scales the horizontal caps by the rect-to-sprite height ratio so they keep their
			// proportions. Example: sprite height 32, pixelsPerUnit 1, rect height 64 gives scale
			// 2, so a 10 unit left cap becomes 20.
			float graphicScale = m_OverrideSpriteRectSize.y > 0 ? r.size.y * pixelsPerUnit / m_OverrideSpriteRectSize.y : 1;

			border.x *= graphicScale;
			border.z *= graphicScale;

			// Crops the width to the fill ratio but never below the two caps combined. Example:
			// width 200 with 20 unit caps gives 50 at ratio 0.25, while ratio 0.1 (20) clamps to
			// 40.
			r.width = Mathf.Max (Mathf.Clamp01 (toFillRatio) * r.width , border.x + border.z);

			// If the caps still exceed the rect on either axis, they shrink proportionally.
			border = this.GetAdjustedBorders (border, r);
			// Generate the sprite geom as a grid of quads same as with simple sprite but now
			// im the case with non zero border.
			s_VertScratch[0] = new Vector2(padding.x , padding.y);
			// Grid cut lines are the padded outer edges and the inner border edges, offset by the
			// rect origin below.
			s_VertScratch[3] = new Vector2(r.width - padding.z , r.height - padding.w);

			var innerWidth = r.width - border.z;
			var innerHeight = r.height - border.w;
			s_VertScratch[1].x = border.x;
			s_VertScratch[1].y = border.y;
			s_VertScratch[2].x = innerWidth;
			s_VertScratch[2].y = innerHeight;

			for (int i = 0; i < 4; ++i)
			{
				s_VertScratch[i].x += r.x;
				s_VertScratch[i].y += r.y;
			}

			s_UVScratch[0] = new Vector2(outerUV.x, outerUV.y);
			s_UVScratch[1] = new Vector2(innerUV.x, innerUV.y);
			s_UVScratch[2] = new Vector2(innerUV.z, innerUV.w);
			s_UVScratch[3] = new Vector2(outerUV.z, outerUV.w);

			s_UV1Scratch[0] = Vector2.zero;
			// Positions as fractions of the cropped rect. x is then multiplied by width over
			// height so both axes share one unit; a 50 by 10 rect makes x run 0 to 5.
			s_UV1Scratch[1] = new Vector2(border.x/ r.width, border.y / r.height);
			s_UV1Scratch[2] = new Vector2(innerWidth/ r.width, innerHeight / r.height);
			s_UV1Scratch[3] = new Vector2(1f, 1f);

			var rectRatio = r.size.x / r.size.y;
			for (int i = 0; i < 4; ++i)
			{
				s_UV1Scratch[i].x *= rectRatio;
			}


			// fill quads
			for (int x = 0; x < 3; ++x)
			{
				int x2 = x + 1;

				for (int y = 0; y < 3; ++y)
				{
					int y2 = y + 1;
					AddQuad(toFill, new Vector2(s_VertScratch[x].x, s_VertScratch[y].y), new Vector2(s_VertScratch[x2].x, s_VertScratch[y2].y), color, new Vector2(s_UVScratch[x].x, s_UVScratch[y].y), new Vector2(s_UVScratch[x2].x, s_UVScratch[y2].y) , new Vector2(s_UV1Scratch[x].x, s_UV1Scratch[y].y), new Vector2(s_UV1Scratch[x2].x, s_UV1Scratch[y2].y) , currentAnimationSpeed );
				}
			}
		}

		private Vector4 GetDrawingDimensions(bool shouldPreserveAspect)
		{
			var padding = overrideSprite == null ? Vector4.zero : DataUtility.GetPadding(overrideSprite);
			var size = overrideSprite == null ? Vector2.zero : new Vector2(overrideSprite.rect.width, overrideSprite.rect.height);

			Rect r = GetPixelAdjustedRect();
			int spriteW = Mathf.RoundToInt(size.x);
			int spriteH = Mathf.RoundToInt(size.y);

			// Padding as fractions of the sprite's pixel size, mapped onto the rect further below.
			var v = new Vector4(
				padding.x / spriteW,
				padding.y / spriteH,
				(spriteW - padding.z) / spriteW,
				(spriteH - padding.w) / spriteH);

			if (shouldPreserveAspect && size.sqrMagnitude > 0.0f)
			{
				var spriteRatio = size.x / size.y;
				var rectRatio = r.width / r.height;

				// Example: a 2:1 sprite in a 100 by 100 rect becomes 100 by 50, shifted up by 50
				// times the pivot's y.
				if (spriteRatio > rectRatio)
				{
					var oldHeight = r.height;
					r.height = r.width * (1.0f / spriteRatio);
					r.y += (oldHeight - r.height) * rectTransform.pivot.y;
				}
				else
				{
					var oldWidth = r.width;
					r.width = r.height * spriteRatio;
					r.x += (oldWidth - r.width) * rectTransform.pivot.x;
				}
			}

			v = new Vector4(
				r.x + r.width * v.x,
				r.y + r.height * v.y,
				r.x + r.width * v.z,
				r.y + r.height * v.w
			);

			return v;
		}

		private Vector4 GetAdjustedBorders(Vector4 border, Rect rect)
		{
			// Calculate the indices of the 2 corners of the border to check.
			for (int axisPairIndex = 0; axisPairIndex <= 1; axisPairIndex++)
			{
				// Pass 0 pairs the left and right borders against the width; pass 1 pairs bottom
				// and top against the height. Example: width 30 with borders 20 and 20 gives
				// multiplier 0.75, so each becomes 15.
				float combined = border[axisPairIndex] + border[axisPairIndex + 2];

				if (rect.size[axisPairIndex] < combined && combined != 0f)
				{
					float multiplier = rect.size[axisPairIndex] / combined;
					border[axisPairIndex] *= multiplier;
					border[axisPairIndex + 2] *= multiplier;
				}
			}

			return border;
		}

		private static void AddQuad(VertexHelper vertexHelper, Vector2 posMin, Vector2 posMax, Color32 color, Vector2 uvMin, Vector2 uvMax , Vector2 uv1Min, Vector2 uv1Max , float animSpeed)
		{
			// Indices are offset by the vertices already in the helper, so each quad's triangles
			// use only its own four vertices.
			int startIndex = vertexHelper.currentVertCount;

			// The normal is (animSpeed, 0, 0) and the tangent is zero on every vertex of the quad.
			vertexHelper.AddVert(new Vector3(posMin.x, posMin.y, 0), color, new Vector2(uvMin.x, uvMin.y) , new Vector2(uv1Min.x, uv1Min.y) , Vector3.right * animSpeed , Vector4.zero);
			vertexHelper.AddVert(new Vector3(posMin.x, posMax.y, 0), color, new Vector2(uvMin.x, uvMax.y) , new Vector2(uv1Min.x, uv1Max.y) , Vector3.right *animSpeed  , Vector4.zero);
			vertexHelper.AddVert(new Vector3(posMax.x, posMax.y, 0), color, new Vector2(uvMax.x, uvMax.y) , new Vector2(uv1Max.x, uv1Max.y) , Vector3.right * animSpeed , Vector4.zero);
			vertexHelper.AddVert(new Vector3(posMax.x, posMin.y, 0), color, new Vector2(uvMax.x, uvMin.y) , new Vector2(uv1Max.x, uv1Min.y) , Vector3.right * animSpeed , Vector4.zero);

			vertexHelper.AddTriangle(startIndex, startIndex + 1, startIndex + 2);
			vertexHelper.AddTriangle(startIndex + 2, startIndex + 3, startIndex);
		}
		
	}
}
