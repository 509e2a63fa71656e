/*
 * Lays out a vertical list of attribute rows, with optional category headers and a trailing
 * spacer, under this object. Callers pass two stat dictionaries: DisplayAttributes renders them
 * directly, while DisplayGlobalAttributes first turns them into totals read from the
 * AttributeStore and then calls DisplayAttributes. Rows and headers are taken from object pools
 * and tracked in two lists. Clean returns them to their pools and releases the attribute strings
 * queried under this instance, and every display call runs Clean before building. Awake must run
 * first, because it creates both lists and the padding spacer.
 */
using System;
using System.Collections.Generic;
using JALMELIO.Extension;
using UnityEngine;
using UnityEngine.UI;

public class AttributeDisplay : MonoBehaviour {
    /// <summary>
    /// Shown in place of values when the style is OVERRIDE; SetOverride replaces it.
    /// </summary>
    public LocalizedString overrideText =  "MAX";
    public enum DisplayStyle {
        CURRENT, DISPLAY, COMPARISON, UPGRADE, DOWNGRADE, OVERRIDE, MAXED
    }
    
    [Header("Display Style")]
    public DisplayStyle style;
    /// <summary>
    /// Height in layout units of a spacer kept below the last row; zero or less means no spacer is
    /// created.
    /// </summary>
    public int padding;
    public bool displayDifference;
    /// <summary>
    /// When false, rows whose target minus current is exactly zero are skipped, except in OVERRIDE
    /// style.
    /// </summary>
    public bool displayZeroDifferenceAttributes = true;
    public bool displayBonus;
    public bool displayCategories;
    /// <summary>
    /// Only used when DisplayAttributes builds its own key list; keys whose values are zero in both
    /// dictionaries are then kept instead of dropped.
    /// </summary>
    public bool displayZeroValueAttributes;

    [Header("Optional")]
    public ObjectPool customCategoryTitlePool;
    public ObjectPool customObjectPool;
    private RectTransform paddingRect;

    private List<AttributeDisplayItem> attributeDisplays;
    private List<ListTitleDisplayItem> categoryDisplays;

    /// <summary>
    /// Reused buffers filled by DisplayGlobalAttributes and handed to DisplayAttributes; their
    /// contents are replaced on every call.
    /// </summary>
    private Dictionary<string, float> currentGlobalAttributes = new Dictionary<string, float>();
    private Dictionary<string, float> targetGlobalAttributes = new Dictionary<string, float>();
    /// <summary>
    /// Scratch set that merges keys from both dictionaries without duplicates; it is copied into a
    /// new list before use, so clearing it later does not affect that list.
    /// </summary>
    private HashSet<string> keyFilterHash = new HashSet<string>();

    private void Awake() {
        attributeDisplays = new List<AttributeDisplayItem>();
        categoryDisplays = new List<ListTitleDisplayItem>();

        // The spacer is a bare RectTransform with a LayoutElement, so a parent layout group
        // reserves padding height for it.
        if (padding > 0) {
            GameObject paddingObject = new GameObject("Padding", typeof(RectTransform));
            paddingObject.AddComponent<LayoutElement>().minHeight = padding;

            paddingRect = paddingObject.transform as RectTransform;
            paddingRect.SetParent(transform);
            paddingRect.SetAsLastSibling();
        }
    }

    /// <summary>
    /// Returns existing rows to their pools, because the row pool depends on the style; the caller
    /// must display again to see the new style.
    /// </summary>
    public void SetStyle(DisplayStyle style) {
        this.style = style;
        Clean();
    }
    
    /// <summary>
    /// Only stores the text; it appears on the next DisplayAttributes call made in OVERRIDE style.
    /// </summary>
    public void SetOverride(string overrideText) {
        this.overrideText = overrideText;
    }

    /// <summary>
    /// Shows store totals before and after a change, so each row compares whole-game values rather
    /// than the two dictionaries.
    /// </summary>
    public void DisplayGlobalAttributes(Dictionary<string, float> currentStats, Dictionary<string, float> targetStats, List<string> keyFilter = null) {
        Clean();

        // Unlike DisplayAttributes, this key collection ignores displayZeroValueAttributes and
        // always drops zero values.
        if (keyFilter == null) {
            keyFilterHash.Clear();

            if (currentStats != null) {
                foreach (KeyValuePair<string, float> pair in currentStats) {
                    if (pair.Value != 0) {
                        keyFilterHash.Add(pair.Key);
                    }
                }
            }

            if (targetStats != null) {
                foreach (KeyValuePair<string, float> pair in targetStats) {
                    if (pair.Value != 0) {
                        keyFilterHash.Add(pair.Key);
                    }
                }
            }
            
            keyFilter = new List<string>(keyFilterHash);
        }
        
        currentGlobalAttributes.Clear();
        targetGlobalAttributes.Clear();
        for (int i = 0, len = keyFilter.Count; i < len; i++) {
            var key = keyFilter[i];
            currentGlobalAttributes[key] = Singleton<AttributeStore>.Instance.GetValueForDatabaseKey(key);
            // Removes the current contribution and adds the target one, e.g. store 100, current
            // 10, target 15 gives 105 against a current of 100.
            targetGlobalAttributes[key] = Singleton<AttributeStore>.Instance.GetValueForDatabaseKey(key) - currentStats.GetValueOrDefault(key, 0) + targetStats.GetValueOrDefault(key, 0);
        }

        // The explicit key list is passed on, so DisplayAttributes does not rebuild it from the
        // derived totals.
        DisplayAttributes(currentGlobalAttributes, targetGlobalAttributes, keyFilter);
    }

    public void DisplayAttributes(Dictionary<string, float> currentStats, Dictionary<string, float> targetStats, List<string> keyFilter = null) {
        Clean();

        // Tracks the last category that got a header; a new header is emitted whenever the
        // category changes between consecutive keys.
        string category = "none";
        if (keyFilter == null) {
            keyFilterHash.Clear();

            if (currentStats != null) {
                foreach (KeyValuePair<string, float> pair in currentStats) {
                    if (pair.Value != 0 || displayZeroValueAttributes) {
                        keyFilterHash.Add(pair.Key);
                    }
                }
            }

            if (targetStats != null) {
                foreach (KeyValuePair<string, float> pair in targetStats) {
                    if (pair.Value != 0 || displayZeroValueAttributes) {
                        keyFilterHash.Add(pair.Key);
                    }
                }
            }
            
            keyFilter = new List<string>(keyFilterHash);
        }

        // Strings are queried under this instance, so the ClearQueriedAssets call in Clean
        // releases them.
        var attributeStrings = AssetStore.Instance.GetAttributeStrings(this);
        // Sort list
        keyFilter.Sort((x, y) => attributeStrings.GetAttributeRenderOptions(x).CompareTo(attributeStrings.GetAttributeRenderOptions(y)));

        foreach (string key in keyFilter) {
            var options = attributeStrings.GetAttributeRenderOptions(key);

            // Keys whose render options say not to display are skipped before any header or row is
            // created.
            if (!options.ShouldDisplay()) {
                continue;
            }

            if (displayCategories && options.category != category) {
                ListTitleDisplayItem categoryTitle = GetCategoryTitleItem();
                // A null or empty category is titled "Uncategorized".
                categoryTitle.SetTitle(!string.IsNullOrEmpty(options.category) ? options.category : new LocalizedString("Uncategorized"));
                // Passing false keeps the pooled item's local layout values instead of preserving
                // its world position.
                categoryTitle.transform.SetParent(transform, false);

                categoryDisplays.Add(categoryTitle);

                category = options.category;
            }

            if (style != DisplayStyle.OVERRIDE) {
                if (!displayZeroDifferenceAttributes) {
                    // Missing keys and null dictionaries both count as zero, so a key present on
                    // only one side still yields a difference.
                    var current = currentStats?.GetValueOrDefault(key, 0) ?? 0;
                    var target = targetStats?.GetValueOrDefault(key, 0) ?? 0;
                    if (target - current == 0) {
                        continue;
                    }
                }
            }

            var rectTransform = GetDisplayItem();
            rectTransform.transform.SetParent(transform, false);

            switch (style) {
                // OVERRIDE rows show overrideText instead of numbers; every other style passes
                // both values to SetAttribute.
                case DisplayStyle.OVERRIDE:
                    rectTransform.DisplayDifference = displayDifference;
                    rectTransform.DisplayBonus = displayBonus;
                    rectTransform.SetAttributeOverride(style, key, overrideText, attributeStrings);
                    break;
                default:
                    rectTransform.DisplayDifference = displayDifference;
                    rectTransform.DisplayBonus = displayBonus;
                    rectTransform.SetAttribute(style, key, currentStats?.GetValueOrDefault(key, 0) ?? 0, targetStats?.GetValueOrDefault(key, 0) ?? 0, attributeStrings);
                    break;
            }
            
            attributeDisplays.Add(rectTransform);
        }
        
        if (padding > 0) {
            // Moves the spacer back to the end, because newly parented rows were appended after
            // it.
            paddingRect.SetAsLastSibling();
        }
    }

    /// <summary>
    /// A custom pool always wins; otherwise COMPARISON rows come from the shared columnar pool and
    /// every other style from the plain attribute pool.
    /// </summary>
    private AttributeDisplayItem GetDisplayItem() {
        AttributeDisplayItem newDisplayItem = null;
        if (customObjectPool != null) {
            newDisplayItem = customObjectPool.GetObject<AttributeDisplayItem>();
        } else {
            switch (style) {
                case DisplayStyle.COMPARISON:
                    newDisplayItem = SingletonBehaviour<SharedUIPoolSingleton>.Instance.columnarAttributeDisplayPool.GetObject<AttributeDisplayItem>();
                    break;
                default:
                    newDisplayItem = SingletonBehaviour<SharedUIPoolSingleton>.Instance.attributeDisplayPool.GetObject<AttributeDisplayItem>();
                    break;
            }
        }

        return newDisplayItem;
    }
    
    /// <summary>
    /// Uses the custom title pool when one is assigned, else the shared list-title pool.
    /// </summary>
    private ListTitleDisplayItem GetCategoryTitleItem() {
        ListTitleDisplayItem newDisplayItem = null;
        if (customCategoryTitlePool) {
            newDisplayItem = customCategoryTitlePool.GetObject<ListTitleDisplayItem>();
        } else {
            newDisplayItem = SingletonBehaviour<SharedUIPoolSingleton>.Instance.listTitleDisplayPool.GetObject<ListTitleDisplayItem>();
        }

        return newDisplayItem;
    }

    /// <summary>
    /// Each row and header goes back to its pool through its PoolableObject component, so every
    /// pooled item needs one.
    /// </summary>
    public void Clean() {
        foreach (var display in attributeDisplays) {
            display.GetComponent<PoolableObject>().Destroy();
        }

        foreach (var display in categoryDisplays) {
            display.GetComponent<PoolableObject>().Destroy();
        }

        attributeDisplays.Clear();
        categoryDisplays.Clear();
        AssetStore.Instance.ClearQueriedAssets(this);
    }
}
