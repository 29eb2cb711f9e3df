using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.ApiClient;

namespace Syberio.Commands.User.Billing;

/// <summary>
///   Option payable offerte à l'acheteur par une <see cref="PaymentWindowRequest" /> :
///   une carte cliquable reliant un libellé à la commande <see cref="PaymentOrderSpec" />
///   qui la financera.
/// </summary>
/// <param name="Spec">Commande à créer si cette carte est celle retenue par l'acheteur.</param>
/// <param name="Title">Titre court (ex. « Abonnement Pro », « 20 Go »).</param>
/// <param name="PriceText">Montant affiché tel quel (ex. « 2 990 FCFA »).</param>
/// <param name="Features">Points d'avantages affichés sous le prix (vide = carte sans puces).</param>
/// <param name="PlanTier">Palier porté par la commande.</param>
public sealed record PaymentChoice(
    PaymentOrderSpec Spec,
    string Title,
    string PriceText,
    IReadOnlyList<string> Features,
    string? PlanTier = null);

/// <summary>
///   Contrat de la fenêtre client de paiement.
/// </summary>
public sealed class PaymentWindowRequest
{
    /// <summary>Titre de la fenêtre.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>Sous-titre (contexte : type de commande, référence…).</summary>
    public string Subtitle { get; init; } = string.Empty;

    /// <summary>
    ///   Type de commande porté par les cartes — défaut : premier paiement d'abonnement.
    /// </summary>
    public string OrderType { get; init; } = "SUBSCRIPTION";

    /// <summary>
    ///   Cartes payables proposées.
    /// </summary>
    public IReadOnlyList<PaymentChoice> Choices { get; init; } = Array.Empty<PaymentChoice>();

    /// <summary>
    ///   Carte mise en avant.
    /// </summary>
    public PaymentChoice? Preselected { get; init; }

    /// <summary>
    ///   Commande pré-construite dont la création du brouillon est différée.
    /// </summary>
    public PaymentOrderSpec? DraftOrder { get; init; }

    /// <summary>
    ///   Création différée du brouillon de commande.
    /// </summary>
    public Func<CancellationToken, Task<PaymentFlowResult>>? CreateDraftAsync { get; init; }

    /// <summary>
    ///   Résultat d'un paiement déjà confirmé hors fenêtre pour cette commande.
    /// </summary>
    public PaymentFlowResult? ConfirmedPayment { get; init; }

    /// <summary>
    ///   Plan de la souscription achetée, s'il est connu.
    /// </summary>
    public Guid? PurchasedPlanId { get; init; }

    /// <summary>
    ///   Plan demandé pour la couverture, s'il est connu.
    /// </summary>
    public Guid? CoverageAskedPlanId { get; init; }

    /// <summary>
    ///   Consentement au traitement des données personnelles déjà donné.
    /// </summary>
    public bool PersonalDataConsentPreGiven { get; init; }
}

/// <summary>
///   Unicité fonctionnelle des fenêtres paiement : au plus une par commande.
/// </summary>
public static class PaymentWaits
{
    /// <summary>
    /// This is static, so it is shared by every payment window in the process. HashSet is not
    /// thread-safe, so every read and write of it goes through Gate.
    /// </summary>
    private static readonly HashSet<Guid> Open = new();
    /// <summary>
    /// This is a private lock object rather than the set or the type itself, so no outside code can
    /// take this lock and block or deadlock these calls.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    ///   Fenêtre ouverte pour cette commande.
    /// </summary>
    public static void Begin(Guid orderId)
    {
        // A set holds no count, so a second Begin for the same order changes nothing, and a single
        // End then clears it even if two windows had called Begin. Callers must pair one Begin
        // with one End per order for the "at most one window" rule to hold.
        lock (Gate) Open.Add(orderId);
    }

    /// <summary>Fenêtre fermée.</summary>
    public static void End(Guid orderId)
    {
        // Removing an order that was never begun, or already ended, is a no-op. End can therefore
        // run unconditionally on every close path without checking state first.
        lock (Gate) Open.Remove(orderId);
    }

    /// <summary>Une fenêtre courante attend-elle cette commande ?</summary>
    public static bool IsWaitedByAWindow(Guid orderId)
    {
        // The answer is only a snapshot taken under the lock. Another thread may call Begin or End
        // right after it returns, so a check followed by an action is not atomic.
        lock (Gate) return Open.Contains(orderId);
    }
}

/// <summary>
///   Coutures de la fenêtre paiement, substituables à la création (notamment par les tests).
/// </summary>
public sealed class PaymentWindowSeams
{
    /// <summary>
    ///   Service du flux de paiement.
    /// </summary>
    public IPaymentFlowService Flow { get; set; } = null!;

    /// <summary>
    ///   Fabrique du surveillant de statut ; aucune par défaut.
    /// </summary>
    public Func<PaymentStatusWatcher> CreateWatcher { get; set; } =
        () => throw new InvalidOperationException("Aucune fabrique de surveillant de paiement n'est configurée.");

    /// <summary>
    ///   Source annulée après <see cref="PaymentStatusWatcher.PollingTimeout" />.
    /// </summary>
    public Func<CancellationTokenSource> CreatePollingCts { get; set; } =
        () => new CancellationTokenSource(PaymentStatusWatcher.PollingTimeout);

    /// <summary>
    ///   Le dossier paiement passe à l'onglet « Mes achats » ; sans effet par défaut.
    /// </summary>
    public Action<Guid, Guid?> HandOverToPurchases { get; set; } = (_, _) => { };

    /// <summary>
    ///   Description du dossier « en maintenance » — <c>null</c> ⇒ libellé standard.
    /// </summary>
    public Func<Guid, Guid, Task<string?>> DescribeMaintenanceOfferAsync { get; set; } =
        (_, _) => Task.FromResult<string?>(null);

    /// <summary>
    ///   Confirmation de la couverture pour la carte choisie ; acceptée par défaut.
    /// </summary>
    public Func<PaymentChoice, Task<bool>> ConfirmCoverageAsync { get; set; } = _ => Task.FromResult(true);
}
