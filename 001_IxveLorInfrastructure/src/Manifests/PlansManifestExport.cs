namespace IxveLor.Infrastructure.Manifests;

using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using IxveLor.Contracts.Manifests;
using IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Assembles the <c>plans.json</c> manifest for the Desktop import.
///
/// It is a pure, synchronous translator: the caller fetches the two catalogue lists (plans and
/// feature links of one product) and hands them here; this class filters, maps and serializes.
/// The fields of <see cref="ProductPlanDto"/>/<see cref="ProductFeatureDto"/> map 1:1 onto the
/// manifest DTOs.
///
/// Mapping decisions (each falls back to a fixed <c>CommonStrings</c> keyword, never an inline literal):
/// <list type="bullet">
///   <item><description>Only active plans/features are exported, ordered by <c>SortOrder</c> then <c>CreatedAt</c> (deterministic manifest).</description></item>
///   <item><description>Only plans priced in RUB are exported; any other plan is excluded and recorded as an <see cref="ExportWarning"/>.</description></item>
///   <item><description>A limit whose <c>LimitType</c> is not one of the three known keywords is <b>skipped</b> rather than mapped, and recorded as an <see cref="ExportWarning"/> (never silent).</description></item>
/// </list>
/// </summary>
public static class PlansManifestExport
{
    /// <summary>
    /// The manifest version this writer emits.
    /// </summary>
    public const int ManifestVersion = 1;

    /// <summary>
    /// Catalogue currency in v1: prices are RUB-only, so a plan priced in anything else is excluded.
    /// </summary>
    private const string RubCurrency = "RUB";

    /// <summary>
    /// Indented output, null-valued keys omitted. <see cref="JavaScriptEncoder.UnsafeRelaxedJsonEscaping"/>
    /// writes non-ASCII text as raw UTF-8 rather than <c>\uXXXX</c>, which keeps <c>plans.json</c>
    /// human-readable.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Builds the manifest from one product's catalogue. Inactive plans/features are dropped;
    /// ordering is by <c>SortOrder</c> then <c>CreatedAt</c>.
    /// </summary>
    /// <param name="plans">The product's plans (any activity state / order).</param>
    /// <param name="features">The product's features, with their limits embedded.</param>
    public static PlansManifestExportResult Build(
        IEnumerable<ProductPlanDto> plans,
        IEnumerable<ProductFeatureDto> features)
    {
        ArgumentNullException.ThrowIfNull(plans);
        ArgumentNullException.ThrowIfNull(features);

        List<ExportWarning> warnings = [];

        // Ordering by SortOrder and then CreatedAt keeps the manifest the same across runs for the
        // same input.
        var activePlans = plans
            .Where(static p => p.IsActive)
            .OrderBy(static p => p.SortOrder)
            .ThenBy(static p => p.CreatedAt)
            .ToList();

        // Non-RUB plans are excluded with a warning rather than exported with a wrong/missing price.
        List<ProductPlanDto> exportablePlans = [];
        foreach (var plan in activePlans)
        {
            // Compared ignoring case, so "rub" is also accepted. A null Currency does not match
            // and is excluded with a warning.
            if (!string.Equals(plan.Currency, RubCurrency, StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add(new ExportWarning(
                    ExportWarningKind.PlanNotInRubles,
                    plan.Code,
                    plan.Currency,
                    CommonStrings.PlanWarningScope));
                // A non-RUB plan gets only the currency warning. Its trial binding is not checked
                // because the plan is not exported.
                continue;
            }

            // TrialBindingMode is written to the manifest, but the import ignores it, so the
            // product's choice is reported with a warning instead of being dropped in silence.
            if (!string.IsNullOrWhiteSpace(plan.TrialBindingMode))
            {
                warnings.Add(new ExportWarning(
                    ExportWarningKind.TrialBindingIgnoredByImport,
                    plan.Code,
                    plan.TrialBindingMode!,
                    CommonStrings.PlanWarningScope));
            }

            exportablePlans.Add(plan);
        }

        // В plans[] попадают только планы с RUB-ценой, и коды планов у фич и их лимитов
        // разрешаются только по ним.
        var exportablePlanIds = exportablePlans.ToDictionary(static p => p.PlanId, static p => p.Code);

        // Plans and features are both enumerated here, so the plan warnings added above always
        // come before the feature and limit warnings.
        var manifest = new PlansManifestV1
        {
            ManifestVersion = ManifestVersion,
            Plans = exportablePlans.Select(Map).ToList(),
            Features = features
                .Where(static f => f.IsActive)
                .OrderBy(static f => f.SortOrder)
                .ThenBy(static f => f.CreatedAt)
                .Select(f => Map(f, exportablePlanIds, warnings))
                .ToList(),
        };

        return new PlansManifestExportResult(manifest, warnings);
    }

    /// <summary>
    /// Serializes the manifest to JSON with the writer's fixed options.
    /// </summary>
    public static string ToJson(PlansManifestV1 manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return JsonSerializer.Serialize(manifest, SerializerOptions);
    }

    /// <summary>
    /// File name for a manifest, built from the product slug and the date with the invariant culture.
    /// </summary>
    public static string FileName(string productSlug, DateTime date)
    {
        var slug = Slug(productSlug);
        // The invariant culture keeps the date part of the format from depending on the machine's
        // locale.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            CommonStrings.ManifestFileNameFormat, slug, date);
    }

    private static PlanV1 Map(ProductPlanDto d) => new()
    {
        Code = d.Code,
        Name = d.Name,
        DisplayName = d.DisplayName,
        Description = d.Description,
        Highlights = d.Highlights,
        PlanTier = d.PlanTier,
        BillingModel = d.BillingModel,
        LicenseMode = d.LicenseMode,
        MonthlyPrice = d.MonthlyPrice,
        YearlyPrice = d.YearlyPrice,
        OneTimePrice = d.OneTimePrice,
        MaintenanceYearlyPrice = d.MaintenanceYearlyPrice,
        MaxSeats = d.MaxSeats,
        MaxConcurrentSessions = d.MaxConcurrentSessions,
        TrialDays = d.TrialDays,
        TrialBindingMode = d.TrialBindingMode,
    };

    private static FeatureV1 Map(
        ProductFeatureDto d,
        IReadOnlyDictionary<Guid, string> planIdToCode,
        List<ExportWarning> warnings) => new()
    {
        Code = d.Code,
        Name = d.Name,
        Description = d.Description,
        IsDefault = d.IsDefault,
        PlanCodes = d.LinkedPlanIds is null
            ? null
            : d.LinkedPlanIds.Where(planIdToCode.ContainsKey).Select(id => planIdToCode[id]).ToList() is { Count: > 0 } codes
                ? codes
                : null,
        Limits = Limits(d, planIdToCode, warnings),
    };

    private static Dictionary<string, LimitV1>? Limits(
        ProductFeatureDto d,
        IReadOnlyDictionary<Guid, string> planIdToCode,
        List<ExportWarning> warnings)
    {
        if (d.Limits is null)
        {
            return null;
        }

        // A limit row whose LimitType is unknown cannot be represented by LimitV1 (it only has
        // MaxPerCall/MaxPerDay/MaxPerMonth). Skip it and say so: a silent drop would export a
        // feature with weaker limits than an admin configured.
        foreach (var unknown in d.Limits.Where(l => planIdToCode.ContainsKey(l.PlanId) && !IsKnownLimitType(l.LimitType)))
        {
            warnings.Add(new ExportWarning(
                ExportWarningKind.LimitNotExpressible,
                d.Name,
                unknown.LimitType,
                planIdToCode[unknown.PlanId]));
        }

        var byPlan = new Dictionary<string, LimitV1>(StringComparer.Ordinal);
        // Rows are grouped by plan id. A row whose plan is not in the exported set is left out, so
        // every key written is a code that appears in plans[].
        foreach (var group in d.Limits
                     .Where(l => planIdToCode.ContainsKey(l.PlanId))
                     .GroupBy(static l => l.PlanId))
        {
            var limit = new LimitV1
            {
                MaxPerCall = First(CommonStrings.LimitTypeMaxPerCall),
                MaxPerDay = First(CommonStrings.LimitTypeMaxPerDay),
                MaxPerMonth = First(CommonStrings.LimitTypeMaxPerMonth),
            };

            // A plan whose rows are all of unknown types ends with three nulls. It gets no entry
            // at all rather than an empty limit object.
            if (limit.MaxPerCall is null && limit.MaxPerDay is null && limit.MaxPerMonth is null)
            {
                continue;
            }

            byPlan[planIdToCode[group.Key]] = limit;
            // Skips the local function First below, which exists only to read the current group's
            // rows and is never reached as a statement.
            continue;

            // Takes the first row of the given type in this plan's group, compared ignoring case.
            // A later duplicate row of the same type is ignored, and a missing type gives null.
            int? First(string type) => group.FirstOrDefault(l =>
                    string.Equals(l.LimitType, type, StringComparison.OrdinalIgnoreCase))
                ?.Value;
        }

        // When no plan has any known limit, the result is null rather than an empty dictionary, so
        // WhenWritingNull omits the key from the JSON.
        return byPlan.Count > 0 ? byPlan : null;
    }

    private static bool IsKnownLimitType(string limitType) =>
        limitType.Equals(CommonStrings.LimitTypeMaxPerCall, StringComparison.OrdinalIgnoreCase) ||
        limitType.Equals(CommonStrings.LimitTypeMaxPerDay, StringComparison.OrdinalIgnoreCase) ||
        limitType.Equals(CommonStrings.LimitTypeMaxPerMonth, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lower-cases the product name and keeps [a-z0-9], collapsing every other run into one "-", so
    /// the result is a path-safe file slug ("Geo T v2" → "geo-t-v2"). No product name in the payload
    /// → a fixed keyword rather than an inline fallback literal.
    /// </summary>
    private static string Slug(string? value)
    {
        var sb = new StringBuilder();
        foreach (var c in (value ?? string.Empty).ToLowerInvariant())
        {
            // Only ASCII letters and digits are kept after lowercasing. Non-Latin text such as
            // Cyrillic is dropped entirely and may leave the slug empty.
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9')
            {
                sb.Append(c);
            }
            else if (sb.Length > 0 && sb[^1] != '-')
            {
                sb.Append('-');
            }
        }

        var slug = sb.ToString().Trim('-');
        // If nothing is kept, for example from a null name, "", or "—", the fixed keyword is used,
        // so the file name never has an empty slug.
        return slug.Length > 0 ? slug : CommonStrings.DefaultProductSlug;
    }
}
