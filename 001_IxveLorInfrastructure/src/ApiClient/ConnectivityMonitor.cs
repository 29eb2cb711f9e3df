using System.Net.NetworkInformation;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Reconnaissance transversal de la connectivite serveur — fixe, pas configurable.
///
/// Tant que le verdict n'est pas <see cref="ConnectivityState.Offline"/>, on continue
/// a toucher le serveur a chaque requete (cf. <see cref="MayTryServer"/>).
///
/// <para>
/// Instance unique par processus via <see cref="Instance"/>. Chaque
/// <see cref="ApiClient"/> partage cet etat de connectivite au lieu de porter sa
/// propre instance. <see cref="Report"/> fait un relais direct
/// (<see cref="ConnectivityState.Online"/> sur succes ou sur echec qui ne signale pas
/// un serveur injoignable, <see cref="ConnectivityState.Offline"/> sinon) et emet
/// <see cref="StateChanged"/> sur CHAQUE transition.
/// </para>
/// </summary>
public sealed class ConnectivityMonitor
{
    /// <summary>
    /// Lazy's default thread-safe mode builds the instance once, even when threads race on first
    /// access.
    /// </summary>
    private static readonly Lazy<ConnectivityMonitor> s_instance =
        new(() => new ConnectivityMonitor());

    /// <summary>Instance unique partagee par tous les <see cref="ApiClient"/> du processus.</summary>
    public static ConnectivityMonitor Instance => s_instance.Value;

    private ConnectivityState _state = ConnectivityState.Unknown;
    private readonly object _lock = new();

    /// <summary>
    /// Detecteur de retour reseau opt-in, distinct de <see cref="Reset"/>.
    /// </summary>
    private bool _watchingNetwork;

    /// <summary>
    /// Singleton — constructeur prive, instance partagee via <see cref="Instance"/>.
    /// </summary>
    private ConnectivityMonitor() { }

    public ConnectivityState State
    {
        get { lock (_lock) { return _state; } }
    }

    /// <summary>
    /// Vrai tant que le mode offline n'est PAS confirme.
    /// </summary>
    public bool MayTryServer
    {
        get { lock (_lock) { return _state != ConnectivityState.Offline; } }
    }

    /// <summary>Vrai si une requete a demontre que le serveur est injoignable.</summary>
    public bool IsOfflineConfirmed
    {
        get { lock (_lock) { return _state == ConnectivityState.Offline; } }
    }

    /// <summary>
    /// Leve a chaque transition d'etat, quel que soit le sens.
    /// </summary>
    public event EventHandler<ConnectivityState>? StateChanged;

    /// <summary>
    /// Enregistre le resultat d'une requete. <paramref name="statusCode"/>
    /// vaut 0 quand aucune reponse n'a ete recue.
    /// </summary>
    public void Report(bool isSuccess, int statusCode, string? errorCode)
    {
        // Only failures the classifier flags as unreachable give Offline; any other failure still
        // got an answer from the server, so it counts as Online.
        var next = isSuccess
            ? ConnectivityState.Online
            : TransportFailure.IsServerUnreachable(statusCode, errorCode)
                ? ConnectivityState.Offline
                : ConnectivityState.Online;

        bool changed;
        lock (_lock)
        {
            changed = _state != next;
            _state = next;
        }

        // Raised after the lock is released so handlers never run while holding it; with
        // concurrent reports, events may arrive out of order, so read State for the latest value.
        if (changed)
            StateChanged?.Invoke(this, next);
    }

    /// <summary>
    /// Une annulation demandee par l'appelant n'est pas signalee ; toute autre
    /// annulation est rapportee comme un echec.
    /// </summary>
    public void ReportCancellation(OperationCanceledException exception, CancellationToken requestToken)
    {
        // Annule par l'operateur / le parent : ne dit rien de la liaison serveur.
        if (requestToken.IsCancellationRequested && exception.CancellationToken == requestToken)
            return;

        // Status 0 means no response was received; the classifier decides whether this code marks
        // the server unreachable.
        Report(false, 0, "CANCELLED");
    }

    /// <summary>
    /// Remet le verdict a <see cref="ConnectivityState.Unknown"/> UNIQUEMENT s'il
    /// vaut actuellement <see cref="ConnectivityState.Offline"/> — jamais depuis une
    /// autre valeur. Declenche par <see cref="NetworkChange.NetworkAvailabilityChanged"/>
    /// quand le reseau redevient disponible (voir <see cref="StartWatchingNetworkReturn"/>).
    /// </summary>
    public void InvalidateOfflineVerdict()
    {
        bool changed;
        lock (_lock)
        {
            // Online and Unknown are left as they are: a network return only undoes an Offline
            // verdict.
            changed = _state == ConnectivityState.Offline;
            if (changed) _state = ConnectivityState.Unknown;
        }

        if (changed)
            StateChanged?.Invoke(this, ConnectivityState.Unknown);
    }

    /// <summary>
    /// Opt-in. Arme un abonnement a
    /// <see cref="NetworkChange.NetworkAvailabilityChanged"/> : quand <c>IsAvailable</c> vaut
    /// <c>true</c>, le verdict est invalide via <see cref="InvalidateOfflineVerdict"/>.
    /// Idempotent.
    /// </summary>
    public void StartWatchingNetworkReturn()
    {
        lock (_lock)
        {
            if (_watchingNetwork) return;
            // The flag keeps at most one subscription, so repeated calls never add the handler
            // twice.
            _watchingNetwork = true;
        }

        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
    }

    /// <summary>
    /// Desarme l'abonnement de <see cref="StartWatchingNetworkReturn"/>. Idempotent.
    /// </summary>
    public void StopWatchingNetworkReturn()
    {
        lock (_lock)
        {
            if (!_watchingNetwork) return;
            _watchingNetwork = false;
        }

        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
    }

    /// <summary>Renvoie l'etat courant de l'arming.</summary>
    public bool IsWatchingNetworkReturn
    {
        get { lock (_lock) { return _watchingNetwork; } }
    }

    /// <summary>
    /// Quand le reseau redevient disponible, invalide un verdict Offline.
    /// </summary>
    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // Loss of availability is ignored; only a reported request can set Offline.
        if (e.IsAvailable)
        {
            // StateChanged handlers then run on the thread raising the network event, not on the
            // thread that armed the watch.
            InvalidateOfflineVerdict();
        }
    }

    /// <summary>
    /// Remet le moniteur a l'etat initial (Unknown).
    /// </summary>
    public void Reset()
    {
        bool changed;
        lock (_lock)
        {
            // Unlike InvalidateOfflineVerdict, this also clears Online, and it leaves the network
            // watch armed.
            changed = _state != ConnectivityState.Unknown;
            _state = ConnectivityState.Unknown;
        }

        if (changed)
            StateChanged?.Invoke(this, ConnectivityState.Unknown);
    }
}
