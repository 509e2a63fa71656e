/*
 * Shows a store promotion HUD element while the bubble may be shown and time remains. The
 * controller creates its own StoreHighlightDriver in Start and observes it while enabled. It
 * checks again whenever the driver reports a change or the UI updates. Each check either shows the
 * element and schedules the next check at the promotion's end, or hides it and stops coroutines.
 */
using UnityEngine;

public class StoreHighlightHudController : BaseQuestHudController
{
	[Space]
	public BaseTimerTextController timerText;

	private StoreHighlightDriver storeHighlightDriver;

	protected override void Start()
	{
		storeHighlightDriver = new StoreHighlightDriver();
		storeHighlightDriver.Initialize(this);
		base.Start();
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		// Guarded by started because Unity runs the first OnEnable before Start, and Start is
		// where the driver is created.
		if (started)
		{
			storeHighlightDriver.StartObserving();
		}
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		if (storeHighlightDriver != null)
		{
			storeHighlightDriver.StopObserving();
		}
	}

	public override bool Hide()
	{
		bool result = base.Hide();
		if (result)
		{
			timerText.StopTicking();
		}
		return result;
	}

	public override bool Show()
	{
		bool result = base.Show();
		if (result && storeHighlightDriver.EndDateTime.HasValue)
		{
			timerText.StartTicking(storeHighlightDriver.EndDateTime.Value);
		}
		return result;
	}

	protected override void OnUIUpdate()
	{
		ProcessQuestInfoQueue();
	}

	public void OnStoreHighlightUpdate()
	{
		ProcessQuestInfoQueue();
	}

	protected override void ProcessQuestInfoQueue()
	{
		if (CanDisplaySpeechBubble() && storeHighlightDriver != null && storeHighlightDriver.SecondsToEnd > 0)
		{
			Show();
			ResetTimedUpdate(storeHighlightDriver.SecondsToEnd);
		}
		else
		{
			Hide();
			StopAllCoroutines();
		}
	}

	public override void OnDisplayClicked()
	{
		base.OnDisplayClicked();
		if (storeHighlightDriver != null)
		{
			storeHighlightDriver.OnClick();
		}
	}
}
