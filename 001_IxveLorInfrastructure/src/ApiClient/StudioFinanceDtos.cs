namespace IxveLor.Infrastructure.ApiClient;

/// <summary>The studio's money summary: whether a payout can be asked for, and what owes.</summary>
public class FinanceSummaryResponseDto
{
    public bool CanRequestPayout { get; set; }
    /// <summary>Why a payout cannot be asked for (<see cref="PayoutBlockCodes"/>); null when nothing holds it back.</summary>
    public string? PayoutBlockCode { get; set; }
    public decimal? Debt { get; set; }
}

/// <summary>Values of <see cref="FinanceSummaryResponseDto.PayoutBlockCode"/>, in the PascalCase wire form.</summary>
public static class PayoutBlockCodes
{
    public const string KycMissing = "KycMissing";
    public const string PendingPayout = "PendingPayout";
    public const string InsufficientFunds = "InsufficientFunds";
    public const string BelowMinimum = "BelowMinimum";
}

/// <summary>Values of <see cref="StudioTransactionResponseDto.Type"/>, in the PascalCase wire form.</summary>
public static class FinanceTransactionTypes
{
    public const string Sale = "Sale";
    public const string Subscription = "Subscription";
    public const string Renewal = "Renewal";
    public const string Upgrade = "Upgrade";
}

/// <summary>One transaction of the studio's money ledger.</summary>
public class StudioTransactionResponseDto
{
    public Guid TransactionId { get; set; }
    /// <summary>A payment order status (<see cref="IxveLor.Contracts.Billing.PaymentOrderStatus"/>).</summary>
    public string Status { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}

/// <summary>One page of the studio's transactions.</summary>
public class PagedTransactionsResult
{
    public List<StudioTransactionResponseDto> Items { get; set; } = new();
    public int TotalCount { get; set; }
}

/// <summary>A product in the studio's product list, with the figures the cabinet shows.</summary>
public class DeveloperProductListItem
{
    public int TotalDownloads { get; set; }
    public int ReviewCount { get; set; }
    public decimal AverageRating { get; set; }
}
