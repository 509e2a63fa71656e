/*
 * Indexes quest icon sprites by sprite name when the asset is enabled, and returns the default
 * icon for any name not found.
 */
using System.Collections.Generic;
using UnityEngine;

public class QuestAssetContainer : ScriptableObject
{
    public const string DEFAULT_BACKGROUND_ASSET_NAME = "Default";

    public Sprite[] questIcons;
    public Sprite defaultQuestIcon;

    private Dictionary<string, Sprite> iconsByName = new Dictionary<string, Sprite>();

    private void OnEnable()
    {
        foreach (Sprite icon in questIcons)
        {
            // Two icons with the same sprite name make Add throw, and a null array entry throws
            // when icon.name is read.
            iconsByName.Add(icon.name, icon);
        }
    }

    public Sprite GetQuestIcon(string assetName)
    {
        Sprite sprite = null;
        iconsByName.TryGetValue(assetName, out sprite);

        if (sprite == null)
        {
            sprite = defaultQuestIcon;
        }

        return sprite;
    }
}
