/// <summary>
/// Bank account kinds: BALANCE is 1 and POINTS is 2.
/// </summary>
public enum BankAccountType
{
    BALANCE = 1,
    POINTS = 2
}
