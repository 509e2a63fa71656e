/*
 * Badge driver whose value is set directly through SetCount and shown at once, without observing
 * any store.
 */
using UnityEngine;

public class DummyBadgeDriver : AbstractBadgeDriver
{
    private int storedCount = 0;

    public void SetCount(int count)
    {
        storedCount = count;
        UpdateBadge();
    }

    public override void UpdateBadge()
    {
        Show(storedCount, null);
    }
}
