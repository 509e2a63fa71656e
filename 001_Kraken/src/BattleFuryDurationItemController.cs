/*
 * Fills one pooled row with a description and a duration in seconds, shown as minutes rounded up,
 * so 90 shows 2.
 */
using UnityEngine;
using TMPro;

public class BattleFuryDurationItemController : PoolableUIObject
{
	public TextMeshProUGUI description;
	public TextMeshProUGUI duration;

	public void Setup(string description, ulong duration)
	{
		this.description.text = KrakenUtility.ToTitleCase(description);
		this.duration.text = string.Format(new LocalizedString("{0} MINS"), ((ulong)Mathf.Ceil(duration / 60f)).ToString());
	}
}
