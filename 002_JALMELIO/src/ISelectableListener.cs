/*
 * Lets a component be handed the UI Selectable it works with.
 */
using UnityEngine.UI;

public interface ISelectableListener
{
	void SetSelectableComponent(Selectable selectable);
}
