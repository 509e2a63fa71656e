/*
 * Fills a cost button with a formatted amount, a reward sprite and a click callback, and tints the
 * amount when the player's displayed resources fall short. Text goes to either a legacy Text or a
 * TextMeshProUGUI, chosen by whether display is set. Setup makes sure the original colors are
 * cached, resets the tint, then walks the four resource costs and the point cost. When no cost is
 * positive it falls back to override text. Sprites queried from AssetStore are tied to this
 * instance and released on disable.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ButtonCostDriver : MonoBehaviour
{
    public delegate void ButtonCostOnClick();

    public Image icon;
    public Text display;
    public TextMeshProUGUI tmpDisplay;
    public Image image;
    public ButtonStyleController styleController;
    private Outline displayTextOutline;

    private ButtonCostOnClick onClick;

    private Color originalDisplayTextColor;
    private Color originalTmpOutlineColour;
    private bool released;

    void Awake()
    {
        ReleaseTheKraken();
    }

    private void ReleaseTheKraken()
    {
        if (display != null)
        {
            displayTextOutline = display.GetComponent<Outline>();
            originalDisplayTextColor = display.color;
        }
        else
        {
            displayTextOutline = null;
            originalDisplayTextColor = tmpDisplay.color;
            // Cached so SetTextColor can restore the underlay after it replaces it with a clear
            // color.
            originalTmpOutlineColour = tmpDisplay.fontMaterial.GetColor("_UnderlayColor");
        }

        released = true;
    }

    private bool ShouldTint()
    {
        if (styleController != null && styleController.Actionable)
        {
            return true;
        }

        return false;
    }

    private void SetDisplayText(string displayText)
    {
        if (display != null)
        {
            display.text = displayText;
        }
        else
        {
            tmpDisplay.text = displayText;
        }
    }

    private void SetTextColor(Color color, bool withOutline)
    {
        // Without an actionable style controller no color or outline changes at all, including the
        // reset at the start of Setup.
        if (ShouldTint() == false)
        {
            return;
        }

        if (display != null)
        {
            display.color = color;
            if (displayTextOutline != null)
            {
                displayTextOutline.enabled = withOutline;
            }
        }
        else
        {
            tmpDisplay.color = color;
            tmpDisplay.fontMaterial.SetColor("_UnderlayColor", withOutline ? originalTmpOutlineColour : Color.clear);
        }
    }

    public void Setup(int costRes1 = 0, int costRes2 = 0, int costRes3 = 0, int costRes4 = 0, int costPoints = 0, string overrideText = null, ButtonCostOnClick onClick = null)
    {
        // Covers Setup being called before Awake has cached the original colors.
        if (released == false)
        {
            ReleaseTheKraken();
        }

        SetTextColor(originalDisplayTextColor, true);

        int costCountCheck = 0;
        int[] costRes = new int[] {costRes1, costRes2, costRes3, costRes4 };
        // Runs from index 4 down to 1 and casts each index to ResourceType. Each positive cost
        // overwrites the text and sprite, so costRes2 = 50 with costRes4 = 10 ends showing 50, and
        // a positive costPoints then overrides both.
        for (int i = 4; i > 0; i--)
        {
            int resValue = costRes[i - 1];
            ResourceType resType = (ResourceType)i;

            if (resValue > 0)
            {
                SetDisplayText(KrakenUtility.FormatDecimal(resValue, true));

                Resource res;
                // Tints only when the resource has an entry and its amount is below the cost; a
                // missing entry keeps the normal color.
                if (Singleton<ResourceStore>.Instance.displayedResources.TryGetValue((int)resType, out res)
                    && res.amount < resValue)
                {
                    SetTextColor(SingletonBehaviour<AssetContainerController>.Instance.colorAsset.resourceNotMet, false);
                }

                image.sprite = AssetStore.Instance.GetRewardBtnAsset(this, Reward.Type.RESOURCE, (int)resType);
                costCountCheck++;
            }
        }

        if (costPoints > 0)
        {
            SetDisplayText(KrakenUtility.FormatDecimal(costPoints, true));
            image.sprite = AssetStore.Instance.GetRewardBtnAsset(this, Reward.Type.JEWEL, 1);
            costCountCheck++;
        }

        // Override text applies only when no cost was positive; otherwise it is ignored and both
        // images stay active.
        if (costCountCheck < 1 && overrideText != null)
        {
            if (icon != null)
            {
                icon.gameObject.SetActive(false);
            }
            image.gameObject.SetActive(false);
            SetDisplayText(overrideText);
        }
        else
        {
            if (icon != null)
            {
                icon.gameObject.SetActive(true);
            }
            image.gameObject.SetActive(true);
        }

        this.onClick = onClick;
    }

    public void OnClick()
    {
        if (onClick != null)
        {
            onClick();
        }
    }

    void OnDisable()
    {
        AssetStore.Instance.ClearQueriedAssets(this);
    }
}
