/*
 * Button subclass that adds a content offset, content tinting and an actionable flag to Unity's
 * selection states. ApplyStyle copies sprites, colours and offsets from a ButtonAsset, and every
 * state change goes through DisplayState, which sets the ButtonImage's override sprite, moves
 * contentTransform and cross-fades the content graphics. When not actionable, the button stays
 * interactable but is shown desaturated and grey, and clicks raise unactionableEvent instead of
 * onClick.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[RequireComponent(typeof(ButtonImage))]
public class GradientButton : Button
{
    public RectTransform contentTransform;
    public Graphic[] content;
    public Vector2 normalOffset;
    public Vector2 highlightedOffset;
    public Vector2 pressedOffset;
    public Vector2 disabledOffset;
    public ButtonClickedEvent unactionableEvent;
    public Material unactionableMaterial;
    
    [SerializeField] private ButtonAsset style;
    [SerializeField] private bool actionable = true;

    public bool Actionable
    {
        get { return actionable; }
        set
        {
            if (actionable != value)
            {
                // Redraws before storing the new value, because DisplayState receives the grey
                // flag as an argument.
                DisplayState(currentSelectionState, !value);

                actionable = value;
            }
        }
    }

    public ButtonAsset Style
    {
        get { return style; }
        set
        {
            style = value;
            ApplyStyle();
        }
    }

    public void ApplyStyle()
    {
        // A null style leaves the current look unchanged.
        if (style == null) return;

        var buttonImage = targetGraphic as ButtonImage;
        if (buttonImage != null) buttonImage.sprite = style.normalSprite;
        spriteState = style.spriteState;
        colors = style.colors;
        normalOffset = style.normalOffset;
        highlightedOffset = style.highlightedOffset;
        pressedOffset = style.pressedOffset;
        disabledOffset = style.disabledOffset;

        DisplayState(currentSelectionState, !actionable);
    }

    protected override void Start()
    {
        base.Start();
        // ColorTint is forced at start; the sprite and offset changes come from DisplayState, not
        // from Unity's sprite swap.
        transition = Transition.ColorTint;
        DisplayState(currentSelectionState, !actionable);
    }

    protected override void DoStateTransition(SelectionState state, bool instant)
    {
        base.DoStateTransition(state, instant);

        // Runs after the base tint, so the content follows every selection state change.
        DisplayState(state, !actionable);
    }

    private void DisplayState(SelectionState state, bool grayout)
    {
        var buttonImage = targetGraphic as ButtonImage;
        // Without a ButtonImage target nothing here changes, the content offset included.
        if (buttonImage == null) return;

        buttonImage.Saturation = grayout ? 0f : 1f;

        Vector2 offset = Vector2.zero;
        Color color = Color.white;
        switch (state)
        {
            case SelectionState.Normal:
                buttonImage.overrideSprite = null;
                offset = normalOffset;
                color = colors.normalColor;
                break;
            case SelectionState.Highlighted:
                buttonImage.overrideSprite = spriteState.highlightedSprite;
                offset = highlightedOffset;
                color = colors.highlightedColor;
                break;
            case SelectionState.Pressed:
                buttonImage.overrideSprite = spriteState.pressedSprite;
                offset = pressedOffset;
                color = colors.pressedColor;
                break;
            case SelectionState.Disabled:
                buttonImage.overrideSprite = spriteState.disabledSprite;
                offset = disabledOffset;
                color = colors.disabledColor;
                break;
        }

        if (contentTransform != null)
        {
            contentTransform.anchoredPosition = offset;
            if (content != null)
            {
                if (grayout)
                {
                    for (int i = 0, max = content.Length; i < max; i++)
                    {
                        // Only graphics on the default material receive unactionableMaterial, so
                        // custom materials are kept.
                        if (content[i].material == Graphic.defaultGraphicMaterial)
                        {
                            content[i].material = unactionableMaterial ?? Graphic.defaultGraphicMaterial;
                        }
                        // The state colour is multiplied into the graphic's colour and reduced to
                        // one grey value with alpha 1. Example: pure red content under a white
                        // tint becomes a grey of about 0.3.
                        var greyscale = (content[i].color * color).grayscale;
                        var greyColor = new Color(greyscale, greyscale, greyscale);
                        content[i].CrossFadeColor(
                            greyColor, // Greyscale all values
                            colors.fadeDuration, false, false);
                    }
                }
                else
                {
                    for (int i = 0, max = content.Length; i < max; i++)
                    {
                        content[i].CrossFadeColor(color, colors.fadeDuration, false, false);
                        // Restores the default material only where unactionableMaterial was set;
                        // other materials are left alone.
                        if (content[i].material == unactionableMaterial)
                        {
                            content[i].material = Graphic.defaultGraphicMaterial;
                        }
                    }
                }
            }
        }
    }

    public override void OnPointerClick(PointerEventData eventData)
    {
        // An interactable but not actionable button raises unactionableEvent; in every other case
        // the base click runs and fires onClick when interactable.
        if (!actionable && IsInteractable())
        {
            unactionableEvent.Invoke();
        }
        else
        {
            base.OnPointerClick(eventData);
        }
    }
}
