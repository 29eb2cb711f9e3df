/*
 * Subscription state of a bundle; Unknown is the zero default value.
 */
namespace IxveLor.Infrastructure.ApiClient;

public enum BundleSubscriptionState
{
    Unknown,
    None,
    Active,
}
