using System.Collections.Generic;
using JALMELIO.UI;

/// <summary>
/// Base for stores that raise toasts; holds them back until the game screen has started.
/// </summary>
public abstract class KrakenBaseStore<T> : BaseStore<T> where T : KrakenBaseStore<T>
{
	/**
	 * This is flipped to true right before the game stuff is loaded after KrakenScreenController has started.
	 * By using this trick we can discard one game event coming from the intial login state call and not spam the user
	 * with toasts about loading data
	 */
	protected bool gameLoaded = false;

	private Queue<ToastOverlayController<ToastType>.ToastNotification> toastQueue = new Queue<ToastOverlayController<ToastType>.ToastNotification>();

	protected KrakenBaseStore()
	{
		
	}

	/// <summary>
	/// The first KrakenScreenController start turns on live toasts and sends everything queued so
	/// far, in arrival order.
	/// </summary>
	public override void OnScreenStarted(BaseScreenController screen)
	{
		base.OnScreenStarted(screen);
		if (screen is KrakenScreenController)
		{
			gameLoaded = true;
			KrakenToastOverlayController toastController = KrakenScreenController.Instance.toastOverlay;
			foreach (ToastOverlayController<ToastType>.ToastNotification toast in toastQueue)
			{
				toastController.EnqueueToast(toast);
			}
			toastQueue.Clear();
		}
	}

	/// <summary>
	/// Before the game screen loads, toasts are queued instead of shown.
	/// </summary>
	protected void EnqueueToast(ToastOverlayController<ToastType>.ToastNotification toast)
	{
		if(gameLoaded)
		{
			KrakenScreenController.Instance.toastOverlay.EnqueueToast(toast);
		}
		else
		{
			toastQueue.Enqueue(toast);
		}
	}
}
