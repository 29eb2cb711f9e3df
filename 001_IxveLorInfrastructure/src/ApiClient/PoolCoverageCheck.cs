using IxveLor.Contracts.Licensing;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Проверяет — покрывается ли покупаемая вариация подпиской на набор.
/// Сервер ведёт уровни как (ProductId, PlanTier), поэтому сравнение ведётся только по
/// паре (продукт, уровень): план вариации приводится к уровню сервера, а план подписки
/// на набор приходит уже уровнем. Уровни сравниваются по рангу.
/// </summary>
public static class PoolCoverageCheck
{
    private static readonly ILogger Logger = LoggerFactory.Default.CreateLogger(typeof(PoolCoverageCheck).FullName ?? nameof(PoolCoverageCheck));

    /// <summary><see langword="null"/> — уровень не входит в набор: <c>Trial</c> и прочие неизвестные.</summary>
    public static int? Rank(PlanTier tier) => tier switch
    {
        PlanTier.Free => 0,
        PlanTier.Standard => 1,
        PlanTier.Premium => 2,
        PlanTier.Forever => 3,
        _ => null,
    };

    /// <summary>
    /// Free never counts as a purchased tier, so buying Free never triggers a coverage check; Rank
    /// alone would give it 0.
    /// </summary>
    private static int? PurchasedRank(PlanTier tier) => tier == PlanTier.Free ? null : Rank(tier);

    /// <summary>
    /// Достоверный разбор уровня. Для <c>TryParse</c> значение цифрой тоже успешно: <c>(PlanTier)1</c>
    /// это <c>Standard</c>, иначе разошлись бы разбор здесь и матчинг на сервере.
    /// </summary>
    public static PlanTier ParseTier(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return PlanTier.Unknown;
        }

        string trimmed = value.Trim();
        // Rejects digit- and sign-led input before TryParse, because TryParse accepts "1" or "-1"
        // as numeric values and would map "1" to Standard.
        if (trimmed.Length == 0 || char.IsDigit(trimmed[0]) || trimmed[0] == '-')
        {
            return PlanTier.Unknown;
        }

        // IsDefined drops names that parse but are not declared members, such as comma-combined
        // flags; anything unmatched becomes Unknown, which Rank maps to null.
        return Enum.TryParse<PlanTier>(trimmed, ignoreCase: true, out PlanTier parsed)
            && Enum.IsDefined(typeof(PlanTier), parsed)
                ? parsed
                : PlanTier.Unknown;
    }

    /// <summary>
    /// Проверка без обращения к серверу — ответ для неё разбирает <see cref="FindCoveringAsync"/>.
    /// Правая граница отрезка пуста: <c>ExpiresAt == null</c> это бессрочная подписка.
    /// </summary>
    public static PoolCoverage? FindCovering(PoolSubscriptionStatusDto status, Guid productId, PlanTier purchasedTier, DateTime utcNow)
    {
        if (status is null || productId == Guid.Empty)
        {
            return null;
        }

        // Free and unranked purchased tiers return null here, meaning the purchase is not covered.
        if (PurchasedRank(purchasedTier) is not int purchased)
        {
            return null;
        }

        return status.PoolEntitlements
            .Where(e => e.ProductId == productId)
            .Where(e => e.ExpiresAt is null || e.ExpiresAt.Value > utcNow)
            .Select(e => new { Entitlement = e, Tier = ParseTier(e.PlanTier) })
            .Where(x => Rank(x.Tier) is int covered && covered >= purchased)
            .OrderByDescending(x => Rank(x.Tier))
            .ThenByDescending(x => x.Entitlement.ExpiresAt ?? DateTime.MaxValue)
            .Select(x => new PoolCoverage(
                string.IsNullOrWhiteSpace(x.Entitlement.PoolName) ? string.Empty : x.Entitlement.PoolName,
                x.Tier,
                x.Entitlement.ExpiresAt))
            .FirstOrDefault();
    }

    /// <summary>
    /// Уровень вариации приходит клиенту строкой и разбирается в <c>PlanTier</c>.
    /// Сетевая ошибка здесь означает «не покрыта»: проверка не блокирует покупку,
    /// вопрос решает сервер при создании заявки.
    /// </summary>
    public static async Task<PoolCoverage?> FindCoveringAsync(PoolSubscriptionApiClient client, Guid productId, string? purchasedTier, CancellationToken ct = default)
    {
        PlanTier tier = ParseTier(purchasedTier);
        // Checked before the client null test, so a Free or unknown tier returns null quietly
        // without a warning.
        if (PurchasedRank(tier) is null || productId == Guid.Empty)
        {
            return null;
        }

        if (client is null)
        {
            Logger.Warning("Предупреждение о наборе пропущено: клиент подписки на набор недоступен");
            return null;
        }

        try
        {
            ApiResponse<PoolSubscriptionStatusDto> response = await client.GetStatusAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccess || response.Data is null)
            {
                Logger.Warning($"Предупреждение о наборе пропущено: статус наборов не получен ({response.StatusCode} {response.ErrorCode})");
                return null;
            }

            return FindCovering(response.Data, productId, tier, DateTime.UtcNow);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Warning($"Предупреждение о наборе пропущено: сбой загрузки статуса наборов: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Продукт вычисляется из лицензий пользователя (UserLicense.PlanId == planId):
    /// сервер отдаёт продукт лицензии как ProductId.
    /// Сетевая ошибка означает «продукт не найден»: проверка наборов не блокирует покупку.
    /// </summary>
    public static async Task<Guid?> ProductOfPlanAsync(LicenseApiClient licenses, Guid planId, CancellationToken ct = default)
    {
        if (licenses is null || planId == Guid.Empty)
        {
            return null;
        }

        try
        {
            var lics = (await licenses.GetUserLicensesAsync(ct).ConfigureAwait(false)).Data;
            // With several licences on the same plan, the first in server order supplies the
            // product.
            Guid? productId = lics?.FirstOrDefault(l => l.PlanId == planId)?.ProductId;
            if (productId is null)
            {
                Logger.Warning("Предупреждение о наборе пропущено: продукт подписки по плану не найден");
            }

            return productId;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Warning($"Предупреждение о наборе пропущено: лицензии не прочитаны: {ex.Message}");
            return null;
        }
    }
}
