/*
 * Shows up to four resource amounts (gold, food, stone, event), each through a TextMeshPro text or
 * a legacy Text plus a list of objects switched on and off with it. Every Setup overload ends in
 * the six-argument Setup, which writes text for positive amounts and hides the rest, keeping food
 * visible when nothing else is. The color overloads then tint the texts after that call. The click
 * handlers open a reward description modal for one resource each.
 */
using UnityEngine;
using UnityEngine.UI;
using HutongGames.PlayMaker;
using System;
using System.Collections.Generic;
using JALMELIO.Extension;
using TMPro;

/// <summary>
/// Controller for cost layouts, so we can easily design different controls for Gold, Food and Event display...
/// </summary>
public class CostLayoutController : MonoBehaviour
{
    /// <summary>
    /// Legacy Text controls, written only when the matching TMP_Text field below is null.
    /// </summary>
    public Text goldCostText;
    public Text foodCostText;
    public Text stoneCostText;
    public Text eventCostText;

    public TMP_Text tmpGoldCostText;
    public TMP_Text tmpFoodCostText;
    public TMP_Text tmpStoneCostText;
    public TMP_Text tmpEventCostText;

    /// <summary>
    /// Every object in a list is made active or inactive together with its resource.
    /// </summary>
    public List<GameObject> goldCostObjects;
    public List<GameObject> foodCostObjects;
    public List<GameObject> stoneCostObjects;
    public List<GameObject> eventCostObjects;

    /// <summary>
    /// Setup the cost with shortened values and without a bonus sign
    /// </summary>
    /// <param name="goldCost"></param>
    /// <param name="foodCost"></param>
    public void Setup(float goldCost, float foodCost, float stoneCost, float eventCost)
    {
        // Defaults to shortened numbers and no bonus prefix.
        Setup(goldCost, foodCost, stoneCost, eventCost, true, false);
    }

    public void Setup(float goldCost, float foodCost, float stoneCost, float eventCost, bool shorten, bool isBonus)
    {
        string template = "{0}";
        if (isBonus) template = new LocalizedString("+{0}");

        // Check the gold cost
        if (goldCost > 0)
        {
            // The cast to long drops any fraction, so 12.9 shows as 12. Text is only written for a
            // positive amount, because a zero or negative amount hides the objects anyway.
            SetText(ResourceType.GOLD, (long)goldCost, shorten, isBonus);
        }
        foreach (GameObject go in goldCostObjects)
        {
            go.SetActive(goldCost > 0);
        }

        // Check the stone cost
        if (stoneCost > 0)
        {
            SetText(ResourceType.STONE, (long)stoneCost, shorten, isBonus);
        }
        foreach (GameObject go in stoneCostObjects)
        {
            go.SetActive(stoneCost > 0);
        }

        // Check the event cost
        if (eventCost > 0)
        {
            SetText(ResourceType.EVENT, (long)eventCost, shorten, isBonus);
        }
        foreach (GameObject go in eventCostObjects)
        {
            go.SetActive(eventCost > 0);
        }

        // Check the food cost
        if(foodCost > 0 || (goldCost <= 0 && stoneCost <= 0 && eventCost <= 0))
        {
            // Current design dictates that either the food text must always be visible, or at least one other
            SetText(ResourceType.FOOD, (long)foodCost, shorten, isBonus);
        }
        // Food stays shown when positive or when no other resource is positive; with all four at
        // 0, the food text reads "0" and is the only one visible.
        foreach (GameObject go in foodCostObjects)
        {
            go.SetActive(foodCost > 0 || (goldCost <= 0 && stoneCost <= 0 && eventCost <= 0));
        }
    }

    /// <summary>
    /// Setup the cost but also with a specialized color
    /// </summary>
    /// <param name="goldCost"></param>
    /// <param name="foodCost"></param>
    /// <param name="goldCostColor"></param>
    /// <param name="foodCostColor"></param>
    public void Setup(float goldCost, float foodCost, Color goldCostColor, Color foodCostColor)
    {
        // Stone and event are passed as 0, so their objects are hidden, and colors are applied
        // only after Setup has set the texts.
        Setup(goldCost, foodCost, 0, 0);
        SetColor(ResourceType.GOLD, goldCostColor);
        SetColor(ResourceType.FOOD, foodCostColor);
    }

    public void Setup(Dictionary<ResourceType, int> resources, Color color, bool shorten = true, bool isBonus = false)
    {
        // A resource missing from the dictionary counts as 0 and is hidden, and the int values
        // widen to float for the main overload.
        Setup(resources.GetValueOrDefault(ResourceType.GOLD, 0), resources.GetValueOrDefault(ResourceType.FOOD, 0), resources.GetValueOrDefault(ResourceType.STONE, 0), resources.GetValueOrDefault(ResourceType.EVENT, 0), shorten, isBonus);
        // All four texts are tinted, including those hidden by Setup.
        SetColor(ResourceType.GOLD, color);
        SetColor(ResourceType.FOOD, color);
        SetColor(ResourceType.STONE, color);
        SetColor(ResourceType.EVENT, color);
    }

    /// <summary>
    /// Maps a resource type to its TMP and legacy controls; a type outside the four cases leaves
    /// both null and nothing is written.
    /// </summary>
    private void SetText(ResourceType type, long amount, bool shorten, bool isBonus)
    {
        Text textControl = null;
        TMP_Text tmpControl = null;
        switch (type)
        {
            case ResourceType.GOLD:
                textControl = goldCostText;
                tmpControl = tmpGoldCostText;
                break;
            case ResourceType.FOOD:
                textControl = foodCostText;
                tmpControl = tmpFoodCostText;
                break;
            case ResourceType.STONE:
                textControl = stoneCostText;
                tmpControl = tmpStoneCostText;
                break;
            case ResourceType.EVENT:
                textControl = eventCostText;
                tmpControl = tmpEventCostText;
                break;
        }

        // Set text...
        string template = "{0}";
        // For bonuses the template comes from a localized "+{0}" string, so the prefix can be
        // translated.
        if (isBonus) template = new LocalizedString("+{0}");
        // The shorten flag is passed to both of FormatDecimal's boolean arguments.
        string amountText = string.Format(template, KrakenUtility.FormatDecimal(amount, shorten, shorten));
        // TextMeshPro wins when both controls are assigned, so the legacy Text then keeps its old
        // value.
        if (tmpControl != null)
        {
            tmpControl.text = amountText;
        }
        else if (textControl != null)
        {
            textControl.text = amountText;
        }
    }

    /// <summary>
    /// Uses the same type-to-control mapping and TMP-first rule as SetText.
    /// </summary>
    private void SetColor(ResourceType type, Color color)
    {
        Text control = null;
        TMP_Text tmpControl = null;
        switch (type)
        {
            case ResourceType.GOLD:
                control = goldCostText;
                tmpControl = tmpGoldCostText;
                break;
            case ResourceType.FOOD:
                control = foodCostText;
                tmpControl = tmpFoodCostText;
                break;
            case ResourceType.STONE:
                control = stoneCostText;
                tmpControl = tmpStoneCostText;
                break;
            case ResourceType.EVENT:
                control = eventCostText;
                tmpControl = tmpEventCostText;
                break;
        }
        if (tmpControl != null)
        {
            tmpControl.color = color;
        }
        else if (control != null)
        {
            control.color = color;
        }
    }

    /// <summary>
    /// The four handlers differ only in the resource number given to the Reward.
    /// </summary>
    public void OnGoldClicked()
    {
        KrakenScreenController.Instance.ShowModal<RewardDescriptionModalController>(new Reward(Reward.Type.RESOURCE, 1,0 ));//1 specifies gold type)
    }

    public void OnFoodClicked(){
		KrakenScreenController.Instance.ShowModal<RewardDescriptionModalController>(new Reward(Reward.Type.RESOURCE, 2,0 )); //2 specifies food type
	}

    public void OnStoneClicked()
    {
        KrakenScreenController.Instance.ShowModal<RewardDescriptionModalController>(new Reward(Reward.Type.RESOURCE, 3,0 ));//3 specifies stone type)
    }

    public void OnEventClicked()
    {
        KrakenScreenController.Instance.ShowModal<RewardDescriptionModalController>(new Reward(Reward.Type.RESOURCE, 4,0 ));//4 specifies event type)
    }
}
