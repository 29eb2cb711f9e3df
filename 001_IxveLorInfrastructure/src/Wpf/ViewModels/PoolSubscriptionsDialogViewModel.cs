using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Mvvm;
using IxveLor.Infrastructure.Security;

namespace IxveLor.Infrastructure.Wpf.ViewModels
{
    /// <summary>The per-pool subscription management dialog's view-model. A loaded
    /// snapshot of the studios on a pool plus a render gate: the collection, loading/error/empty
    /// state. Presentation only — every concrete action runs in a
    /// <see cref="PoolSubscriptionRow"/>; this type owns no tenant/commercial rule.</summary>
    public sealed class PoolSubscriptionsDialogViewModel : ViewModelBase
    {
        private readonly AdminPoolApiClient _apiClient;
        private readonly AdminApiClient _accountApiClient;
        private readonly Guid _poolId;
        private readonly Func<PoolSubscriptionRow, string> _reasonProvider;
        private readonly Action<string> _showError;
        private readonly Action<string> _showSuccess;
        private readonly ObservableCollection<PoolSubscriptionRow> _rows = new();
        private bool _isLoading;
        private string? _errorMessage;

        public PoolSubscriptionsDialogViewModel(
            AdminPoolApiClient apiClient,
            AdminApiClient accountApiClient,
            Guid studioId,
            Func<PoolSubscriptionRow, string> reasonProvider,
            Action<string> showError,
            Action<string> showSuccess)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _accountApiClient = accountApiClient ?? throw new ArgumentNullException(nameof(accountApiClient));
            // The constructor parameter is named studioId, but it is stored and always used as the
            // pool id for the subscriptions read.
            _poolId = studioId;
            _reasonProvider = reasonProvider ?? throw new ArgumentNullException(nameof(reasonProvider));
            _showError = showError ?? throw new ArgumentNullException(nameof(showError));
            _showSuccess = showSuccess ?? throw new ArgumentNullException(nameof(showSuccess));
        }

        public ObservableCollection<PoolSubscriptionRow> Rows => _rows;
        public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }
        public string? ErrorMessage { get => _errorMessage; private set => SetProperty(ref _errorMessage, value); }
        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
        public bool IsEmpty => !IsLoading && !HasError && Rows.Count == 0;

        // One no-param PoolSubscriptions read (page 1 / size 100) then LOCAL ordering: studios
        // newest-first by CreatedAt desc — never user-sortable.
        public async Task LoadAsync()
        {
            // ErrorMessage is cleared before the read so a retry after a failure doesn't keep
            // showing the old error while loading.
            IsLoading = true;
            ErrorMessage = null;
            try
            {
                var response = await _apiClient.GetSubscriptionsAsync(_poolId, null, 1, 100);
                // Rows are cleared before the success check, so a failed reload leaves an empty
                // list under the error, never stale rows.
                Rows.Clear();
                if (!response.IsSuccess || response.Data == null)
                {
                    ErrorMessage = response.ErrorMessage
                        ?? LocalizationService.Instance[Loc.Error.DataLoadFailed];
                }
                else
                {
                    // Only the first page of at most 100 subscriptions is ordered; with more than
                    // 100, the newest-first order covers that page alone.
                    var items = response.Data.Items
                        .OrderByDescending(x => x.CreatedAt)
                        .ToList();
                    // Resolve each row's studio NAME via the accounts endpoint. Distinct ids
                    // are looked up concurrently; a missed name never loses the row —
                    // it just renders the account id.
                    var names = await ResolveStudioNamesAsync(items);
                    // Read the superadmin flag once — every row gets the same value; a
                    // not-logged-in caller just means commands stay operator-gated.
                    var isSuperAdmin = CurrentUserContext.Current.HasRole(AppRoles.SuperAdmin);
                    foreach (var item in items)
                    {
                        // A missing key leaves accountName null, and the row still gets added,
                        // showing the account id instead of a name.
                        names.TryGetValue(item.AccountId, out var accountName);
                        Rows.Add(new PoolSubscriptionRow(item, _apiClient, accountName,
                            isSuperAdmin, _reasonProvider, _showError, _showSuccess));
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is recorded first, so it is logged even if formatting the
                // user-facing message fails.
                FailureFunnel.Record(ex, Loc.Log.OperationFailedSource, Loc.Log.Id, null);
                ErrorMessage = string.Format(LocalizationService.Instance[Loc.Error.LoadSettingsFailed], ex.Message);
            }
            finally
            {
                // IsLoading is reset in finally, so the dialog never stays stuck in its loading
                // state after an exception.
                IsLoading = false;
                // SetProperty(IsEmpty) is suppressed when the value is unchanged; the view
                // must re-evaluate regardless.
                OnPropertyChanged(nameof(IsEmpty));
            }
        }

        /// <summary>Resolves each distinct account id's display name (name else owner email)
        /// concurrently; ids whose name could not be resolved are left out of the map.</summary>
        private async Task<Dictionary<Guid, string?>> ResolveStudioNamesAsync(
            IReadOnlyCollection<AdminPoolSubscriptionListItem> items)
        {
            // Distinct keeps a lookup to one per account, e.g. five subscriptions across two
            // accounts make two requests.
            var distinctIds = items.Select(x => x.AccountId).Distinct().ToList();
            var lookups = distinctIds.Select(id => LookUpNameAsync(id));
            // WhenAll won't throw for a single lookup, because LookUpNameAsync catches its own
            // failures and returns a null name.
            var results = await Task.WhenAll(lookups);
            // Null or whitespace names are dropped, so ToDictionary only sees resolved names, and
            // distinct ids mean its keys never collide.
            return results
                .Where(r => !string.IsNullOrWhiteSpace(r.Name))
                .ToDictionary(r => r.AccountId, r => r.Name);
        }

        private static string? AccountDisplayName(AdminAccountDetails? details)
        {
            if (details == null)
            {
                return null;
            }
            // A whitespace-only Name falls back to OwnerEmail; that email may itself be null, and
            // then the id is dropped from the map.
            return string.IsNullOrWhiteSpace(details.Name) ? details.OwnerEmail : details.Name;
        }

        /// <summary>Looks up one account's display name. Any failure is recorded and maps
        /// the row to <c>null</c> (renders the account id) so the list still loads.</summary>
        private async Task<(Guid AccountId, string? Name)> LookUpNameAsync(Guid id)
        {
            try
            {
                var result = await _accountApiClient.GetAccountByIdAsync(id);
                // A response that isn't a success maps to a null name without being recorded; only
                // thrown exceptions reach FailureFunnel.
                return (id, result.IsSuccess ? AccountDisplayName(result.Data) : null);
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, Loc.Log.AccountLookup, Loc.Log.Id, null);
                return (id, null);
            }
        }
    }
}
