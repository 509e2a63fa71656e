using UnityEngine;

/// <summary>
/// Holds a city prop's sprite and mesh renderers. When none are assigned, the sprites default to
/// all child sprite renderers. When calculateSortingOrder is set, each sprite's sorting order is
/// computed from its own transform at Start.
/// </summary>
public class CityLayoutPropController : MonoBehaviour 
{
	[Header("ColorableElements")]
	public SpriteRenderer[] darkenSprites;
	public MeshRenderer[] darkenMeshes;

	[Tooltip("When true, will calculate the sorting order of an attached sprite renderer based on y position at runtime.")]
	public bool calculateSortingOrder = false;

	private void Awake()
	{
		if(darkenSprites.Length == 0)
			darkenSprites = GetComponentsInChildren<SpriteRenderer>();
	}

	private void Start()
	{
		if(calculateSortingOrder)
		{
			foreach(var sprite in darkenSprites)
				sprite.sortingOrder = KrakenUtility.BuildingTransformToSortingOrder(sprite.transform);
		}
	}
}
