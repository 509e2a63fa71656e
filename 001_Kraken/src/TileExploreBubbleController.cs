/*
 * Bubble that shows an exploration cost as a formatted number.
 */
using UnityEngine.UI;

public class TileExploreBubbleController : TileBubbleController
{
	public Text text;

	public void Setup(int cost)
	{
		text.text = KrakenUtility.FormatDecimal(cost, true, true);
	}
}
