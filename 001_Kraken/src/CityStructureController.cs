/*
 * Caches a structure's child sprite and mesh renderers, particle systems and 2D colliders on first
 * access, and recolours or rematerials them on request. These caches are never rebuilt, so
 * children added after the first read are not included. Setup computes the building's sorting
 * order, attaches a popup to the pivot and returns that order for subclasses. OnSelected forwards
 * selection changes to SelectionStateUpdated listeners.
 */
using UnityEngine;

public class CityStructureController : MonoBehaviour
{
	public Transform pivot;
	public Transform contextBubbleAttachPoint;

	private SpriteRenderer[] _spriteRenderers;

	public SpriteRenderer[] SpriteRenderers
	{
		get
		{
			if (_spriteRenderers == null)
			{
				_spriteRenderers = GetComponentsInChildren<SpriteRenderer>();
			}
			return _spriteRenderers; 
		}
		private set { }
	}

	private MeshRenderer[] _meshRenderers;

	public MeshRenderer[] MeshRenderers
	{
		get
		{
			if (_meshRenderers == null)
			{
				_meshRenderers = GetComponentsInChildren<MeshRenderer>();
			}
			return _meshRenderers;
		}
		private set { }
	}

	public MeshRenderer constructionMesh;

	public MeshRenderer ConstructionMesh
	{
		get 
		{
			// Falls back to the first child MeshRenderer when none is assigned, and stores it; it
			// stays null if the structure has no mesh renderers.
			if (constructionMesh == null && MeshRenderers.Length > 0)
			{
				constructionMesh = MeshRenderers [0];
			}
			return constructionMesh;
		}
		private set 
		{
			constructionMesh = value;
		}
	}

	private ParticleSystem[] _particleSystems;

	public ParticleSystem[] ParticleSystems
	{
		get
		{
			if (_particleSystems == null)
			{
				_particleSystems = GetComponentsInChildren<ParticleSystem>();
			}
			return _particleSystems;
		}
		private set { }
	}

	private ParticleSystemRenderer[] _particleSystemRenderers;

	public ParticleSystemRenderer[] ParticleSystemRenderers
	{
		get
		{
			if (_particleSystemRenderers == null)
			{
				// Built index for index with ParticleSystems; an entry is null when that system's
				// object has no ParticleSystemRenderer.
				_particleSystemRenderers = new ParticleSystemRenderer[ParticleSystems.Length];
				for (int i=0; i < ParticleSystems.Length; i++)
				{
					_particleSystemRenderers[i] = ParticleSystems[i].GetComponent<ParticleSystemRenderer>();
				}
			}
			return _particleSystemRenderers;
		}
		private set { }
	}

	private Collider2D[] _colliders;

	public Collider2D[] Colliders
	{
		get
		{
			if (_colliders == null)
			{
				_colliders = GetComponentsInChildren<Collider2D>();
			}
			return _colliders;
		}
		private set { }
	}

	public event OnSelectionStateUpdated SelectionStateUpdated;
	public delegate void OnSelectionStateUpdated(bool newSelectionState);

	public virtual int Setup() 
	{
		int sortingOrder = KrakenUtility.BuildingTransformToSortingOrder (this.gameObject.transform);

		if (pivot != null)
		{
			// Each call adds a new MapPopupBookController, so calling Setup again adds another
			// component to the pivot.
			pivot.gameObject.AddComponent<MapPopupBookController>().PerformPopup(pivot);
		}
		
		return sortingOrder;
	}

	public virtual void FixHighlightMaterials(Material highlightMaterial)
	{
		foreach (SpriteRenderer spriteRenderer in SpriteRenderers)
		{
			// Assigning sharedMaterial changes the material reference only, without instantiating
			// per-renderer copies.
			spriteRenderer.sharedMaterial = highlightMaterial;
		}
	}

	public virtual void OnSelected(bool selected)
	{
		if (SelectionStateUpdated != null)
		{
			SelectionStateUpdated(selected);
		}
	}

	public virtual void SetColor(Color color)
	{
		for (int i=0; i < MeshRenderers.Length; i++)
		{
			for (int j=0; j < MeshRenderers[i].materials.Length; j++)
			{
				// Renderer.materials hands back per-renderer material instances, so the colour
				// change affects this structure only.
				MeshRenderers[i].materials[j].SetColor("_Color", color);
			}
		}

		for (int i=0; i < ParticleSystemRenderers.Length; i++)
		{
			// Particle materials are tinted through _TintColor rather than _Color.
			ParticleSystemRenderers[i].material.SetColor("_TintColor", color);
		}
	}
}
