/// <summary>
/// Virtual model of a user's bank account.
/// </summary>
public class BankAccount
{
    /// <summary>
    /// Plain server snapshot with no derived values.
    /// </summary>
    public int balance; // Amount of resources the user has
    public int points;  // Amount of points the user has
}
