/*
 * Button that, along with its own transition, tints every Graphic under targetContainer with the
 * groupTintColors colour for the current selection state.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[AddComponentMenu("UI/Group Tintable Button")]
[ExecuteInEditMode]
public class GroupTintableButton : Button
{

    public GameObject targetContainer;

    public bool affectOnlyChildren = false;

    public ColorBlock groupTintColors = ColorBlock.defaultColorBlock;

    protected override void DoStateTransition(SelectionState state, bool instant)
    {
        base.DoStateTransition(state, instant);

        Color targetColor;

        switch (state) {
            case SelectionState.Normal:
                targetColor = this.groupTintColors.normalColor;
                break;
            case SelectionState.Highlighted:
                targetColor = this.groupTintColors.highlightedColor;
                break;
            case SelectionState.Pressed:
                targetColor = this.groupTintColors.pressedColor;
                break;
            case SelectionState.Disabled:
                targetColor = this.groupTintColors.disabledColor;
                break;
            default:
                targetColor = Color.black;
                break;
        }


        // Tweens only while active in the hierarchy, with the colour scaled by colorMultiplier.
        if (gameObject.activeInHierarchy)
            ColorTween(targetColor * groupTintColors.colorMultiplier, instant);
    }
    private void ColorTween(Color targetColor, bool instant)
    {
        if (this.targetContainer == null)
            return;

        // Graphics are looked up again on each transition, so children added later are included.
        Graphic[] graphics = this.targetContainer.transform.GetComponentsInChildren<Graphic>();

        foreach (Graphic g in graphics)
        {
            // With affectOnlyChildren, a graphic on the container object itself is skipped.
            if (this.affectOnlyChildren && g.gameObject == this.targetContainer.gameObject)
                continue;
            // Instant transitions use zero duration; the two true flags make the fade ignore time
            // scale and include alpha.
            g.CrossFadeColor(targetColor, instant ? 0f : groupTintColors.fadeDuration, true, true);
        }

    }
}
