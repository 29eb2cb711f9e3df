using IxveLor.Contracts.Links;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>The answers of the new-product wizard before the catalog service sees them.</summary>
/// <remarks>
/// <para>
/// This type carries what the seller typed and knows which answers make a request worth sending.
/// </para>
/// <para>
/// The first fact the seller names is where the product is sold. A product sold elsewhere is
/// <c>ExternalOnly</c> or, when it is also installed through the panel, <c>ExternalLicense</c>: it is never
/// priced or trialled here, and the pricing and trial answers are not sent. A product the seller takes
/// money for here is <c>IxveLor</c> and carries its plan mode, price and trial.
/// </para>
/// </remarks>
public sealed class NewProductDraft
{
  /// <summary>The longest summary the wizard accepts.</summary>
  public const int ShortDescriptionLimit = 150;

  /// <summary>The trial length the wizard suggests; the seller may change it.</summary>
  public const int DefaultTrialDays = 14;

  /// <summary>The number of wizard steps.</summary>
  public const int Steps = 3;

  /// <summary>The product's name.</summary>
  public string Name { get; set; } = string.Empty;

  /// <summary>The product's summary, at most <see cref="ShortDescriptionLimit"/> characters.</summary>
  public string ShortDescription { get; set; } = string.Empty;

  /// <summary>The product's full description.</summary>
  public string FullDescription { get; set; } = string.Empty;

  /// <summary>The chosen category, or <see langword="null"/> for a product nobody filed.</summary>
  public Guid? CategoryId { get; set; }

  /// <summary>The ids of the chosen tags.</summary>
  public List<Guid> TagIds { get; } = new();

  /// <summary>Whether the product is purchased, claimed or downloaded elsewhere (<c>LicensingMode</c> is the wire contract).</summary>
  public bool SoldOnStudioSite { get; set; }

  /// <summary>Whether such a product is also installed and renewed in Panel (<c>ExternalLicense</c>); <c>false</c> means <c>ExternalOnly</c>. Meaningless while <see cref="SoldOnStudioSite"/> is off.</summary>
  public bool InstallsThroughPanel { get; set; }

  /// <summary>Where an external product is bought.</summary>
  public string ExternalPurchaseUrl { get; set; } = string.Empty;

  /// <summary>The manual download of an <c>ExternalOnly</c> product.</summary>
  public string ExternalDownloadUrl { get; set; } = string.Empty;

  /// <summary>What a person who buys elsewhere does to obtain the product.</summary>
  public string ExternalLicenseInstructions { get; set; } = string.Empty;

  /// <summary>The product's documentation link.</summary>
  public string DocumentationUrl { get; set; } = string.Empty;

  /// <summary>The product's support link.</summary>
  public string SupportUrl { get; set; } = string.Empty;

  /// <summary>How the product is paid for.</summary>
  public NewProductMonetization Monetization { get; set; } = NewProductMonetization.Free;

  /// <summary>The amount the chosen payment asks for.</summary>
  public decimal? Price { get; set; }

  /// <summary>The trial length in days.</summary>
  public int TrialDays { get; set; } = DefaultTrialDays;

  /// <summary>The <c>LicensingMode</c> wire value the wizard's branch answer chooses.</summary>
  public string LicensingMode =>
    SoldOnStudioSite
      ? InstallsThroughPanel ? "ExternalLicense" : "ExternalOnly"
      : "IxveLor";

  /// <summary>The resource key of what the step still wants, or <see langword="null"/> when it is answered.</summary>
  public string? StepProblem(int step) =>
    step switch
    {
      1 => BasicsProblem(),
      2 => PageProblem(),
      3 => MonetizationProblem(),
      _ => throw new ArgumentOutOfRangeException(nameof(step), step, "The wizard has three steps."),
    };

  /// <summary>The one sentence the card's footer carries: a failure of the request outranks what the current step still wants.</summary>
  /// <remarks>
  /// A missing step problem returns the empty string rather than <c>null</c>, so the footer clears.
  /// </remarks>
  public static string FooterText(string creationFailure, string? stepProblemText) =>
    string.IsNullOrEmpty(creationFailure) ? stepProblemText ?? string.Empty : creationFailure;

  /// <summary>Whether every step answers <see langword="null"/>.</summary>
  public bool CanCreate => Enumerable.Range(1, Steps).All(step => StepProblem(step) is null);

  /// <summary>The answers as the wire carries them; throws, naming the problems, while the draft is not ready.</summary>
  public CreateProductRequest ToRequest()
  {
    // The message lists the keys of every unanswered step, not only the first.
    if (!CanCreate)
    {
      throw new InvalidOperationException("The draft is not ready: " + string.Join(", ", Enumerable.Range(1, Steps).Select(StepProblem).Where(p => p is not null)));
    }

    // Link fields travel only when the product is sold elsewhere; plan mode, pricing and trial only
    // describe a product sold here.
    bool sold = !SoldOnStudioSite;

    // Free-text answers are trimmed, and blank ones go out as null, not as empty strings.
    return new CreateProductRequest
    {
      Name = Name.Trim(),
      ShortDescription = OrNull(ShortDescription),
      FullDescription = OrNull(FullDescription),
      CategoryId = CategoryId,
      TagIds = TagIds.Count > 0 ? TagIds.ToList() : null,
      LicensingMode = LicensingMode,
      ExternalPurchaseUrl = SoldOnStudioSite ? OrNull(ExternalPurchaseUrl) : null,
      ExternalDownloadUrl = SoldOnStudioSite && !InstallsThroughPanel ? OrNull(ExternalDownloadUrl) : null,
      ExternalLicenseInstructions = SoldOnStudioSite ? OrNull(ExternalLicenseInstructions) : null,
      DocumentationUrl = OrNull(DocumentationUrl),
      SupportUrl = OrNull(SupportUrl),
      DefaultPlanMode = sold ? PlanModeWireName(Monetization) : null,
      Price = sold && NeedsPrice ? Price : null,
      TrialDays = sold && Monetization == NewProductMonetization.Trial ? TrialDays : null,
    };
  }

  /// <summary>The catalog plan contract under one seller-facing name: a one-time charge is its "paid" plan.</summary>
  public static string PlanModeWireName(NewProductMonetization monetization) =>
    monetization switch
    {
      NewProductMonetization.Free => "free",
      NewProductMonetization.OneTime => "paid",
      NewProductMonetization.Subscription => "subscription",
      NewProductMonetization.Trial => "trial",
      _ => throw new ArgumentOutOfRangeException(nameof(monetization), monetization, "Monetization is not chosen."),
    };

  /// <summary>Whether the chosen payment asks for an amount: free is none, a trial asks for the follow-on plan's.</summary>
  public bool NeedsPrice => !SoldOnStudioSite && Monetization is NewProductMonetization.OneTime or NewProductMonetization.Subscription or NewProductMonetization.Trial;

  /// <summary>What that amount is for — it depends on the payment the seller chose, so the band reads its own.</summary>
  public string PriceLabelKey =>
    Monetization switch
    {
      NewProductMonetization.Subscription => "Dev_NewProduct_PriceMonthly",
      NewProductMonetization.Trial => "Dev_NewProduct_PriceAfterTrial",
      _ => "Dev_NewProduct_PriceOneTime",
    };

  /// <summary>"73/150", so the cap is not discovered by rejection.</summary>
  public string ShortDescriptionCounter => $"{this.ShortDescription.Length}/{ShortDescriptionLimit}";

  private string? BasicsProblem()
  {
    if (string.IsNullOrWhiteSpace(Name))
    {
      return "Validation_EnterProductName";
    }

    // Length counts UTF-16 characters before any trimming, the same count the counter shows.
    if (this.ShortDescription.Length > ShortDescriptionLimit)
    {
      return "Dev_NewProduct_ShortTooLong";
    }

    // A product sold here needs no external links at this step.
    if (!SoldOnStudioSite)
    {
      return null;
    }

    if (InstallsThroughPanel)
    {
      // ExternalLicense: the purchase link is required.
      if (string.IsNullOrWhiteSpace(ExternalPurchaseUrl))
      {
        return "Dev_ExternalLicense_PurchaseUrlRequired";
      }

      // The purchase link is trimmed before the policy check, so surrounding spaces never make it
      // fail.
      return IsLink(ExternalPurchaseUrl) ? null : "Validation_EnterValidUrl";
    }

    // ExternalOnly: at least one link, and every given link must be valid.
    bool bought = !string.IsNullOrWhiteSpace(ExternalPurchaseUrl);
    bool installed = !string.IsNullOrWhiteSpace(ExternalDownloadUrl);
    if (!bought && !installed)
    {
      return "Validation_ExternalUrlRequired";
    }

    // && binds tighter than ||, so each link is checked only when it was given: one valid link
    // with the other blank passes.
    return bought && !IsLink(ExternalPurchaseUrl) || installed && !IsLink(ExternalDownloadUrl)
      ? "Validation_EnterValidUrl"
      : null;
  }

  /// <summary>
  /// Both links are optional; each is checked only when it is not blank.
  /// </summary>
  private string? PageProblem() =>
    !string.IsNullOrWhiteSpace(DocumentationUrl) && !IsLink(DocumentationUrl) ||
    !string.IsNullOrWhiteSpace(SupportUrl) && !IsLink(SupportUrl)
      ? "Validation_EnterValidUrl"
      : null;

  private string? MonetizationProblem()
  {
    // External products are never priced or trialled here, so this step never blocks them.
    if (SoldOnStudioSite)
    {
      return null;
    }

    // The default enum value counts as "not chosen", so the wizard demands a choice before going
    // on.
    if (Monetization == default)
    {
      return "Dev_NewProduct_ChooseMonetization";
    }

    // "is not > 0" also catches a null price, so both a missing amount and a zero amount are
    // rejected.
    if (NeedsPrice && Price is not > 0)
    {
      return "Dev_NewProduct_EnterPrice";
    }

    // Trials run 1 to 365 days.
    return Monetization == NewProductMonetization.Trial && TrialDays is < 1 or > 365 ? "Dev_NewProduct_TrialDaysRange" : null;
  }

  /// <summary>Whether the trimmed link passes the external link policy.</summary>
  private static bool IsLink(string url) => ExternalLinkPolicy.IsAllowed(url.Trim());

  /// <summary>
  /// Whitespace-only text becomes null, so a blank field is left out of the request instead of sent
  /// empty.
  /// </summary>
  private static string? OrNull(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
