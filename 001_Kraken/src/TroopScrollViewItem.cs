/*
 * A pooled carousel item that shows one troop on a showcase for the training or hospital screen.
 * Load picks an asset bundle and prefab name by usage, requests showcase prefabs asynchronously
 * and builds the troop model, greying it out when locked. Unload destroys these instances, drops
 * the item's asset queries and resets every flag so the item can load again. IsHealing and
 * IsTraining drive effects: healing particles are tracked and follow the troop mesh, while a flare
 * is spawned untracked when healing or training ends. IsTraining needs troopController to be set.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using JALMELIO.UI;
using JALMELIO.Extension;

public class TroopScrollViewItem : PoolableObject
{
	public enum UsageType
	{
		Training = 0,
		Hospital = 1,
	}

	[HideInInspector]
	public Troop troop;
	public GameObject healingParticlesPrefab;
	public GameObject flareParticlesPrefab;
	public Transform  troopOrigin;
	public Transform  showcaseOrigin;
	public Transform  fxOrigin;
	public GameObject troopShadow;
	public SpriteRenderer lockRenderer;

	[HideInInspector]
	public CityTroopController troopController;

	[HideInInspector]
	public Action<TroopScrollViewItem> OnLoaded;

	private bool isLoaded   = false;
	private bool isHealing  = false;
	private bool isTraining = false;

	private readonly List<GameObject> showcases    = new List<GameObject>();
	private readonly List<GameObject> fxInstances  = new List<GameObject>();

	public void Load(int index, int total, UsageType usageType, bool locked = false)
	{
		// The lock sprite updates on every call, but everything else runs only once between Unload
		// calls.
		lockRenderer.enabled = locked;

		if (!isLoaded)
		{
			string bundleName;
			string defaultName;
			switch (usageType)
			{
			case UsageType.Hospital:
				bundleName  = "injured_ui";
				defaultName = "HospitalCarousel";
				break;
			case UsageType.Training:
			default:
				bundleName  = "ui";
				defaultName = "TrainingPitCarousel";
				break;
			}

			// a) cache center showcase
			LoadShowcase(index%4 + 1, Vector3.zero, defaultName);

			// b) cache neighboring showcases
			bool beginning = index == 0;
			// The centre variant cycles through 1 to 4 (index 5 gives 2). End items also fill
			// off-screen slots one and two widths away: variant 1 to the left of the first item,
			// variant 4 to the right of the last, and both for a one-item list.
			bool ending    = index == total - 1;
			if (beginning || ending)
			{
				RectTransform rt = transform as RectTransform;
				if (beginning)
				{
					LoadShowcase(1, Vector3.left * rt.rect.width    , defaultName);
					LoadShowcase(1, Vector3.left * rt.rect.width * 2, defaultName);
				}
				if (ending)
				{
					LoadShowcase(4, Vector3.right * rt.rect.width    , defaultName);
					LoadShowcase(4, Vector3.right * rt.rect.width * 2, defaultName);
				}
			}

			troopShadow.SetActive(troop != null);
			if (troop != null)
			{
				// The model may arrive after Load returns, so isHealing is read inside the
				// callback to start healing that was set before loading finished. OnLoaded fires
				// only when a controller is built.
				CityTroopController.ConstuctFromBundleAsync(troop.id, bundleName, (controller) =>
				{
					if (controller != null)
					{
						Transform t = controller.transform;
						t.SnapTo(transform, troopOrigin);
						troopController = controller;

						UIMaterialRenderer uiMatRenderer = controller.GetComponent<UIMaterialRenderer>();
						// A locked troop is fully grayscale with a 0.75 overlay, and an unlocked
						// one has both at zero.
						float _grayscale = locked ? 1f    : 0f;
						float _overlay   = locked ? 0.75f : 0f;
						uiMatRenderer.SetGrayscaleAmount(_grayscale);
						uiMatRenderer.SetOverlayAmount(_overlay);

						if (isHealing)
						{
							PlayHealingFx();
						}

						if (OnLoaded != null)
						{
							OnLoaded(this);
						}
					}
				});
			}

			isLoaded = true;
		}
	}

	void LoadShowcase(int index, Vector3 offset, string assetName)
	{
		// The key appends the variant to the name, so HospitalCarousel with 3 becomes
		// HospitalCarousel3.
		string key = string.Format("{0}{1}", assetName, index);
		string uiAssetName = AssetStore.GetAssetName(AssetChannel.UI, key);
		AssetStore.Instance.GetAssetAsync<GameObject>(this, uiAssetName, (GameObject prefab) =>
		{
			if (prefab != null)
			{
				GameObject instance = UnityEngine.Object.Instantiate(prefab) as GameObject;
				instance.transform.SnapTo(transform, showcaseOrigin);
				// The offset is added in local space after snapping, so it shifts along the item's
				// own axes.
				instance.transform.localPosition += offset;

				// cache instance
				showcases.Add(instance);
			}
		});
	}

	public void Unload()
	{
		// unload prefabs
		foreach (GameObject showcase in showcases)
		{
			GameObject.Destroy(showcase);
		}
		showcases.Clear();

		// unload troop model
		if (troopController != null)
		{
			GameObject.Destroy(troopController.gameObject);
		}

		// clear queries
		AssetStore.Instance.ClearQueriedAssets(this);

		// clear particles
		UnloadFx();

		isTraining = false;
		isHealing  = false;
		isLoaded = false;
	}

	public bool IsLoaded
	{
		get
		{
			return isLoaded;
		}
	}

	public bool IsHealing
	{
		get
		{
			return isHealing;
		}
		set
		{
			// Clearing spawns a flare only on a true-to-false change. Setting true when already
			// true does nothing, and before loading it only records the flag.
			if (!value)
			{
				UnloadFx();
				if (isHealing)
				{
					PlayFlareFx();
				}
			}
			else if (value && !isHealing)
			{
				UnloadFx();
				if (isLoaded)
				{
					PlayHealingFx();
				}
			}

			isHealing = value;
		}
	}

	public bool IsTraining
	{
		get
		{
			return isTraining;
		}
		set
		{
			troopController.SetTrainingAnimationState(value);

			// The flare plays only when training changes from true to false.
			if (isTraining && !value)
			{
				PlayFlareFx();
			}

			isTraining = value;
		}
	}

	public void PlayHealingFx()
	{
		// Particles are emitted from the troop's skinned mesh, so this does nothing when there is
		// no model or its renderer isn't skinned.
		if (troopController == null) return;

		var troopMesh = troopController.meshRenderer as SkinnedMeshRenderer;
		if (troopMesh == null) return;

		ParticleSystem particle = LoadFx(healingParticlesPrefab, true).GetComponent<ParticleSystem>();
		ParticleSystem.ShapeModule module = particle.shape;
		module.skinnedMeshRenderer  = troopMesh;
		particle.Play();
	}

	public void PlayFlareFx()
	{
		LoadFx(flareParticlesPrefab, false);
	}

	GameObject LoadFx(GameObject fxPrefab, bool cache)
	{
		GameObject fxInstance = UnityEngine.Object.Instantiate(fxPrefab) as GameObject;
		fxInstance.transform.SnapTo(transform, fxOrigin);

		// UnloadFx destroys only tracked instances, and flares are never added here.
		if (cache)
		{
			fxInstances.Add(fxInstance);
		}

		return fxInstance;
	}

	void UnloadFx()
	{
		foreach (GameObject instance in fxInstances)
		{
			GameObject.Destroy(instance);
		}
		fxInstances.Clear();
	}
}
