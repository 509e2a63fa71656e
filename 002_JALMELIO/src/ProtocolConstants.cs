/// <summary>
/// Numbers of the server protocol.
/// </summary>
public static class ProtocolConstants
{
	/// <summary>
	/// The player's bank accounts: BALANCE is the soft currency, POINTS the premium one (jewels).
	/// </summary>
	public enum AccountType
	{
		BALANCE = 1,
		POINTS = 2,
	}
}
