using TMPro;
using UnityEngine;

/// <summary>
/// A cost button that also names the action the cost pays for ("SCOUT" with its gold cost).
/// </summary>
public class ActionCostButtonController : CostButtonController
{
    public enum Action
    {
        COST,
        SCOUT,
        RECALL,
        SPEEDUP
    }

    public TMP_Text actionLabel;

    public void SetAction(Action action)
    {
        if (actionLabel == null)
        {
            return;
        }
        switch (action)
        {
            case Action.SCOUT:
                actionLabel.text = new LocalizedString("SCOUT");
                break;
            case Action.RECALL:
                actionLabel.text = new LocalizedString("RECALL");
                break;
            case Action.SPEEDUP:
                actionLabel.text = new LocalizedString("SPEED UP");
                break;
            default:
                actionLabel.text = string.Empty;
                break;
        }
    }
}
