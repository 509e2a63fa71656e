/*
 * Table header cell whose title shows the prefix, a colon and the formatted total troop count.
 */
using JALMELIO;

public class ResourceRowHeaderController : Tacticsoft.TableViewCell
{
    public UnityEngine.UI.Text title;

    public ResourceRowHeaderController()
    {
    }

    public void Setup(string prefix, ulong totalTroopCount)
    {
        this.title.text = string.Format(new LocalizedString("{0}: {1}"), prefix, KrakenUtility.FormatDecimal(totalTroopCount));
    }
}
