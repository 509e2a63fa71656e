using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UI;

/**
 * Class meant to encapsulate building functionality. We expect to add particle effects, ambient sounds, and so forth.
 */
public class BuildingController : CityStructureController
{
	[Header("Primary Renderer")]
	public ShaderSwapMap buildingSwapMap;

	[System.Serializable]
	public class PositionedPrefab
	{
		public bool pivots;
		public GameObject prefab;
		public Vector3 position;
		public Vector3 scale;

		public void ApplyUpdate(Transform t)
		{
			position = t.localPosition;
			scale = t.localScale;
		}
	}

	private Transform decorativePivot;

	[Header("Village decoratives")]
	public PositionedPrefab levelSignPrefab;

	[Header("Shared decoratives")]
	public PositionedPrefab[] decoratives;

	//Dynamically allocated and tracked
	protected List<GameObject> decorativeList = new List<GameObject>();

	private LevelSignController levelSign;
	private Text levelLabel;
	private Image levelUpgradable;
	private Image levelNormal;

	private GameObject upgradeSign;

	public const string ACTIVITY_STATE_DEFAULT = "default";
	protected string _activityState = ACTIVITY_STATE_DEFAULT;
	/// <summary>
	/// Every assignment raises ActivityStateUpdated, including one that sets the same value again.
	/// </summary>
	public string activityState
	{
		get
		{
			return _activityState;
		}
		set
		{
			_activityState = value;

			if(ActivityStateUpdated != null)
				ActivityStateUpdated(_activityState);
		}
	}

	/// <summary>
	/// Signs and decoratives use the sorting order from base setup, so their sprites layer relative
	/// to this building.
	/// </summary>
	public override int Setup()
	{
		int sortingOrder = base.Setup();

		SetupSigns(sortingOrder);
		SetupDecoratives(sortingOrder);

		return sortingOrder;
	}

	/// <summary>
	/// Shown in plain white light, as the other previews are.
	/// </summary>
	public Bounds? SetupForUI(Vector3 projectionTarget)
	{
		return SetupForUI(projectionTarget, Color.white);
	}

	/// <summary>
	/// Moves renderers to the UI layer and disables colliders so the preview cannot be clicked. It
	/// returns the combined mesh bounds, or null when there are no mesh renderers.
	/// </summary>
	public Bounds? SetupForUI(Vector3 projectionTarget, Color ambience)
	{
		int uiLayer = LayerMask.NameToLayer(KrakenUtility.UI_LAYER);

		foreach(var collider in Colliders)
		{
			collider.enabled = false;
		}

		Bounds? combinedBounds = null;
		foreach(var renderer in MeshRenderers)
		{
			renderer.gameObject.layer = uiLayer;

			if(combinedBounds != null)
			{
				Bounds b = (Bounds)combinedBounds;
				b.Encapsulate(renderer.bounds);
				combinedBounds = b;
			}
			else
			{
				combinedBounds = renderer.bounds;
			}

			buildingSwapMap.SwapMaterialShaders(renderer.materials);
			SingletonBehaviour<UIProjectionCameraController>.Instance.SetupProjectionMatrixForMaterials(
				renderer.materials, projectionTarget, ambience);
		}

		bool convertedSpriteRenderers = KrakenUtility.SpriteToUIMaterialParticipater;
		// Sprites get a copied material, so projection changes do not reach the shared material of
		// other buildings. Without UI material conversion, the sprites are hidden.
		foreach(var renderer in SpriteRenderers)
		{
			if(!convertedSpriteRenderers)
				renderer.enabled = false;

			renderer.gameObject.layer = uiLayer;
			renderer.sortingLayerID = SortingLayer.GetLayerValueFromName(KrakenUtility.UI_LAYER);
			renderer.sortingOrder = 0;

			var generatedMaterial = new Material(renderer.material);
			generatedMaterial.name = "Generated Material";

			buildingSwapMap.SwapMaterialShader(generatedMaterial);
			SingletonBehaviour<UIProjectionCameraController>.Instance.SetupProjectionMatrixForMaterial(
				generatedMaterial, projectionTarget, ambience);

			renderer.material = generatedMaterial;
		}
		if(convertedSpriteRenderers)
		{
			JALMELIO.UI.UIMaterialRenderer convertedUIRenderer = gameObject.AddComponent<JALMELIO.UI.UIMaterialRenderer>();
			convertedUIRenderer.renderers = new List<Renderer>(MeshRenderers);
			convertedUIRenderer.renderers.AddRange(SpriteRenderers);
		}

		return combinedBounds;
	}

	public List<GameObject> SetupSigns(int baseSortingOrder)
	{
		if(levelSignPrefab.prefab != null)
		{
			// The sign is created at world position plus offset and is then parented with
			// worldPositionStays false, so the offset ends up applied as a local position.
			Vector3 myPosition = transform.position;

			levelSign = Instantiate(levelSignPrefab.prefab, 
				myPosition + levelSignPrefab.position, Quaternion.identity)
				.GetComponent<LevelSignController>();

			levelSign.name = levelSignPrefab.prefab.name;
			levelSign.transform.localScale = levelSignPrefab.scale;
			levelSign.transform.SetParent(transform, false);
			levelSign.AddToCanvas(SingletonBehaviour<CityLayoutController>.Instance.uiTextCanvas,
				SingletonBehaviour<CityLayoutController>.Instance.uiImageCanvas, 
				myPosition + levelSignPrefab.position, levelSignPrefab.scale);
			
			decorativeList.Add(levelSign.gameObject);
		}

		return decorativeList;
	}

	/**
	 * Sprites and anything else we need to set up.
	 * @return handle to our dynamically created objects.
	 */
	public List<GameObject> SetupDecoratives(int baseSortingOrder)
	{
		foreach(var decorativeItem in decoratives)
		{
			GameObject decoration = Instantiate(decorativeItem.prefab, decorativeItem.position, Quaternion.identity);
			decoration.name = decorativeItem.prefab.name;
			decoration.transform.localScale = decorativeItem.scale;

			if(decorativeItem.pivots)
			{
				// One pivot is shared by all pivoting decoratives. It is parented first to this
				// transform for its local placement, then to the structure pivot while keeping its
				// world pose.
				if(decorativePivot == null)
				{
					GameObject pivot = new GameObject();
					pivot.name = "DecorativePivot";

					pivot.transform.SetParent(transform, false);
					pivot.transform.SetParent(this.pivot, true);

					decorativePivot = pivot.transform;
				}
				decoration.transform.SetParent(decorativePivot, false);
			}
			else
			{
				decoration.transform.SetParent(transform, false);
			}

			//Save ourselves time by setting the sorting order ourselves so we don't need a CityStructureController
			//component on the 'prefab'.
			SpriteRenderer generatedDecorativeRenderer = decoration.GetComponent<SpriteRenderer>();
			// Prefab sorting orders are offsets that get added to the building's base order. Only
			// the root and its direct children are adjusted.
			if(generatedDecorativeRenderer != null)
			{
				generatedDecorativeRenderer.sortingOrder += baseSortingOrder;
			}

			//Apply sorting orders to the layers of this prefab, but we will also need to track these later, so add
			//them to a tracking list too.
			foreach(Transform t in decoration.transform)
			{
				SpriteRenderer renderer = t.GetComponent<SpriteRenderer>();
				if(renderer != null)
				{
					renderer.sortingOrder += baseSortingOrder;
				}
			}

			decorativeList.Add(decoration);
		}

		return decorativeList;
	}

	/**
	 * Cleanup spawned decorative elements (eg when you update this preview/showcase window)
	 */
	public void ClearDecoratives()
	{
		foreach(GameObject go in decorativeList)
		{
			DestroyImmediate(go);
		}
		decorativeList.Clear();

		if(decorativePivot != null)
			DestroyImmediate(decorativePivot.gameObject);
	}

	/**
	 * Update the level sign if we have one.
	 */
	public void SetLevel(int level)
	{
		if(levelSign != null)
			levelSign.SetLevel(level);
	}

	public void SetUpgradable(bool upgradable, bool canAfford = false)
	{
		if(levelSign != null)
		{
			levelSign.SetUpgradable(upgradable);
		}
	}

	public void SetLocked(bool locked)
	{
		if(levelSign != null)
		{
			levelSign.SetLocked(locked);
		}
	}

	/** 
	 * The exposed SetColor function will update color of our main buildling, as well as any decoratives 
	 * and level signs attached to us.
	 **/
	public override void SetColor(Color color)
	{
		//Update decoratives
		for(int i = 0; i < decorativeList.Count; i++)
		{
			var renderer = decorativeList[i].GetComponent<SpriteRenderer>();
			if(renderer != null)
			{
				renderer.color = color;
			}
			
			foreach(Transform t in decorativeList[i].transform)
			{
				var decoRenderer = t.GetComponent<SpriteRenderer>();
				if(decoRenderer != null)
				{
					decoRenderer.color = color;
				}
			}
		}

		base.SetColor(color);

		if(levelSign != null)
			levelSign.SetColor(color);
	}

	public delegate void OnActivityStateUpdated(string newActivityState);
	public event OnActivityStateUpdated ActivityStateUpdated;
}
