namespace GarvaZo.Web.Models;

/// <summary>
/// Write-path validation, in one place.
///
/// Cost basis, holdings and realized P&amp;L are all replayed from the ledger, so every value
/// is bounded here before it is recorded. Deliberately a pure static with no I/O, clock, or
/// database.
/// </summary>
public static class TransactionInputValidator
{
    /// <summary>Quantity ceiling: large enough for any real holding.</summary>
    public static readonly decimal MaxQuantity = 1_000_000_000m;

    /// <summary>Price/amount ceiling, so a fat-fingered amount never flows into cost basis.</summary>
    public static readonly decimal MaxPrice = 10_000_000m;

    /// <summary>Fee ceiling, beneath <see cref="MaxPrice"/>.</summary>
    public static readonly decimal MaxFees = 1_000_000m;

    public const int MaxSymbolLength = 16;
    public const int MaxJournalTextLength = 2000;

    /// <summary>
    /// Returns the first reason the transaction cannot be recorded, or <c>null</c> if it may be.
    /// </summary>
    public static string? Validate(AddTransactionRequest request)
    {
        // Checks run in order and the first failure wins, so a request with several faults reports
        // only the earliest.
        if (request is null)
            return "Transaction is required.";

        if (!Enum.IsDefined(request.Type))
            return "Unknown transaction type.";

        // Only upper limits are checked here; the sign of the value depends on the type and is
        // checked below.
        if (request.Quantity > MaxQuantity)
            return "Quantity is too large.";

        if (request.Price > MaxPrice)
            return "Amount is too large.";

        // Zero fees are allowed.
        if (request.Fees < 0)
            return "Fees cannot be negative.";

        if (request.Fees > MaxFees)
            return "Fees are too large.";

        // Deposits and withdrawals are allowed to carry no symbol.
        if (request.Type is TransactionType.Buy or TransactionType.Sell or TransactionType.Dividend)
        {
            if (string.IsNullOrWhiteSpace(request.Symbol))
                return "Symbol is required.";
            // Length is measured after trimming, so padded input up to 16 real characters passes.
            if (request.Symbol.Trim().Length > MaxSymbolLength)
                return $"Symbol must be {MaxSymbolLength} characters or fewer.";
        }

        if (request.Type is TransactionType.Buy or TransactionType.Sell)
        {
            // A trade needs a positive quantity and a positive price.
            if (request.Quantity <= 0)
                return "Quantity must be greater than zero.";
            if (request.Price <= 0)
                return "Price must be greater than zero.";
        }
        else if (request.Price <= 0)
        {
            return "Amount must be greater than zero.";
        }

        var journal = request.Journal;
        if (journal is not null)
        {
            // Confidence is not nullable here, so an absent rating given as 0 fails this check.
            if (journal.Confidence is < 1 or > 5)
                return "Confidence must be between 1 and 5.";
            if (TooLong(journal.Reason) || TooLong(journal.ExpectedOutcome) || TooLong(journal.RisksConsidered))
                return $"Journal notes must be {MaxJournalTextLength} characters or fewer.";
        }

        return null;
    }

    /// <summary>
    /// Null means an omitted note, which is allowed.
    /// </summary>
    private static bool TooLong(string? text) => text is not null && text.Length > MaxJournalTextLength;
}
