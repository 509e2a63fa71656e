/*
 * Display slot for training timers; Setup only calls Clean, which holds no state.
 */
using TMPro;
using UnityEngine;

public class TroopTrainingInventoryDisplayController : MonoBehaviour
{
	public void Setup(TrainingTimerTracker trainingTimerTracker)
	{
		Clean();
	}

	public void Clean()
	{
	}
}
