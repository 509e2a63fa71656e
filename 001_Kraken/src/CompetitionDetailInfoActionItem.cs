/*
 * Fills one row with an action name and its points text. It then sets the points column's minimum
 * width to the text's preferred width so the layout reserves that space.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class CompetitionDetailInfoActionItem : MonoBehaviour
{
    public TMP_Text actionName;
    public TMP_Text pointsCount;
    public LayoutElement pointsCountLayoutElement;

    public void UpdateWithInfo(string actionName, string pointsString)
    {
        this.actionName.text = actionName;
        this.pointsCount.text = pointsString;
        this.pointsCountLayoutElement.minWidth = this.pointsCount.GetPreferredValues().x;
    }
}
