/*
 * Bubble that shows a collected amount as a plus-prefixed formatted number.
 */
using UnityEngine.UI;

public class TileCollectBubbleController : TileBubbleController
{
	public Text text;

	public void Setup(int amount)
	{
		text.text = string.Format("+{0}", KrakenUtility.FormatDecimal(amount, true, true));
	}
}
