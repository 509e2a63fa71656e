namespace Krakenvault
{
	/// <summary>
	/// The bank service of the server protocol.
	/// </summary>
	public static class BankService
	{
		/// <summary>
		/// The player's bank accounts by number, as the server keys them.
		/// </summary>
		public enum AccountAlias
		{
			Balance = 1,
			Points = 2,
		}
	}
}
