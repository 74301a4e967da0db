namespace CaldaDex.Models.Account;

/// <summary>
/// Direction of a balance movement on an account.
/// </summary>
public enum MovementType
{
    /// <summary>
    /// Funds coming into the account.
    /// </summary>
    Credit,

    /// <summary>
    /// Funds going out of the account.
    /// </summary>
    Debit
}
