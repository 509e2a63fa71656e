using JALMELIO.Observation;
using JALMELIO.Utility;
using UnityEngine;

/// <summary>
/// Keeps the player's bank amounts keyed by account kind; key 1 holds the balance and key 2 holds
/// the points.
/// </summary>
public class BankStore : KrakenBaseStore<BankStore>
{
	public ObservableDictionary<int, int> bankAccountAmounts;

	public BankStore()
	{
		this.storeTrx.Add(this.bankAccountAmounts = new ObservableDictionary<int, int>());

		RemoteClient remoteClient = KrakenApplication.Instance.remoteClient;
		remoteClient.AddResponseHook<BankAccount>("bank_account", this, OnBankAccountUpdate);
	}

	public void OnBankAccountUpdate(BankAccount updatedBankAccount)
	{
		this.ProcessBankAccount(updatedBankAccount);
	}

	private void ProcessBankAccount(BankAccount updatedBankAccount)
	{
		if (updatedBankAccount != null)
		{
			// No toast is shown before the game has loaded, so the initial state does not announce
			// all existing points as newly earned.
			if (this.gameLoaded)
			{
				// The points delta is taken against the value stored before the lines below overwrite
				// it, so this must run first. For example, 50 stored and 65 received gives a toast
				// for 15.
				int jewelsEarned = updatedBankAccount.points - this.bankAccountAmounts[(int)BankAccountType.POINTS];

				if (jewelsEarned > 0)
				{
					var toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.JewelsCollected, null);
					toast.arguments = new object[] { jewelsEarned };
					EnqueueToast(toast);
				}
			}

			this.bankAccountAmounts[(int)BankAccountType.BALANCE] = updatedBankAccount.balance;
			this.bankAccountAmounts[(int)BankAccountType.POINTS] = updatedBankAccount.points;
		}
	}

	public void OnGameStateUpdate(GameState gameState)
	{
		this.ProcessBankAccount(gameState.bankAccount);
	}
}
