namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Результат отказа от автопродления.
/// </summary>
public class DisableAutopayResultClientDto
{
    public bool Success { get; set; }
    /// <summary>
    /// Count of subscriptions whose autopay was turned off.
    /// </summary>
    public int AffectedSubscriptions { get; set; }
}
