using Newtonsoft.Json.Utilities;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Master toast popup controller. To use, call `EnqueueToast(ToastType)`. Extra data about the toast, like
/// an amount gained, is carried in the notification's arguments. It looks up the toast's definition in the
/// NotificationStringContainer and only enqueues the toast if that definition is enabled.
/// </summary>
public class KrakenToastOverlayController : ToastOverlayController<ToastType>
{
    //*************************
    // Operational Elements
    //*************************
    [Header("Operational Elements")]
    public UICollider uiCollider;

    //*************************
    // UI Elements
    //*************************
    [Header("UI Elements")]
    public TMP_Text toastTitle;
    public TMP_Text toastSubtitle;
    public Image toastIcon;
    public Image toastBackground;


    //*************************
    // Toast Styles
    //*************************
    //Styles contain Title Outline + Colour, Subtitle Outline + Colour, Background Tint
    [Header("Toast Styles - Title Outline + Colour, Subtitle Outline + Colour, Background Tint")]
    public Sprite defaultIcon;
    public ToastStyleDefinition[] toastStyleDefinitions;
    /// <summary>
    /// Static, so every instance shares this table, and each Awake clears and rebuilds it. The
    /// Default entry is then overwritten from the live widgets.
    /// </summary>
    public static Dictionary<ToastStyle, ToastStyleDefinition> toastStyleDefinitionsByType = new Dictionary<ToastStyle, ToastStyleDefinition>();

    //*************************
    // Cached Fields
    //*************************
    private NotificationStringContainer _notificationStrings;
    private NotificationStringContainer notificationStrings
    {
        get
        {
            if (_notificationStrings == null)
            {
                // Loaded lazily on first use and dropped in OnDisable, so re-enabling queries the
                // asset store again.
                _notificationStrings = AssetStore.Instance.GetNotificationStrings(this);
            }

            return _notificationStrings;
        }
    }

    //*************************
    // Methods
    //*************************
    /// <summary>
    /// Cache the original material, outline color and text color from the main toast. These will always be the "Big Title" - style icon's values
    /// </summary>
    protected override void Awake()
    {
        // Runs first because Add throws on a duplicate style, and clearing here also removes a
        // Default entry left by an earlier instance.
        ReconstructLookupDictionaries();

        // A Default style built from the prefab's own title, subtitle and background, so any style
        // with no definition falls back to the authored look.
        ToastStyleDefinition defaultDefinition = new ToastStyleDefinition(ToastStyle.Default);
        defaultDefinition.titleTint = toastTitle.color;
        defaultDefinition.titleMaterial = toastTitle.fontSharedMaterial;

        defaultDefinition.subtitleTint = toastSubtitle.color;
        defaultDefinition.subtitleMaterial = toastSubtitle.fontSharedMaterial;

        defaultDefinition.backgroundImage = toastBackground.sprite;

        // Set after the rebuild, so a serialized Default entry is replaced by these captured
        // values.
        toastStyleDefinitionsByType[ToastStyle.Default] = defaultDefinition;

        base.Awake();

        //Post base awake, caching our offsets

        yMin -= KrakenUtility.GetSafeAreaTop();
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        // Cleared together with the queried assets, so the next use loads the strings again.
        _notificationStrings = null;
        AssetStore.Instance.ClearQueriedAssets(this);
    }

    /// <summary>
    /// On reveal, enable the input collider. On hidden, disable it.
    /// </summary>
    protected override void OnReveal()
    {
        uiCollider.Interactable = true;
        AudioController.Instance.PlayNotificationToast();

        base.OnReveal();
    }

    protected override void OnHidden()
    {
        uiCollider.Interactable = false;
        base.OnHidden();
    }

    /// <summary>
    /// Enqueue a toast by category.
    /// </summary>
    /// <param name="category">Toast category to enqueue.</param>
    /// <param name="callback">Action to perform on toast dismissal.</param>
    public void EnqueueToast(ToastType category, Action<ToastNotification> callback = null)
    {
        EnqueueToast(new ToastNotification(category, callback));
    }

    public override void EnqueueToast(ToastNotification toast)
    {
        ToastNotificationDefinition toastDefinition = notificationStrings.GetToastDefinition(toast.type);
        // A disabled definition drops the toast silently, and its callback is never queued.
        if (toastDefinition.enabled)
        {
            base.EnqueueToast(toast);
        }
    }

    /// <summary>
    /// Update UI with given category, level, count, and amount fields.
    /// </summary>
    /// <param name="type">Category of notification toast to display</param>
    protected override void UpdateUI(ToastType type, List<ToastNotification> toasts)
    {
        //Release assets from current toast being shown
        AssetStore.Instance.ClearQueriedAssets(this);

        ToastNotificationDefinition definition = notificationStrings.GetToastDefinition(type);

        //Give the title and subtitle the count, first argument, and then any subsequent replacement parameters in order
        //Make sure all null ones are 0
        string titleFormat, subtitleFormat;
        // Slot 0 holds the stack count and slot i+1 holds argument i. The argument count comes
        // from the first toast, so stacked toasts must have no more arguments than it.
        object[] formatArgs = new object[toasts[0].arguments.Length + 1];
        long?[] summedArgs = new long?[toasts[0].arguments.Length + 1];
        formatArgs[0] = toasts.Count;
        foreach (ToastNotification toast in toasts)
        {
            for (int i = 0; i < toast.arguments.Length; i++)
            {
                object arg = toast.arguments[i];
                if (ConvertUtils.IsInteger(arg))
                {
                    long lArg = Convert.ToInt64(arg);
                    // Integer arguments are summed across the stack, so two toasts with amounts 5
                    // and 3 show 8.
                    summedArgs[i + 1] = (summedArgs[i + 1].HasValue ? summedArgs[i + 1].Value : 0) + lArg;
                }
                else
                {
                    formatArgs[i + 1] = arg;
                    // A non-integer argument resets the sum, and the last toast's value is shown
                    // as it is.
                    summedArgs[i + 1] = null;
                }
            }
        }

        // An icon override only applies when a single toast is shown. For a stack it is ignored.
        if (toasts.Count == 1 && toasts[0].iconOverride != null)
        {
            toastIcon.sprite = toasts[0].iconOverride;
        }
        else if (definition.icon == null && definition.assetChannel == AssetChannel.Null)
        {
            toastIcon.sprite = defaultIcon;
        }
        else if (definition.icon != null)
        {
            toastIcon.sprite = definition.icon;
        }
        else
        {
            // The default icon shows at once and the bundled sprite replaces it if the load
            // succeeds.
            toastIcon.sprite = defaultIcon;
            AssetStore.Instance.GetAssetAsync<Sprite>(
                this,
                AssetStore.GetAssetName(definition.assetChannel, definition.assetName),
                OnBundledSpriteLoaded,
                defaultIcon
            );
        }

        //Pick the right title and body text.
        bool isStackTitleCase = toasts.Count > 1;
        // Plural wording depends on the summed first argument. An amount of 0 or 2 is plural, and
        // 1 is singular.
        bool isPluralTitleCase = summedArgs.Length > 1 && summedArgs[1].HasValue && summedArgs[1].Value != 1;
        // Priority order: stack, plural, per-toast override, stacked override, then singular. An
        // empty string falls through to the next case.
        if (isStackTitleCase == true && !string.IsNullOrEmpty(definition.stack.title))
        {
            titleFormat = definition.stack.title;
        }
        else if (isPluralTitleCase == true && !string.IsNullOrEmpty(definition.plural.title))
        {
            titleFormat = definition.plural.title;
        }
        else if (isStackTitleCase == false && !string.IsNullOrEmpty(toasts[0].titleOverride))
        {
            titleFormat = toasts[0].titleOverride;
        }
        else if (isStackTitleCase == true && !string.IsNullOrEmpty(toasts[0].titleOverridePlural))
        {
            titleFormat = toasts[0].titleOverridePlural;
        }
        else
        {
            titleFormat = definition.singular.title;
        }

        if (isStackTitleCase == true && !string.IsNullOrEmpty(definition.stack.body))
        {
            subtitleFormat = definition.stack.body;
        }
        else if (isPluralTitleCase == true && !string.IsNullOrEmpty(definition.plural.body))
        {
            subtitleFormat = definition.plural.body;
        }
        else if (isStackTitleCase == false && !string.IsNullOrEmpty(toasts[0].bodyOverride))
        {
            subtitleFormat = toasts[0].bodyOverride;
        }
        else if (isStackTitleCase == true && !string.IsNullOrEmpty(toasts[0].bodyOverridePlural))
        {
            subtitleFormat = toasts[0].bodyOverridePlural;
        }
        else
        {
            subtitleFormat = definition.singular.body;
        }

        //Print amounts
        for (int i = 1; i < summedArgs.Length; ++i)
        {
            if (summedArgs[i].HasValue)
            {
                // Summed values are formatted here, after the formats are chosen, so the plural
                // check above uses the raw number.
                formatArgs[i] = summedArgs[i].Value.FormatDecimal();
            }
        }

        // Braces in the format strings must index within formatArgs, or string.Format throws.
        toastTitle.text = string.Format(titleFormat, formatArgs);
        toastSubtitle.text = string.Format(subtitleFormat, formatArgs);

        ApplyStyle(definition.style);
    }

    public void OnBundledSpriteLoaded(Sprite sprite)
    {
        if (sprite != null)
        {
            toastIcon.sprite = sprite;
        }
    }

    public override void OnDismiss(ToastNotification toast)
    {
        // Assets are released against the toast object, not this controller.
        AssetStore.Instance.ClearQueriedAssets(toast);

        base.OnDismiss(toast);
    }

    /// <summary>
    /// Apply a ToastStyle that will manipulate the UI objects to look different depending on style.
    /// </summary>
    /// <param name="style">ToastStyle alters the look of the toast.</param>
    private void ApplyStyle(ToastStyle style)
    {
        ToastStyleDefinition styleDefinition;
        if (HasDefinition(style))
        {
            styleDefinition = GetDefinition(style);
        }
        else
        {
            styleDefinition = GetDefinition(ToastStyle.Default);
        }

        toastTitle.fontSharedMaterial = styleDefinition.titleMaterial;
        toastSubtitle.fontSharedMaterial = styleDefinition.subtitleMaterial;

        toastTitle.color = styleDefinition.titleTint;
        toastSubtitle.color = styleDefinition.subtitleTint;

        // Without a background image the current sprite is kept, which may be the previous
        // style's.
        if (styleDefinition.backgroundImage != null)
        {
            toastBackground.sprite = styleDefinition.backgroundImage;
        }
    }

    /// <summary>
    /// Create the fast-lookup dictionary of toast style definitions by their style.
    /// </summary>
    public virtual void ReconstructLookupDictionaries()
    {
        toastStyleDefinitionsByType.Clear();
        if (toastStyleDefinitions != null)
        {
            for (int i = 0; i < toastStyleDefinitions.Length; ++i)
            {
                // Add throws if two entries share a style.
                toastStyleDefinitionsByType.Add(toastStyleDefinitions[i].style, toastStyleDefinitions[i]);
            }
        }
    }

    ///Check whether a <see cref="ToastStyleDefinition"/> exists for the passed style.
    /// <param name="style">The toast style to check.</param>
    /// <returns>True if a definition exists for the passed <see cref="ToastStyle"/>.</returns>
    public bool HasDefinition(ToastStyle style)
    {
        return toastStyleDefinitionsByType.ContainsKey(style);
    }

    public ToastStyleDefinition GetDefinition(ToastStyle style)
    {
        // Throws for a missing style. Check with HasDefinition first.
        return toastStyleDefinitionsByType[style];
    }
}

/// <summary>
/// A struct for a definition of a toast style. Holds the style it belongs to, a material and tint for the title text
/// and for the subtitle text, and a background image.
/// </summary>
[Serializable]
public struct ToastStyleDefinition
{
    public ToastStyle style;
    public Color titleTint;
    public Material titleMaterial;
    public Color subtitleTint;
    public Material subtitleMaterial;
    public Sprite backgroundImage;

    public ToastStyleDefinition(ToastStyle style)
    {
        this.style = style;
        this.titleTint = UnityEngine.Color.black;
        this.titleMaterial = null;
        this.subtitleTint = UnityEngine.Color.black;
        this.subtitleMaterial = null;
        this.backgroundImage = null;
    }
}
