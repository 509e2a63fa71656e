/*
 * Base actor for scene objects that are shown with renderers, driven by an animator and a
 * PlayMaker state machine, and built from loaded asset templates. Awake fills in missing renderer
 * references, which later visibility calls depend on. Animation triggers can be set at once or
 * after a delay through a coroutine. The static factories ask the asset store for a template by
 * channel and name, clone it and return the clone through a callback, which gets null when loading
 * fails. One factory ties the asset query's lifetime to a holder object that ends up parented
 * under the new actor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public interface IActorFactoryDelegate
{
	void OnActorFactoryDestruction(AssetChannel assetChannel, string assetName);
}

public class Actor : MonoBehaviour
{
	[HideInInspector]
	public string displayedAsset;

	public Animator animator;
	public PlayMakerFSM behaviour;
	public Renderer meshRenderer;
	public Renderer[] renderers;

	public Material renderingMaterial;

	public void SetVisible(bool visible)
	{
		// Renderers are looked up lazily when none were assigned, so calling this before Awake
		// still works.
		if (renderers == null || renderers.Length == 0)
		{
			renderers = GetComponentsInChildren<Renderer>();
		}

		foreach (Renderer renderer in renderers)
		{
			renderer.enabled = visible;
		}
	}

  protected virtual void Awake()
  {
	// Awake needs either an assigned renderer or a SkinnedMeshRenderer among the children, because
	// the material is read from it right below.
	if (meshRenderer == null)
	{
      meshRenderer = GetComponentInChildren<SkinnedMeshRenderer>();
  	}

    if (renderers == null || renderers.Length == 0) 
    { 
      renderers = GetComponentsInChildren<Renderer>(); 
    }
    renderingMaterial = meshRenderer.material;
  }

	public void SetAnimationTrigger(string triggerName)
	{
		SetAnimationTrigger(triggerName, 0);
	}

	public void SetAnimationTrigger(string triggerName, float delay)
	{
		// A delay of zero or less fires the trigger in the same call, not on a later frame.
		if (delay > 0)
		{
			StartCoroutine(SetAnimationTriggerAfterDelay(triggerName, delay));
		}
		else
		{
			animator.SetTrigger(triggerName);
		}
	}

	IEnumerator SetAnimationTriggerAfterDelay(string triggerName, float delay)
	{
		yield return new WaitForSeconds(delay);

		animator.SetTrigger(triggerName);
	}

	public static void ConstructFromBundleAsync<T>(AssetChannel assetChannel, string assetName, Action<T> callback) where T: Actor
	{
		string actorTemplateName = AssetStore.GetAssetName(assetChannel, assetName);
		// A fresh empty object owns the asset query, so the query's lifetime follows this holder
		// and not the caller.
		ActorReferenceHolder referenceHolder = new GameObject().AddComponent<ActorReferenceHolder>();

		AssetStore.Instance.GetAssetAsync<T>(referenceHolder, actorTemplateName, (actorTemplate) =>
		{
			T actor = null;

			if (actorTemplate != null)
			{
				actor = Instantiate<T>(actorTemplate);
				actor.displayedAsset = assetName;
				// Parenting the holder under the clone means destroying the actor also destroys
				// the holder, whose OnDestroy clears the queried assets.
				referenceHolder.transform.SetParent(actor.transform);
			}
			else
			{
				// On failure the holder is destroyed right away, which clears its query, and the
				// callback still runs with null.
				Destroy(referenceHolder.gameObject);
				Debug.LogError(string.Format("Failed to load actor with asset name {0}", assetName));
			}

			if (callback != null)
			{
				callback(actor);
			}
		});
	}

	public static void ConstructFromBundleAsync<T>(UnityEngine.Object caller, AssetChannel assetChannel, string assetName, string majorState, Action<T> callback) where T: Actor
	{
		// The major state is also passed into the asset name, and the caller's object owns the
		// query, so no holder is created.
		string actorTemplateName = AssetStore.GetAssetName(assetChannel, assetName, majorState);

		AssetStore.Instance.GetAssetAsync<T>(caller, actorTemplateName, (actorTemplate) =>
		{
			T actor = null;

			if (actorTemplate != null)
			{
				actor = Instantiate<T>(actorTemplate);
				actor.displayedAsset = assetName;
			}
			else
			{
				Debug.LogError(string.Format("Failed to load actor with asset name {0}", assetName));
			}

			if (callback != null)
			{
				callback(actor);
			}
		});
	}
}

public class ActorReferenceHolder : MonoBehaviour
{
  void OnDestroy()
  {
    // Releases every asset query that was registered with this holder as its owner.
    AssetStore.Instance.ClearQueriedAssets(this);
  }
}
