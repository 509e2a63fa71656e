/*
 * A ScriptableObject holding UI sprites, fonts and materials set in the inspector. OnEnable
 * indexes the serialized arrays into lookups: buttons by style, progress bars by size then style,
 * and backgrounds by size then kind. The getters return null when nothing matches. Activity
 * sprites are looked up by the sprite asset's own name through a map built on first request.
 */
using System;
using System.Collections.Generic;
using JALMELIO.Extension;
using UnityEngine;

public class UIAssetContainer : ScriptableObject
{
    [Serializable]
    public class ActivityAsset
    {
        public Sprite goal;
        public Sprite build;
        public Sprite clearCorpse;
        public Sprite research;
        public Sprite quest;
        public Sprite train;
        public Sprite heal;
        public Sprite march;
        public Sprite attack;
        public Sprite attackDisabled;
        public Sprite defend;
        public Sprite defendDisabled;
        public Sprite scout;
        public Sprite scoutDisabled;
        public Sprite loot;
        public Sprite lootDisabled;
        public Sprite dragon;
        public Sprite chest;
        public Sprite collectGold;
        public Sprite collectFood;
        public Sprite ally;
        public Sprite allyReduced;

        /// <summary>
        /// Keyed by each Sprite asset's name, not by field name.
        /// </summary>
        private Dictionary<string, Sprite> sprites;

        public Sprite Get(string name)
        {
            Sprite result = null;
            // A null or empty name returns null without building the map.
            if (!string.IsNullOrEmpty(name))
            {
                // Built once, on the first non-empty request. Every listed field must be assigned,
                // or reading .name throws. Two sprites with the same asset name make the
                // initializer's Add throw.
                if (sprites == null)
                    sprites = new Dictionary<string, Sprite>
                    {
                        {goal.name, goal},
                        {build.name, build},
                        {clearCorpse.name, clearCorpse},
                        {research.name, research},
                        {quest.name, quest},
                        {train.name, train},
                        {heal.name, heal},
                        {march.name, march},
                        {attack.name, attack},
                        {attackDisabled.name, attackDisabled},
                        {defend.name, defend},
                        {defendDisabled.name, defendDisabled},
                        {scout.name, scout},
                        {scoutDisabled.name, scoutDisabled},
                        {loot.name, loot},
                        {dragon.name, dragon},
                        {chest.name, chest},
                        {collectGold.name, collectGold},
                        {collectFood.name, collectFood},
						{ally.name, ally},
						{allyReduced.name, allyReduced}
                    };
                result = sprites.GetValueOrNull(name);
            }
            return result;
        }
    }

    [Serializable]
    public class CitySelectionButtonAsset
    {
        public Sprite info;
        public Sprite upgrade;
        public Sprite destroy;
        public Sprite attack;
    }

    [Serializable]
    public class MiscAsset
    {
        public Sprite toggleOn;
        public Sprite toggleOff;
        public Sprite trashOn;
        public Sprite trashOff;
        public Sprite trashIconOn;
        public Sprite trashIconOff;
        public Sprite arrowExpand;
        public Sprite arrowCollapse;
        public Sprite errorIcon;
    }

    [Serializable]
    public class ButtonAsset
    {
        /// <summary>
        /// Key in buttonAssets. With duplicate styles, the later array entry wins.
        /// </summary>
        public ButtonStyleEnum style;

        [Space] public Sprite buttonActive;
        public Sprite buttonInactive;
        public Sprite buttonOverlay;

        [Space] public Font font;
        public TMPro.TMP_FontAsset tmpFont;
        public Material tmpMaterial;
        public Color textColor;
        public Color outlineColor;
        [Space] public float height;
	    public float pressedOffset;

		[Space] public Material actionableMaterial;
        public Material inactionableMaterial;
    }

    [Serializable]
    public class ProgressBarAsset
    {
        public ProgressBarSizeEnum size;
        public ProgressBarStyleEnum style;
        public Sprite progressBarSprite;
        public Font font;
        public TMPro.TMP_FontAsset internalTMPFont;
        public Material internalTMPMaterial;
        public int fontSize;
        public Color textColor;
        public Color outlineColor;
        public Font externalFont;
        public TMPro.TMP_FontAsset externalTMPFont;
        public Material externalTMPMaterial;
        public Color externalTextColor;
    }

    [Serializable]
    public class ProgressBarBackgroundAsset
    {
        public ProgressBarSizeEnum size;
        public ProgressBarBackgroundEnum background;
        public Sprite progressBarBackgroundSprite;
        public Color progressBarBackgroundColor;
        public float height;
    }


    private readonly Dictionary<ButtonStyleEnum, ButtonAsset> buttonAssets =
        new Dictionary<ButtonStyleEnum, ButtonAsset>();

    private readonly Dictionary<ProgressBarSizeEnum, Dictionary<ProgressBarStyleEnum, ProgressBarAsset>>
        progressBarAssets =
            new Dictionary<ProgressBarSizeEnum, Dictionary<ProgressBarStyleEnum, ProgressBarAsset>>();

    private readonly Dictionary<ProgressBarSizeEnum, Dictionary<ProgressBarBackgroundEnum, ProgressBarBackgroundAsset>>
        progressBarBackgroundAssets =
            new Dictionary<ProgressBarSizeEnum,
                    Dictionary<ProgressBarBackgroundEnum, ProgressBarBackgroundAsset>>();

    public ActivityAsset activity;
    public CitySelectionButtonAsset citySelectionButton;
    public MiscAsset misc;
    public ButtonAsset[] buttons;
    public ProgressBarAsset[] progressBars;
    public ProgressBarBackgroundAsset[] progressBarBackgrounds;

    /// <summary>
    /// For each font, the first button using it supplies the material that later buttons with that
    /// font receive. Example: buttons A and B both use font F with materials M1 and M2, so B gets
    /// M1.
    /// </summary>
    [ContextMenu("FIX MATERIALS N SHIT")]
    private void FixMaterialsOnButtons()
    {
        var fonts = new Dictionary<TMPro.TMP_FontAsset, Material>();
        for (int i = 0; i < buttons.Length; i++)
        {
            if (fonts.ContainsKey(buttons[i].tmpFont))
            {
                buttons[i].tmpMaterial = fonts[buttons[i].tmpFont];
            }
            else
            {
                fonts[buttons[i].tmpFont] = buttons[i].tmpMaterial;
            }
        }
    }

    /// <summary>
    /// The dictionaries are never cleared. Re-enabling overwrites entries by key, but keys dropped
    /// from the arrays keep their old entries.
    /// </summary>
    private void OnEnable()
    {
        foreach (var buttonAsset in buttons)
            buttonAssets[buttonAsset.style] = buttonAsset;

        foreach (var barAsset in progressBars)
        {
            // The inner dictionary is created the first time a size appears.
            if (!progressBarAssets.ContainsKey(barAsset.size))
                progressBarAssets[barAsset.size] = new Dictionary<ProgressBarStyleEnum, ProgressBarAsset>();

            progressBarAssets[barAsset.size][barAsset.style] = barAsset;
        }

        foreach (var bgAsset in progressBarBackgrounds)
        {
            if (!progressBarBackgroundAssets.ContainsKey(bgAsset.size))
                progressBarBackgroundAssets[bgAsset.size] =
                    new Dictionary<ProgressBarBackgroundEnum, ProgressBarBackgroundAsset>();

            progressBarBackgroundAssets[bgAsset.size][bgAsset.background] = bgAsset;
        }
    }

    public ButtonAsset GetButtonAsset(ButtonStyleEnum style)
    {
        ButtonAsset result = null;
        // TryGetValue leaves result null on a miss.
        buttonAssets.TryGetValue(style, out result);
        return result;
    }

    public ProgressBarAsset GetProgressBarAsset(ProgressBarSizeEnum size, ProgressBarStyleEnum style)
    {
        ProgressBarAsset result = null;
        // A missing size or a missing style both give null.
        if (progressBarAssets.ContainsKey(size))
            progressBarAssets[size].TryGetValue(style, out result);
        return result;
    }

    public ProgressBarBackgroundAsset GetProgressBarBackgroundAsset(ProgressBarSizeEnum size,
        ProgressBarBackgroundEnum background)
    {
        ProgressBarBackgroundAsset result = null;
        if (progressBarBackgroundAssets.ContainsKey(size))
            progressBarBackgroundAssets[size].TryGetValue(background, out result);
        return result;
    }
}
