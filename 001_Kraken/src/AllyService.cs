/*
 * Client entry points for the ally feature: opening the dialog, fetching status, and buying or
 * dropping allies. Every action except GetStatus first checks the ALLY unfolding step and shows a
 * locked modal instead when it is not unfolded. Remote calls go through AllyManager. An activity
 * indicator starts before each call and stops in its success handler. Results are written to
 * AllyStore before the caller's callback receives them, and failures use the default failure
 * callback bound to the requesting controller.
 */
using JALMELIO.Utility;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class AllyService : AbstractPointsService
{
	/// <summary>
	/// Returns true when it has shown the locked modal, which tells callers to stop; the step is
	/// checked at level 1.
	/// </summary>
	private static bool ShowMissingAllyUnfoldingModel() {
		string unfoldingStepName = UnfoldingStep.ALLY;
		if (!UnfoldingService.IsUnfolded(unfoldingStepName, 1, true))
		{
			int unfoldingModelIndex = 1;
			string title = (string)new LocalizedString("Ally System Locked!");
			string description = (string)new LocalizedString("You'll need to rebuild the Waritorium to hire allies.");
			string closedTitle = (string)new LocalizedString("Ally Market Closed!");
			UnfoldingService.ShowMissingUnfoldingModal(unfoldingStepName, unfoldingModelIndex, title, description, closedTitle, null);
			return true;
		}

		return false;
	}

	public static void AllyLink() {
		if (ShowMissingAllyUnfoldingModel()) {
			return;
		}

		KrakenScreenController.Instance.ShowDialog<AllyDialogController>();
	}

	public static void AllyLink(AllyDialogController.TabIndex tabIndex) {
		if (ShowMissingAllyUnfoldingModel()) {
			return;
		}

		KrakenScreenController.Instance.ShowDialog<AllyDialogController>(tabIndex);
	}

	/// <summary>
	/// Starts the indicator with false, where buy and drop pass true; the callback is optional and
	/// takes no arguments.
	/// </summary>
	public static void GetStatus(GameObject requestingController, System.Action callback) {
		ActivityIndicatorController.StartActivityIndicator(requestingController, false);

		AllyManager.GetStatus(
			response => {
				ActivityIndicatorController.StopActivityIndicator(requestingController);
				// The store is updated before the callback runs, so the callback sees the new
				// status.
				AllyStore.Instance.OnAllyStatusPacketUpdate(response);
				if (callback != null) {
					callback.Invoke();
				}
			},
			KrakenUtility.GetDefaultFailureCallback(requestingController), 
			true	
		);
	}

	/// <summary>
	/// The ally's user id and its cost as held by the client are both sent with the purchase
	/// request.
	/// </summary>
	public static void BuyAlly(GameObject requestingController, Ally ally, System.Action<Ally> callback) {
		if (ShowMissingAllyUnfoldingModel()) {
			return;
		}

		ActivityIndicatorController.StartActivityIndicator(requestingController, true);

		AllyManager.BuyAlly(ally.userId, ally.cost,
			response => {
				ActivityIndicatorController.StopActivityIndicator(requestingController);
				AllyStore.Instance.UpdateAlly(response.updatedAlly);
				if (callback != null) {
					callback.Invoke(response.updatedAlly);
				}
			},
			KrakenUtility.GetDefaultFailureCallback(requestingController),
			true
		);
	}

	public static void DropAlly(GameObject requestingController, Ally ally, System.Action<Ally> callback) {
		if (ShowMissingAllyUnfoldingModel()) {
			return;
		}

		ActivityIndicatorController.StartActivityIndicator(requestingController, true);

		// Dropping takes two requests. The first fetches the refund, stops the indicator and asks
		// for confirmation, showing that refund. Only confirming sends the second request, which
		// performs the drop.
		AllyManager.GetDropAllyRefund(ally.userId, 
		refundPacket => {
			ActivityIndicatorController.StopActivityIndicator(requestingController);

			KrakenScreenController.Instance.ShowConfirmationModal(
				(string)new LocalizedString("Drop Ally?"),
				string.Format((string)new LocalizedString("Are you sure you want to drop {0} for {1}?"), ally.username, KrakenUtility.FormatDecimal(refundPacket.amount)),
				null, 
				() => {
				// Restarted because it was stopped before the confirmation modal opened.
				ActivityIndicatorController.StartActivityIndicator(requestingController, true);

				AllyManager.DropAlly(ally.userId, 
					allyUpdate => {
						ActivityIndicatorController.StopActivityIndicator(requestingController);
						AllyStore.Instance.UpdateAlly(allyUpdate.updatedAlly);
						if (callback != null) {
							callback.Invoke(allyUpdate.updatedAlly);
						}
				},
				KrakenUtility.GetDefaultFailureCallback(requestingController),
				true);
			});
		},
		KrakenUtility.GetDefaultFailureCallback(requestingController),
		true);
	}
}
