/*
 * Header cell that shows the text passed to Setup in its label.
 */
using Tacticsoft;

public class TroopActivityDialogMarchViewTableHeaderController : TableViewCell
{
	public TMPro.TextMeshProUGUI label;

	public void Setup(string label)
	{
		this.label.text = label;
	}
}
