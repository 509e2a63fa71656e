/*
 * Draws one march as a textured quad stretched between its source and destination, with an
 * optional pulsing target marker. RenderMarch picks a colour from who owns the march, sets the
 * scroll rate from the march speed, then lays out the line and the target. While not hiding,
 * Update scrolls the line texture and pulses the target. Hide fades the line out and calls Destroy
 * when that tween is killed, except while ReturnToPool runs. Setup readies a pooled instance for
 * reuse.
 */
using UnityEngine;
using DG.Tweening;
using JALMELIO;
using JALMELIO.Extension;

public class MarchLineController: BasePoolableObject {

	public Color gatherColor;
	public Color playerColor;
	public Color allyColor;
	public Color enemyColor;

	[HideInInspector]
	public Vector2 destinationPosition;
	[HideInInspector]
	public bool speedBoost;

	public Renderer lineRenderer;
	public Transform lineTransform;
	private Material lineMaterial;

	public Renderer targetRenderer;
	public Transform targetTransform;
	private Material targetMaterial;

	public Transform groupTransform;

	public float width = 0.3f;
	public float padding = 0.3f;
	public bool animated = true;
	public float speed = 1f;
	private float speedMultiplier = 1f;
	private bool hiding, returningToPool;

	void Awake() {
		lineRenderer.sortingOrder = RealmHelper.GetIndicatorSortingOrder();
		targetRenderer.sortingOrder = RealmHelper.GetIndicatorSortingOrder();

		// Renderer.material yields a per-renderer instance, so colour, fade and offset changes
		// here touch only this line.
		lineMaterial = lineRenderer.material;
		targetMaterial = targetRenderer.material;
	}
    
	void Update() {
		if(animated && lineRenderer.enabled && !hiding) {
			float delta = Time.deltaTime;
			// Offset shifts left by speed times multiplier per second, so with speed 1 and
			// multiplier 2 the texture moves 2 units each second.
			lineMaterial.mainTextureOffset = lineMaterial.mainTextureOffset + new Vector2(-delta * speed * speedMultiplier, 0);
		}

		if(animated && targetRenderer.enabled && !hiding) {
			// Scale swings between 2.9 and 3.1 with a two-second period.
			float scale = 3 + Mathf.Sin(Mathf.PI * Time.time) * 0.1f;
			targetTransform.localScale = new Vector3(scale, scale, 1);
		}
	}

	public override void Setup() {
		base.Setup();

		groupTransform.SetToIndentity();
		lineRenderer.enabled = true;
		targetRenderer.enabled = false;

		hiding = false;
	}

	protected override bool ReturnToPool() {
		// Raised before DOKill so the OnKill callback set up in Hide skips Destroy during the pool
		// return.
		returningToPool = true;

		lineMaterial.DOKill();
		lineRenderer.enabled = false;
		targetRenderer.enabled = false;
		destinationPosition = Vector2.zero;
		speedBoost = false;

		returningToPool = false;

		return base.ReturnToPool();
	}

	public void RenderMarch(March march, Transform container, bool faded, bool showTarget) {
		// Reactivation and reparenting happen only when the container changes.
		if(groupTransform.parent != container) {
			gameObject.SetActive(true);
			groupTransform.SetParent(container, false);
		}

		Vector3 start = march.SourcePosition;
		Vector3 end = march.DestinationPosition;

		Vector3 travelDir = Vector3.Normalize(end - start);
		// Both ends are pulled in along the travel direction by this fraction of a tile.
		float startEndPadding = RealmLayoutTileController.TILE_SIZE * padding;

		Color color = Color.white;

		// Figure out the color
		if(march.ownerUserId.HasValue && march.ownerUserId.Value == UserStore.Instance.gameUser.userId) {
			color = march.marchType == MarchType.USER_GATHERING ? gatherColor : playerColor;
		} else if(Singleton<GroupStore>.Instance.groupId.HasValue && march.ownerGroupId.HasValue && Singleton<GroupStore>.Instance.groupId.Value == march.ownerGroupId.Value) {
			color = allyColor;
		} else {
			color = enemyColor;
		}

		// A march at twice the default speed scrolls its line twice as fast.
		speedMultiplier = march.speed / March.DEFAULT_MARCH_SPEED;

		RenderPath(start + travelDir * startEndPadding, end - travelDir * startEndPadding, color, faded);

		if(showTarget) {
			Color tColor = color;
			tColor.a = 0.9f;
			// A returning march marks its source, any other its destination.
			RenderTarget(march.returning ? start : end, tColor);

			// The target is not re-enabled while fading out or returning to the pool.
			if(!hiding && !returningToPool)
				targetRenderer.enabled = true;
		} else {
			targetRenderer.enabled = false;
		}
	}

	private void RenderPath(Vector3 start, Vector3 end, Color color, bool faded) {
		if(faded) {
			color.a = 1;
			lineMaterial.SetFloat("_Fade", 1);
		} else {
			lineMaterial.SetFloat("_Fade", 0);
		}

		lineMaterial.DOKill();

		// Set the color
		lineMaterial.color = color;

		float lineLength = Vector3.Distance(start, end);
		// Texture repeats once per line width, so a length of 3 with width 0.3 gives 10 repeats.
		float repeat = lineLength / width;
		lineMaterial.mainTextureScale = new Vector2(repeat, 1);

		Vector3 forward = end - start;
		// The quad is centred at the midpoint, stretched to the length and rotated to face along
		// the path.
		Vector3 pos = Vector3.Lerp(start, end, 0.5f);
		pos.z = -0.1f;
		lineTransform.localPosition = pos;
		lineTransform.localScale = new Vector3(lineLength, width, 1);

		float angle = Mathf.Atan2(forward.y, forward.x) * Mathf.Rad2Deg;
		lineTransform.localRotation = Quaternion.Euler(0, 0, angle);
	}

	private void RenderTarget(Vector3 location, Color color) {
		Vector3 pos = location;
		pos.y += 0.85f;
		pos.z = -0.1f;
		targetTransform.localPosition = pos;
		targetMaterial.color = color;
	}

	public void Hide() {
		if(!hiding) {
			// Alpha fades to 0 over one second.
			lineMaterial.DOFade(0, 1).OnKill(() => {
				if(!returningToPool)
					Destroy();
			});

			targetRenderer.enabled = false;

			hiding = true;
		}
	}
}
