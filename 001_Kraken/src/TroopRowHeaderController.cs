/*
 * A table header cell showing a label and a formatted troop total as "prefix: total".
 */
using UnityEngine.UI;

public class TroopRowHeaderController : Tacticsoft.TableViewCell
{
    public Text title;

    public void Setup(string prefix, ulong totalTroopCount)
    {
        title.text = string.Format(new LocalizedString("{0}: {1}"), prefix, KrakenUtility.FormatDecimal(totalTroopCount));
    }
}
