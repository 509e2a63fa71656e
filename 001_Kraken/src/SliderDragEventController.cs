/*
 * Turns the start and end of a drag on this UI element into two serializable events that can be
 * wired up in the inspector.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class SliderDragEventController : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler
{
	[Serializable]
	public class OnDragStateChanged : UnityEvent { }

	public OnDragStateChanged beginDragEvent;
	public OnDragStateChanged endDragEvent;

	void IBeginDragHandler.OnBeginDrag(PointerEventData eventData)
	{
		if (beginDragEvent != null)
			beginDragEvent.Invoke();
	}

	/// <summary>
	/// Left empty on purpose; implementing IDragHandler is what makes the event system pick this
	/// object as the drag target.
	/// </summary>
	void IDragHandler.OnDrag(PointerEventData eventData)
	{
	}

	void IEndDragHandler.OnEndDrag(PointerEventData eventData)
	{
		if (endDragEvent != null)
			endDragEvent.Invoke();
	}
}
