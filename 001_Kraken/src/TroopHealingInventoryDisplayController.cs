/*
 * Display slot for healing timers; Setup only calls Clean, which holds no state.
 */
using TMPro;
using UnityEngine;

public class TroopHealingInventoryDisplayController : MonoBehaviour
{
	public void Setup(HealingTimerTracker healingTimerTracker)
	{
		Clean();
	}

	public void Clean()
	{
	}
}
