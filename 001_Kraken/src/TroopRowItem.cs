/// <summary>
/// Common base for the HeroItem and TroopItem rows; it holds no data.
/// </summary>
public abstract class TroopRowItem
{
	protected TroopRowItem ()
	{
	}
}
