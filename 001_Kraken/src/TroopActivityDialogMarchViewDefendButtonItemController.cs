/*
 * Forwards the defend button click to the rally info dialog passed to Setup, so Setup must run
 * before any click.
 */
using Tacticsoft;
using UnityEngine;

public class TroopActivityDialogMarchViewDefendButtonItemController : TableViewCell
{
	public ButtonStyleController defendButton;

	private TroopActivityRallyInfoDialogController parent;

	public void Setup(TroopActivityRallyInfoDialogController parent)
	{
		this.parent = parent;
	}

	public void OnDefendButtonClicked()
	{
		parent.OnDefendClicked();
	}
}
