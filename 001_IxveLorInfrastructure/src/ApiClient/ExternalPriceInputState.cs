/*
 * Empty is the zero value, so untouched price input reads as Empty.
 */
namespace IxveLor.Infrastructure.ApiClient;

public enum ExternalPriceInputState
{
    Empty,
    Valid,
    Invalid,
}
