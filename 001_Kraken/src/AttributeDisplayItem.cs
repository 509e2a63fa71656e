/*
 * Fills one pooled attribute row from numbers and render options: a name, an icon, a left value,
 * an optional comparison icon and a right value. Every text slot has a TextMeshPro field and a
 * legacy Text field, and the TextMeshPro one is used when assigned. SetAttribute decides, per
 * display style, which sides are visible and what they hold. It calls SetupDisplay to format a
 * side's text and Colorize to pick its color. SetAttributeOverride shows a fixed string instead,
 * and SetupDatum fills the row from an IStatDatum for other stat lists.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class AttributeDisplayItem : MonoBehaviour, IStatItem {
    [Header("Table Components")]
    public Image backgroundColor;

    [Header("Attribute Description")]
    public Image attributeIcon;
    public Text attributeName;
    public TMP_Text tmpAttributeName;
    
    [Header("Value Rendering")]
    public Text leftValue;
    public TMP_Text tmpLeftValue;
    public Image comparisonIcon;
    public Text rightValue;
    public TMP_Text tmpRightValue;
    
    [Header("Required Resources")]
    public Sprite changeIcon;
    public Sprite upgradeIcon;
    public Sprite defaultAttributeIcon;

    [Space]
    public string zeroReplacementString;
    
    [Space]
    public Color positiveColor;
    public Color neutralColor;
    public Color negativeColor;

    enum Side {
        LEFT, RIGHT
    }

    /// <summary>
    /// Each style except MAXED resets the comparison icon to this rotation, so a pooled row does
    /// not keep an earlier rotation.
    /// </summary>
    private Quaternion normalOrientation = Quaternion.identity;
    private Quaternion upsidedownOrientation = Quaternion.Euler(new Vector3(0, 0, 180));

    private bool _displayDifference;
    /// <summary>
    /// Read by SetAttribute for the right side in comparison styles, and by Colorize to decide
    /// whether a zero target counts as neutral.
    /// </summary>
    public bool DisplayDifference {
        get { return _displayDifference; }
        set { _displayDifference = value; }
    }

    private bool _displayBonus;
    /// <summary>
    /// In CURRENT style, a true value makes the current value show with a sign, e.g. current 5
    /// gives "+5".
    /// </summary>
    public bool DisplayBonus {
        get { return _displayBonus; }
        set { _displayBonus = value; }
    }

    /// <summary>
    /// highlightRow only toggles the background image. The right side is shown for every handled
    /// style, and the left side only for COMPARISON, UPGRADE, DOWNGRADE and MAXED.
    /// </summary>
    public void SetAttribute(AttributeDisplay.DisplayStyle style, string attribute, float current, float target, AttributeStringContainer attributeStrings, bool highlightRow = false) {
        var options = attributeStrings.GetAttributeRenderOptions(attribute);

        if (tmpAttributeName != null) {
            tmpAttributeName.text = options.name;
        } else if (attributeName != null) {
            attributeName.text = options.name;
        }
        
        if (attributeIcon != null) {
            attributeIcon.sprite = options.icon;
            // Falls back to defaultAttributeIcon when the render options have no icon.
            attributeIcon.sprite = attributeIcon.sprite != null ? attributeIcon.sprite : defaultAttributeIcon;
        }
        
        if (backgroundColor != null) {
            backgroundColor.enabled = highlightRow;
        }

        // Defaults used unless a style case changes them: left hidden, right shown, and the right
        // font copied from the left.
        var displayLeft = false;
        var copyFontStyle = true;
        var displayRight = true;
        switch (style) {
            case AttributeDisplay.DisplayStyle.CURRENT:
                if (comparisonIcon != null) {
                    comparisonIcon.gameObject.SetActive(false);
                    comparisonIcon.transform.localRotation = normalOrientation;
                }
                // Passing 0 as the base makes a difference display, when enabled, show the current
                // value with a sign.
                SetupDisplay(Side.RIGHT, DisplayBonus, attribute, 0, current, attributeStrings);
                Colorize(Side.RIGHT, neutralColor);
                break;
            case AttributeDisplay.DisplayStyle.DISPLAY:
                if (comparisonIcon != null) {
                    comparisonIcon.gameObject.SetActive(false);
                    comparisonIcon.transform.localRotation = normalOrientation;
                }
                // DISPLAY shows the target, colored against zero: positive above zero, neutral at
                // zero, negative below.
                SetupDisplay(Side.RIGHT, false, attribute, 0, target, attributeStrings);
                Colorize(Side.RIGHT, 0, target);
                break;
            // COMPARISON sets comparisonIcon and the left text and sets displayLeft, so
            // the left value is shown at the end.
            case AttributeDisplay.DisplayStyle.COMPARISON:
                if (comparisonIcon != null) {
                    comparisonIcon.gameObject.SetActive(true);
                    comparisonIcon.transform.localRotation = normalOrientation;
                    comparisonIcon.sprite = changeIcon;
                }
                SetupDisplay(Side.LEFT, false, attribute, 0, current, attributeStrings);
                Colorize(Side.LEFT, neutralColor);
                displayLeft = true;
                displayRight = true;

                SetupDisplay(Side.RIGHT, DisplayDifference, attribute, current, target, attributeStrings);
                // With DisplayDifference set, the right side shows the signed change, e.g. current
                // 10 and target 7 give "-" plus the formatted 3, colored negative.
                Colorize(Side.RIGHT, current, target);
                break;

            case AttributeDisplay.DisplayStyle.UPGRADE:
                if (comparisonIcon != null) {
                    comparisonIcon.gameObject.SetActive(false);
                    comparisonIcon.transform.localRotation = normalOrientation;
                }
                displayLeft = true;
                SetupDisplay(Side.LEFT, false, attribute, 0, current, attributeStrings);
                Colorize(Side.LEFT, neutralColor);
                
                SetupDisplay(Side.RIGHT, DisplayDifference, attribute, current, target, attributeStrings);
                Colorize(Side.RIGHT, current, target);
                break;

            case AttributeDisplay.DisplayStyle.DOWNGRADE:
                if (comparisonIcon != null) {
                    comparisonIcon.gameObject.SetActive(false);
                    comparisonIcon.transform.localRotation = normalOrientation;
                }
                displayLeft = true;
                SetupDisplay(Side.LEFT, false, attribute, 0, current, attributeStrings);
                Colorize(Side.LEFT, neutralColor);

                SetupDisplay(Side.RIGHT, DisplayDifference, attribute, current, target, attributeStrings);
                Colorize(Side.RIGHT, current, target);
                break;

            case AttributeDisplay.DisplayStyle.MAXED:
                if (comparisonIcon != null) {
                    comparisonIcon.gameObject.SetActive(false);
                }
                // The "MAX" text keeps its own font, so the left font is not copied onto it; the
                // comparison icon's rotation is left as it was.
                copyFontStyle = false;
                displayLeft = true;

                SetupDisplay(Side.LEFT, false, attribute, 0, current, attributeStrings);
                Colorize(Side.LEFT, neutralColor);
                
                Colorize(Side.RIGHT, positiveColor);
                if (tmpRightValue != null) {
                    tmpRightValue.text = new LocalizedString("MAX");
                } else if (rightValue != null) {
                    rightValue.text = new LocalizedString("MAX");
                }

                break;
        }
        
        if (tmpLeftValue != null) {
            tmpLeftValue.gameObject.SetActive(displayLeft);
        } else if (leftValue != null) {
            leftValue.gameObject.SetActive(displayLeft);
        }

        if (tmpRightValue != null) {
            tmpRightValue.gameObject.SetActive(displayRight);
        } else if (rightValue != null) {
            rightValue.gameObject.SetActive(displayRight);
        }
        
        // Left and right values share the left side's font and size, so both columns match.
        if (copyFontStyle && tmpLeftValue != null && tmpRightValue != null) {
            tmpRightValue.font = tmpLeftValue.font;
            tmpRightValue.fontSize = tmpLeftValue.fontSize;
        } else if (copyFontStyle && leftValue != null && rightValue != null) {
            rightValue.font = leftValue.font;
            rightValue.fontSize = leftValue.fontSize;
        }
    }
    
    /// <summary>
    /// Unlike SetAttribute, this dereferences backgroundColor and comparisonIcon without checks, so
    /// both must be assigned on rows used in OVERRIDE style.
    /// </summary>
    public void SetAttributeOverride(AttributeDisplay.DisplayStyle style, string attribute, string overrideText, AttributeStringContainer attributeStrings, bool highlightRow = false) {
        var options = attributeStrings.GetAttributeRenderOptions(attribute);

        if (tmpAttributeName != null) {
            tmpAttributeName.text = options.name;
        } else if (attributeName != null) {
            attributeName.text = options.name;
        }
        if (attributeIcon != null) {
            attributeIcon.sprite = options.icon;
            attributeIcon.sprite = attributeIcon.sprite != null ? attributeIcon.sprite : defaultAttributeIcon;
        }
        backgroundColor.enabled = highlightRow;
        comparisonIcon.gameObject.SetActive(false);
        
        if (tmpLeftValue != null) {
            tmpLeftValue.gameObject.SetActive(false);
        } else if (leftValue != null) {
            leftValue.gameObject.SetActive(false);
        }
        
        if (tmpRightValue != null) {
            tmpRightValue.gameObject.SetActive(true);
            tmpRightValue.text = overrideText;
            // Override text always uses the positive color and hides the left value.
            tmpRightValue.color = positiveColor;
        } else if (rightValue != null) {
            rightValue.gameObject.SetActive(true);
            rightValue.text = overrideText;
            rightValue.color = positiveColor;
        }
    }

    /// <summary>
    /// The value goes through options.ApplyDisplayRule in both branches, so units and rounding come
    /// from the attribute's render options.
    /// </summary>
    private void SetupDisplay(Side side, bool displayDifference, string attribute, float current, float target, AttributeStringContainer attributeStrings) {
        var options = attributeStrings.GetAttributeRenderOptions(attribute);

        string displayText;
        if (displayDifference) {
            var diff = target -current;
            // A zero difference gets "+", and the magnitude is formatted separately, so the sign
            // is never doubled.
            var prefix = diff < 0 ? "-{0}" : "+{0}";
            displayText = string.Format(prefix, options.ApplyDisplayRule(Mathf.Abs(diff)));
        } else {
            // The replacement applies only when the target is exactly zero and a replacement
            // string is set; otherwise the display rule formats the target.
            displayText = target != 0 || String.IsNullOrEmpty(zeroReplacementString) ? options.ApplyDisplayRule(target) : zeroReplacementString;
        }

        if (side == Side.LEFT) {
            if (tmpLeftValue != null) {
                tmpLeftValue.text = displayText;
            } else if (leftValue != null) {
                leftValue.text = displayText;
            }
        } else {
            if (tmpRightValue != null) {
                tmpRightValue.text = displayText;
            } else if (rightValue != null) {
                rightValue.text = displayText;
            }
        }
    }

    /// <summary>
    /// The rules are checked in order: a rise is positive; an equal value is neutral; a drop to
    /// zero is neutral unless DisplayDifference is set; any other drop is negative. For example,
    /// current 5 and target 0 is neutral, but negative once DisplayDifference is on.
    /// </summary>
    private void Colorize(Side side, float current, float target) {
        Color modifiedColor;
        if (target > current) {
            modifiedColor = positiveColor;
        } else if (target == current || (target == 0 && !DisplayDifference)) {
            modifiedColor = neutralColor;
        } else {
            modifiedColor = negativeColor;
        }

        Colorize(side, modifiedColor);
    }

    /// <summary>
    /// Colors whichever text component SetupDisplay wrote to for the same side.
    /// </summary>
    private void Colorize(Side side, Color color) {
        if (side == Side.LEFT) {
            if (tmpLeftValue != null) {
                tmpLeftValue.color = color;
            } else if (leftValue != null) {
                leftValue.color = color;
            }
        } else {
            if (tmpRightValue != null) {
                tmpRightValue.color = color;
            } else if (rightValue != null) {
                rightValue.color = color;
            }
        }
    }

    public void Clean() { }

    /// <summary>
    /// Writes only the name and the right text, and shows the datum's historic value rather than
    /// its display value; the icon, the left side and the visibility flags keep their earlier
    /// state.
    /// </summary>
    public void SetupDatum(IStatDatum statDatum) {
        if (tmpRightValue != null) {
            tmpRightValue.text = statDatum.HistoricValue;
        } else if (rightValue != null) {
            rightValue.text = statDatum.HistoricValue;
        }
        if (tmpAttributeName != null) {
            tmpAttributeName.text = statDatum.DisplayName;
        } else if (attributeName != null) {
            attributeName.text = statDatum.DisplayName;
        }
    }
}
