using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Tilts a set of transforms by the map camera angle each time the component is enabled. On first
/// enable it records each child of every listed parent and each individual target, together with
/// its current local rotation. Later enables reuse that list, so children added afterwards are not
/// included. Rotations are rebuilt from the stored originals, so repeated enables do not compound
/// the tilt.
/// </summary>
public class MapPopupBookCollectionController : MonoBehaviour 
{
	public List<Transform> parents = new List<Transform>();
	public List<Transform> individualTargets = new List<Transform>();

	private struct ManagedItem
	{
		public Transform transform;

		public Quaternion originalRotation;

		public ManagedItem(Transform transform)
		{
			this.transform = transform;
			originalRotation = transform.localRotation;
		}
	}
	private List<ManagedItem> items;

	private void OnEnable()
	{
		//Gather all items that we own
		if(items == null) 
		{
			items = new List<ManagedItem>();
			AddChildrenOfParents();
			AddIndividuals();
		}

		PerformPopup();
	}

	private void AddChildrenOfParents()
	{
		foreach(var parent in parents)
		{
			foreach(Transform t in parent)
			{
				AddItem(t);
			}
		}
	}

	private void AddIndividuals()
	{
		foreach(var target in individualTargets)
		{
			AddItem(target);
		}
	}

	private void AddItem(Transform target)
	{
		var item = new ManagedItem(target);
		items.Add(item);
	}

	private void PerformPopup()
	{
		//Update our rotations per our map's popup
		foreach(var item in items)
		{
			if(item.transform != null)
			{
				item.transform.localRotation = item.originalRotation *
					Quaternion.Euler(VerticalSwipeController.CAMERA_ANGLE, 0.0f, 0.0f);
			}
		}
	}
}
