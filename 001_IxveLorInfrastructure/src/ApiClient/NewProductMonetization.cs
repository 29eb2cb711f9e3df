/*
 * Monetization kinds for a new product; Unknown is the default.
 */
namespace IxveLor.Infrastructure.ApiClient;

public enum NewProductMonetization
{
    Unknown,
    Free,
    OneTime,
    Subscription,
    Trial,
}
