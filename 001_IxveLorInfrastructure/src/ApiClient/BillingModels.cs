namespace IxveLor.Infrastructure.ApiClient;

/// <summary>Values of a plan's or licence's <c>BillingModel</c> that the client tells apart.</summary>
public static class BillingModels
{
    public const string Subscription = "Subscription";
}
