/*
 * Restyles a Unity UI Button from a shared asset container and adds a pressed look driven by
 * pointer events. SetVisuals gathers the Button, the EventTrigger, and each Image, Text, TMP_Text
 * and Outline under the object, plus the texts on direct children, which are treated as titles.
 * SetStyle then applies the sprites, colours, fonts and materials of the chosen ButtonAsset. Awake
 * moves the existing children under a generated "Content" rect, adds a hidden sliced "Overlay"
 * image and an optional "UndarkenedContent" rect, and registers pointer entries that show the
 * overlay and shift the content while the pointer is held. It also takes over the Button's
 * onClick, sending each click to onClick or onDisabledClick according to Actionable.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using System.Collections.Generic;
using UnityEngine.Events;
using JALMELIO.Extension;

[RequireComponent(typeof(EventTrigger))]
[RequireComponent(typeof(Button))]
public class ButtonStyleController : UIBehaviour {
    /// <summary>
    /// Alpha given to non-clear images when the button is not interactable: 128/255, about 0.5.
    /// </summary>
    public static readonly float IMAGE_ALPHA = 128f / 255;
    /// <summary>
    /// Alpha given to texts when the button is not interactable, and the factor applied to outline
    /// alpha: 200/255, about 0.78.
    /// </summary>
    public static readonly float TEXT_ALPHA = 200f / 255;
    /// <summary>
    /// Reused buffer for GetComponents in OnCanvasGroupChanged, so walking up the parents does not
    /// allocate a new list for each transform.
    /// </summary>
    private readonly List<CanvasGroup> canvasGroupCache = new List<CanvasGroup>();
    /// <summary>
    /// Outline alpha used by the interactable setter only when no ButtonAsset exists for the style;
    /// it is multiplied by the text alpha.
    /// </summary>
    public float outlineColorAlpha = 1;
    [Header("Components")]
    public ButtonStyleEnum style;
    /// <summary>
    /// Awake moves these transforms under a separate UndarkenedContent rect outside Content; that
    /// rect follows the pressed offset and receives a SetPressed message.
    /// </summary>
    public Transform[] undarkenedChildren;
    public bool keepOriginalTextStyle;
    /// <summary>
    /// When set and Awake creates a content layout group, the padding and spacing of this object's
    /// layout group move to that group and are zeroed here.
    /// </summary>
    public bool copyLayoutGroupPadding;
    /// <summary>
    /// When true, the interactable setter keeps images and texts at full alpha even while not
    /// interactable.
    /// </summary>
    public bool customDarkeningEffectOnNotInteractable;
    public Material overrideTMPMaterial;
    public TMP_FontAsset overrideTMPFont;

    private Button button;
    private EventTrigger trigger;
    /// <summary>
    /// Filled from direct children only; these titles receive the style's colour, font and outline.
    /// </summary>
    private List<Text> titleTexts;
    private List<TextMeshProUGUI> titleTMProTexts;

    /**
     * Children generated components.
     */
    private RectTransform content;
    private HorizontalLayoutGroup contentLayout;
    private Image overlay;
    private RectTransform undarkenedContent;

    /**
     * Component Lists.
     */
    private List<Image> images;
    private Text[] texts;
    private TMP_Text[] tMProTexts;
    private Outline[] outlines;

    private RectTransform self;
    private RectTransform[] children;
    /// <summary>
    /// Padding the generated content layout returns to on release; the pressed state adds to its
    /// top and subtracts from its bottom.
    /// </summary>
    private RectOffset originalContentLayoutPadding = new RectOffset();

    [HideInInspector]
    public Button.ButtonClickedEvent onClick;
    public Button.ButtonClickedEvent onDisabledClick;
    /// <summary>
    /// True between pointer down and pointer up, so leaving and re-entering the button while held
    /// turns the pressed look off and on again.
    /// </summary>
    private bool isMouseDown;
    private static UnityAction cachedAction;

    /// <summary>
    /// Result of the last canvas group scan; the Button is interactable only when this and the
    /// requested value are both true.
    /// </summary>
    private bool groupsAllowInteraction = true;

    private bool _interactable = true;
    public bool interactable {
        get {
            // Returns the Button's effective state, which can be false while the requested value
            // is true if a canvas group blocks interaction.
            return button.interactable;
        }
        set {
            // Builds the component lists first when this runs before Awake, because the loops
            // below read them.
            if (button == null) {
                SetVisuals();
            }
            this._interactable = value;
            this.button.interactable = this._interactable && this.groupsAllowInteraction;

            // Example: not interactable without custom darkening gives images alpha 128/255 and
            // texts 200/255; in every other case both are 1.
            float imageAlpha = this._interactable || this.customDarkeningEffectOnNotInteractable ? 1 : IMAGE_ALPHA;
            float textAlpha = this._interactable || this.customDarkeningEffectOnNotInteractable ? 1 : TEXT_ALPHA;
            foreach (Image image in images) {
                // Fully clear images stay clear, so hidden graphics are not made visible.
                if (image.color != Color.clear) {
                    image.color = new Color(image.color.r, image.color.g, image.color.b, imageAlpha);
                }
            }
            foreach (Text text in texts) {
                text.color = new Color(text.color.r, text.color.g, text.color.b, textAlpha);
            }
            foreach (TMP_Text text in tMProTexts) {
                text.color = new Color(text.color.r, text.color.g, text.color.b, textAlpha);
            }

            UIAssetContainer.ButtonAsset buttonAsset = assets.GetButtonAsset(style);

            foreach (Outline outline in outlines) {
                if (outline.effectColor != Color.clear) {
                    // The asset's outline alpha, or outlineColorAlpha when there is no asset, is
                    // scaled by the text alpha, e.g. 1 × 200/255 while not interactable.
                    float newAlpha = buttonAsset != null ? buttonAsset.outlineColor.a * textAlpha : outlineColorAlpha * textAlpha;
                    outline.effectColor = new Color(outline.effectColor.r, outline.effectColor.g, outline.effectColor.b, newAlpha);
                }
                // Outlines are hidden while not interactable and whenever their colour is clear.
                outline.enabled = this._interactable && outline.effectColor != Color.clear;
            }
        }
    }

    private bool _actionable = true;
    /// <summary>
    /// Unlike interactable, this leaves the Button clickable: OnClick sends clicks to
    /// onDisabledClick instead, and the graphics switch between the asset's actionable and
    /// inactionable materials.
    /// </summary>
    public bool Actionable {
        get {
            return _actionable;
        }
        set {
            _actionable = value;

            if (button == null) {
                SetVisuals();
            }
            UIAssetContainer.ButtonAsset buttonAsset = assets.GetButtonAsset(style);
            Material material = null;
            if (buttonAsset != null) {
                // Without an asset the material stays null, and each graphic falls back to its
                // default material.
                material = _actionable ? buttonAsset.actionableMaterial : buttonAsset.inactionableMaterial;
            }

            foreach (Image image in images) {
                image.material = material != null ? material : image.defaultMaterial;
            }
            foreach (Text text in texts) {
                text.material = material != null ? material : text.defaultMaterial;
            }

            if (!this.keepOriginalTextStyle) {
                foreach (TextMeshProUGUI text in titleTMProTexts) {
                    // Titles that are not actionable get a greyscale form of the style colour
                    // using 0.6, while the underlay below uses 0.4.
                    text.color = _actionable ? buttonAsset.textColor : buttonAsset.textColor.ToGreyscale(0.6f);

                    if (this.overrideTMPFont != null) {
                        text.font = this.overrideTMPFont;
                    }
                    else {
                        text.font = buttonAsset.tmpFont;
                    }
                    if (buttonAsset.tmpMaterial) {
                        // TMP's fontMaterial returns a material instance for this text, so the
                        // underlay colour is set for this text alone and not on the shared
                        // material.
                        text.fontMaterial.SetColor("_UnderlayColor", _actionable ? buttonAsset.outlineColor : buttonAsset.outlineColor.ToGreyscale(0.4f));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Walks from this transform up through its parents. A group with interactable false blocks
    /// interaction, and a blocking group or one with ignoreParentGroups ends the walk after its
    /// transform, so groups higher up are not read. Example: a parent group with ignoreParentGroups
    /// and interactable true ends the walk with interaction allowed, even when a grandparent group
    /// is not interactable.
    /// </summary>
    protected override void OnCanvasGroupChanged() {
        bool groupsAllowInteraction = true;
        for (Transform t = base.transform; t != null; t = t.parent) {
            t.GetComponents(this.canvasGroupCache);
            bool shouldBreak = false;
            for (int i = 0; i < this.canvasGroupCache.Count; i++) {
                if (!this.canvasGroupCache[i].interactable) {
                    groupsAllowInteraction = false;
                    shouldBreak = true;
                }
                if (this.canvasGroupCache[i].ignoreParentGroups) {
                    shouldBreak = true;
                }
            }
            if (shouldBreak) {
                break;
            }
        }
        // Reapplies the setter only when the result changes, passing the stored requested value
        // back in.
        if (groupsAllowInteraction != this.groupsAllowInteraction) {
            this.groupsAllowInteraction = groupsAllowInteraction;
            interactable = _interactable;
        }
    }

    public UIAssetContainer assets {
        get {
            // Every style lookup goes through this singleton's asset container, so the container
            // must exist before any styling.
            return AssetContainerController.Instance.uiAsset;
        }
    }

    public void SetVisuals() {
        button = GetComponent<Button>();
        trigger = GetComponent<EventTrigger>();
        titleTexts = new List<Text>();
        titleTMProTexts = new List<TextMeshProUGUI>();

        images = new List<Image>();
        Image image = GetComponent<Image>();
        if (image != null) {
            images.Add(image);
        }
        images.AddRange(GetComponentsInChildren<Image>());
        texts = GetComponentsInChildren<Text>();
        tMProTexts = GetComponentsInChildren<TMP_Text>();
        outlines = GetComponentsInChildren<Outline>();

        self = transform as RectTransform;
        // Snapshot of the direct children; Awake later moves exactly these under Content.
        children = new RectTransform[self.childCount];
        int index = 0;
        // Enumerating a RectTransform yields only its direct children, so deeper texts are not
        // collected as titles.
        foreach (RectTransform child in self) {
            children[index++] = child;

            Text childText = child.GetComponent<Text>();
            if (childText != null) {
                titleTexts.Add(childText);
            }
            TextMeshProUGUI childTMProText = child.GetComponent<TextMeshProUGUI>();
            if (childTMProText != null) {
                titleTMProTexts.Add(childTMProText);
            }
        }

        // During Awake the overlay does not exist yet, so this pass skips the overlay sprite and
        // pressed reset.
        SetStyle(style);
    }

    /// <summary>
    /// Changes only the fonts of legacy Text titles; TMP titles keep their font.
    /// </summary>
    public void ForceFont(Font font) {
        foreach (Text titleText in titleTexts) {
            titleText.font = font;
        }
    }

    protected override void Awake() {
        base.Awake();

        // Has to come first, because the reparenting below uses self and children collected here.
        SetVisuals();

        // Content stretches over the whole button with zero offsets, so SetPressed can shift it by
        // changing only those offsets.
        content = new GameObject().AddComponent<RectTransform>();
        content.SetParent(self, false);
        content.anchorMin = Vector2.zero;
        content.anchorMax = Vector2.one;
        content.offsetMin = Vector2.zero;
        content.offsetMax = Vector2.zero;
        content.name = "Content";
        foreach (RectTransform child in children) {
            child.SetParent(content, false);
            // A content HorizontalLayoutGroup is created once, only when a child has a
            // LayoutElement and this object has a horizontal or vertical layout group; it copies
            // that group's expand and alignment settings.
            if (child.GetComponent<LayoutElement>() != null && contentLayout == null && GetComponent<HorizontalOrVerticalLayoutGroup>() != null) {
                contentLayout = content.gameObject.AddComponent<HorizontalLayoutGroup>();

                HorizontalOrVerticalLayoutGroup layout = GetComponent<HorizontalOrVerticalLayoutGroup>();
                if (layout != null) {
                    contentLayout.childForceExpandHeight = layout.childForceExpandHeight;
                    contentLayout.childForceExpandWidth = layout.childForceExpandWidth;
                    contentLayout.childAlignment = layout.childAlignment;
                    if (copyLayoutGroupPadding) {
                        contentLayout.padding = layout.padding;
                        // Keeps a copy of the padding for SetPressed to restore, then clears the
                        // outer group's padding and spacing so they are not applied twice.
                        originalContentLayoutPadding = new RectOffset(contentLayout.padding.left, contentLayout.padding.right, contentLayout.padding.top, contentLayout.padding.bottom);
                        layout.padding = new RectOffset(0, 0, 0, 0);
                        contentLayout.spacing = layout.spacing;
                        layout.spacing = 0;
                    }
                }
            }
        }

        RectTransform overlayContent = new GameObject().AddComponent<RectTransform>();
        overlayContent.SetParent(self, false);
        // When the target graphic now sits under Content, the overlay copies its anchors and
        // offsets to cover just that graphic; otherwise the overlay fills the button.
        if (button.targetGraphic.transform.parent == content) {
            RectTransform targetRect = button.targetGraphic.GetComponent<RectTransform>();
            overlayContent.anchorMin = targetRect.anchorMin;
            overlayContent.anchorMax = targetRect.anchorMax;
            overlayContent.offsetMin = targetRect.offsetMin;
            overlayContent.offsetMax = targetRect.offsetMax;
        }
        else {
            overlayContent.anchorMin = Vector2.zero;
            overlayContent.anchorMax = Vector2.one;
            overlayContent.offsetMin = Vector2.zero;
            overlayContent.offsetMax = Vector2.zero;
        }
        overlay = overlayContent.gameObject.AddComponent<Image>();
        overlay.type = Image.Type.Sliced;
        overlay.name = "Overlay";
        if (contentLayout != null) {
            // Makes this object's layout group leave the overlay where it was placed.
            LayoutElement overlayLayoutElement = overlay.gameObject.AddComponent<LayoutElement>();
            overlayLayoutElement.ignoreLayout = true;
        }
        // Stays hidden until SetPressed shows it on a press.
        overlay.gameObject.SetActive(false);


        // Created after the overlay, so this rect is a later sibling and draws above it, which
        // keeps these children out of the darkening.
        if (undarkenedChildren != null && undarkenedChildren.Length > 0) {
            undarkenedContent = new GameObject().AddComponent<RectTransform>();
            undarkenedContent.SetParent(self, false);
            undarkenedContent.anchorMin = Vector2.zero;
            undarkenedContent.anchorMax = Vector2.one;
            undarkenedContent.offsetMin = Vector2.zero;
            undarkenedContent.offsetMax = Vector2.zero;
            undarkenedContent.name = "UndarkenedContent";
            foreach (Transform child in undarkenedChildren) {
                child.SetParent(undarkenedContent, false);
            }
        }

        EventTrigger.Entry pointerDownEntry = new EventTrigger.Entry();
        pointerDownEntry.eventID = EventTriggerType.PointerDown;
        pointerDownEntry.callback.AddListener((eventData) => {
            isMouseDown = true;

            SetPressed(true);
        });
        trigger.triggers.Add(pointerDownEntry);

        EventTrigger.Entry pointerUpEntry = new EventTrigger.Entry();
        pointerUpEntry.eventID = EventTriggerType.PointerUp;
        pointerUpEntry.callback.AddListener((eventData) => {
            isMouseDown = false;

            SetPressed(false);
        });
        trigger.triggers.Add(pointerUpEntry);

        EventTrigger.Entry exitEntry = new EventTrigger.Entry();
        exitEntry.eventID = EventTriggerType.PointerExit;
        // Leaving while held drops the pressed look but keeps isMouseDown, so entering again
        // restores it.
        exitEntry.callback.AddListener((eventData) => {
            if (isMouseDown) SetPressed(false);
        });
        trigger.triggers.Add(exitEntry);

        EventTrigger.Entry enterEntry = new EventTrigger.Entry();
        enterEntry.eventID = EventTriggerType.PointerEnter;
        enterEntry.callback.AddListener((eventData) => {
            if (isMouseDown) SetPressed(true);
        });
        trigger.triggers.Add(enterEntry);

        // Applied again now that the overlay exists, so its sprite is set and the pressed state is
        // reset.
        SetStyle(style);
        // Keeps the inspector-assigned listeners and gives the Button a new event whose only
        // listener is OnClick.
        onClick = button.onClick;
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(OnClick);

        // Default handler for clicks while not actionable; SetUnactionableAction replaces it.
        onDisabledClick.AddListener(() => {
            KrakenScreenController.Instance.ShowAlertModal(
                (string)new LocalizedString("Action Blocked"), (string)new LocalizedString("This action cannot be performed!"), null, null, null
            );
        });
    }

    /// <summary>
    /// BUTTON_STYLE_CUSTOM leaves the Button's own look untouched and only records the style. Other styles
    /// need an asset to exist.
    /// </summary>
    public void SetStyle(ButtonStyleEnum style) {
        // Sprite swap: the asset's inactive sprite becomes the resting image and its active sprite
        // the pressed image.
        if (style != ButtonStyleEnum.BUTTON_STYLE_CUSTOM) {
            UIAssetContainer.ButtonAsset buttonAsset = assets.GetButtonAsset(style);

            SpriteState spriteState;
            spriteState = new SpriteState();
            spriteState.pressedSprite = buttonAsset.buttonActive;
            ((button.targetGraphic as Image)).sprite = buttonAsset.buttonInactive;
            button.spriteState = spriteState;
            button.transition = Selectable.Transition.SpriteSwap;

            if (!this.keepOriginalTextStyle) {
                foreach (Text text in titleTexts) {
                    text.color = buttonAsset.textColor;
                    Outline outline = text.GetComponent<Outline>();
                    if (!outline) {
                        outline = text.gameObject.AddComponent<Outline>();
                    }
                    outline.effectColor = buttonAsset.outlineColor;
                    // Offset (1, -1): one unit right and one unit down.
                    outline.effectDistance = Vector2.right - Vector2.up;
                    outline.enabled = buttonAsset.outlineColor != Color.clear;
                }
                foreach (TextMeshProUGUI text in titleTMProTexts) {
                    text.color = buttonAsset.textColor;
                    if (this.overrideTMPFont != null) {
                        text.font = this.overrideTMPFont;
                    }
                    else {
                        text.font = buttonAsset.tmpFont;
                    }

                    if (buttonAsset.tmpMaterial) {
                        if (this.overrideTMPMaterial == null) {
                            // An override material replaces the asset's material only when the
                            // asset has a TMP material.
                            text.fontSharedMaterial = buttonAsset.tmpMaterial;
                        }
                        else {
                            text.fontSharedMaterial = this.overrideTMPMaterial;
                        }
                        text.fontMaterial.SetColor("_UnderlayColor", buttonAsset.outlineColor);
                    }
                }
            }
            if (overlay != null) {
                overlay.sprite = buttonAsset.buttonOverlay;
            }
            if (overlay != null) {
                SetPressed(false);
            }

            // Reapplies alpha and outline state on top of the new colours.
            interactable = _interactable;
        }
        this.style = style;
    }

    /// <summary>
    /// Does nothing while the Button is not interactable or when the overlay already matches the
    /// requested state.
    /// </summary>
    private void SetPressed(bool pressed) {
        if (!button.interactable) {
            return;
        }
        if (overlay.gameObject.activeSelf != pressed) {
            overlay.gameObject.SetActive(pressed);
            UIAssetContainer.ButtonAsset buttonAsset = AssetContainerController.Instance.uiAsset.GetButtonAsset(style);
            // A press moves the content down by pressedOffset, and release returns it to 0.
            float offset = pressed ? -buttonAsset.pressedOffset : 0;

            if (contentLayout != null) {
                // With a content layout the shift goes through padding: pressedOffset cast to int,
                // times 3. Example: pressedOffset 2.7 gives 2 × 3, so top +6 and bottom -6.
                int paddingShift = pressed ? (int)buttonAsset.pressedOffset * 3 : 0;
                contentLayout.padding = new RectOffset(originalContentLayoutPadding.left, originalContentLayoutPadding.right, originalContentLayoutPadding.top + paddingShift, originalContentLayoutPadding.bottom - paddingShift);
            }
            else {
                // Both offsets move by the same amount, so the content keeps its height.
                content.offsetMin = new Vector2(content.offsetMin.x, offset);
                content.offsetMax = new Vector2(content.offsetMax.x, offset);
            }

            if (undarkenedContent != null) {
                // Takes the x offsets from content, then broadcasts the state so components such
                // as ButtonStyleControllerDarkenListener can react.
                undarkenedContent.offsetMin = new Vector2(content.offsetMin.x, offset);
                undarkenedContent.offsetMax = new Vector2(content.offsetMax.x, offset);
                undarkenedContent.gameObject.BroadcastMessage("SetPressed", pressed, SendMessageOptions.DontRequireReceiver);
            }
        }
    }

    /// <summary>
    /// Removes all disabled-click listeners, the default alert included, and adds the one given.
    /// </summary>
    public void SetUnactionableAction(UnityAction disabledAction) {
        onDisabledClick.RemoveAllListeners();
        onDisabledClick.AddListener(disabledAction);
    }

    /// <summary>
    /// The Button calls this only while interactable; Actionable then picks which event runs.
    /// </summary>
    public void OnClick() {
        if (!this.Actionable) {
            onDisabledClick.Invoke();
        }
        else {
            onClick.Invoke();
        }
    }
}

/// <summary>
/// Receives the SetPressed message broadcast over UndarkenedContent and tints its image:
/// darkenColor while pressed, and the colour captured in Awake on release.
/// </summary>
public class ButtonStyleControllerDarkenListener : MonoBehaviour {
    private Image targetImage;
    public Color darkenColor;
    private Color undarkenColor;

    private void Awake() {
        this.targetImage = this.gameObject.GetComponent<Image>();
        this.undarkenColor = this.targetImage.color;
    }

    private void SetPressed(bool pressed) {
        this.targetImage.color = pressed ? this.darkenColor : this.undarkenColor; 
    }
}
