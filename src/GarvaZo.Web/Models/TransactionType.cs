namespace GarvaZo.Web.Models;

/// <summary>Kinds of ledger entries.</summary>
public enum TransactionType
{
    /// <summary>
    /// The order fixes the underlying integers, which Validate checks with Enum.IsDefined.
    /// </summary>
    Buy,
    Sell,
    Dividend,
    Deposit,
    Withdrawal
}
