/*
 * Reports a configured tutorial trigger to the tutorial controller when this object is enabled or
 * handed out from a pool, and withdraws it when the object is disabled or returned. The trigger
 * object is built lazily from the inspector type and parameters on first use. The same instance is
 * reused afterwards, so a removal matches the trigger that was added.
 */
using UnityEngine;

public class TutorialUITrigger : MonoBehaviour, IPoolableLifecycleListener
{
	[Header("Trigger")]
	public TutorialTrigger.TriggerType triggerType;
	public int 	intParameter1;
	public int 	intParameter2;
	public string strParameter;

	private TutorialTrigger _tutorialTrigger;
	protected  TutorialTrigger tutorialTrigger {
		get
		{
			// Parameters are copied only once, so later inspector edits do not reach a trigger
			// that is already built.
			if (_tutorialTrigger == null)
			{
				_tutorialTrigger = TutorialTriggerConverter.GetTriggerObject (triggerType);
				_tutorialTrigger.triggerType = triggerType;
				if (_tutorialTrigger is IntTutorialTrigger) {
					var trigger = _tutorialTrigger as IntTutorialTrigger;
					trigger.intParameter = intParameter1;
				} else if (_tutorialTrigger is TwoIntTutorialTrigger) {
					var trigger = _tutorialTrigger as TwoIntTutorialTrigger;
					trigger.intParameter1 = intParameter1;
					trigger.intParameter2 = intParameter2;
				} else if (_tutorialTrigger is StringTutorialTrigger) {
					var trigger = _tutorialTrigger as StringTutorialTrigger;
					trigger.strParameter = strParameter;
				}
			}
			
			return _tutorialTrigger;
		}
	}

	public bool 	fireOnPool;

	[Header("Fires")]
	public bool 	fireOnEnable = true;

	private bool started = false;

	void Start () 
	{
		started = true;
		OnEnable ();
	}

	void OnEnable() {
		if (started && fireOnEnable) {
			if (TutorialController.RunningInstance != null) {
				TutorialController.Instance.AddTrigger (tutorialTrigger);
			}
		}
	}

	void OnDisable() {
		if (fireOnEnable){
			// Removal checks Instance rather than RunningInstance, so the trigger is withdrawn
			// even in cases where the add path would have skipped it.
			if (TutorialController.Instance != null) {
				TutorialController.Instance.RemoveTrigger (tutorialTrigger, true);
			}
		}
	}

	public void OnInitialized () {}

	public void OnGrantedFromPool () {
		if (fireOnPool) {
			if (TutorialController.RunningInstance != null) {
				TutorialController.Instance.AddTrigger (tutorialTrigger);
			}
		}
	}

	public void OnReturnToPool () {
		if (fireOnPool) {
			if (TutorialController.Instance != null) {
				TutorialController.Instance.RemoveTrigger (tutorialTrigger, true);
			}
		}
	}
}
