/*
 * Loads the first pool returned by the developer pool client and exposes its fields, status flags,
 * plan and product lists and localized stats text for binding. Some commands only raise request
 * events so the view can open an editor: create or edit the pool, add a plan or a product. Others
 * call the client directly: remove, publish and archive. Every mutation, including the public
 * SavePoolAsync, SavePlanAsync and AddProductAsync that editors call back into, goes through
 * ApplyMutationResultAsync, which reloads everything through LoadAsync on success. Setting Pool
 * recomposes stats and re-raises the derived properties, but the collections are refilled
 * afterwards, so composition flags are refreshed separately.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Mvvm;
using IxveLor.Infrastructure.Wpf.Helpers;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.ViewModels
{
    /// <summary>
    /// Developer Studio: một tenant kèm một Pool — tải, chỉnh sửa, thêm/gỡ Plan/Product,
    /// phát hành và lưu trữ pool.
    /// </summary>
    public class DevPoolsViewModel : ViewModelBase
    {
        /// <summary>
        /// Sole source of pool data and target of every mutation; set once in the constructor and
        /// never null after it.
        /// </summary>
        private readonly DeveloperPoolApiClient _client;
        private bool _isLoading;
        private string? _errorMessage;
        private string? _infoMessage;

        private PoolDto? _pool;
        /// <summary>
        /// Localized stats derived from Pool.Stats, rebuilt by ComposeStats on every Pool change;
        /// all Stats* properties read from it and fall back to empty values while it is null.
        /// </summary>
        private PoolStatsText.Block? _statsBlock;

        /// <summary>
        /// Readonly and mutated in place so bound views keep the same collection instance;
        /// LoadAsync clears and refills both lists from Pool.Plans and Pool.Products.
        /// </summary>
        private readonly ObservableCollection<PoolPlanClientDto> _plans = new();
        private readonly ObservableCollection<PoolProductClientDto> _products = new();

        /// <summary>
        /// Parameterless path resolves the client from AppBootstrapper, so the view model can be
        /// created without passing dependencies.
        /// </summary>
        public DevPoolsViewModel() 
            : this(AppBootstrapper.GetService<DeveloperPoolApiClient>()) { }

        public DevPoolsViewModel(DeveloperPoolApiClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));

            RefreshCommand = new AsyncRelayCommand(LoadAsync);
            CreatePoolCommand = new RelayCommand(() => CreatePoolRequested?.Invoke(this, EventArgs.Empty));
            // Hands the currently loaded Pool to the listener; does nothing when no pool is
            // loaded.
            EditPoolCommand = new RelayCommand(() =>
            {
                if (Pool != null)
                {
                    EditPoolRequested?.Invoke(this, Pool);
                }
            });
            AddPlanCommand = new RelayCommand(() => AddPlanRequested?.Invoke(this, EventArgs.Empty));
            // The plan to remove arrives as the command parameter; a null parameter is ignored in
            // RemovePlanAsync.
            RemovePlanCommand = new AsyncRelayCommand<PoolPlanClientDto>(RemovePlanAsync);
            AddProductCommand = new RelayCommand(() => AddProductRequested?.Invoke(this, EventArgs.Empty));
            RemoveProductCommand = new AsyncRelayCommand<PoolProductClientDto>(RemoveProductAsync);
            PublishCommand = new AsyncRelayCommand(PublishAsync);
            ArchiveCommand = new AsyncRelayCommand(ArchiveAsync);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                // HasNoPool also depends on IsLoading, so each toggle re-raises it.
                if (SetProperty(ref _isLoading, value))
                {
                    OnPropertyChanged(nameof(HasNoPool));
                }
            }
        }

        public string? ErrorMessage
        {
            get => _errorMessage;
            set
            {
                if (SetProperty(ref _errorMessage, value))
                {
                    OnPropertyChanged(nameof(HasError));
                }
            }
        }

        public string? InfoMessage
        {
            get => _infoMessage;
            set
            {
                if (SetProperty(ref _infoMessage, value))
                {
                    OnPropertyChanged(nameof(HasInfo));
                }
            }
        }

        public PoolDto? Pool
        {
            get => _pool;
            set
            {
                // Notifications fire only when SetProperty reports a change. ShowNoPlans and
                // CanPublish are raised here against collections that LoadAsync has not yet
                // refilled, which is why LoadAsync raises them again afterwards.
                if (SetProperty(ref _pool, value))
                {
                    OnPropertyChanged(nameof(HasPool));
                    OnPropertyChanged(nameof(HasNoPool));
                    OnPropertyChanged(nameof(PoolName));
                    OnPropertyChanged(nameof(PoolDescription));
                    OnPropertyChanged(nameof(StatusText));
                    OnPropertyChanged(nameof(IsDraft));
                    OnPropertyChanged(nameof(IsActive));
                    OnPropertyChanged(nameof(IsArchived));
                    OnPropertyChanged(nameof(CanPublish));
                    OnPropertyChanged(nameof(CanArchive));
                    OnPropertyChanged(nameof(CanEditComposition));
                    OnPropertyChanged(nameof(ShowNoPlans));
                    OnPropertyChanged(nameof(ShowNoProducts));
                    ComposeStats();
                }
            }
        }

        public ObservableCollection<PoolPlanClientDto> Plans => _plans;

        public ObservableCollection<PoolProductClientDto> Products => _products;

        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

        public bool HasInfo => !string.IsNullOrEmpty(InfoMessage);

        public bool HasPool => Pool != null;

        /// <summary>
        /// Stays false while loading, so the empty state does not show before the first response
        /// arrives.
        /// </summary>
        public bool HasNoPool => Pool == null && !IsLoading;

        public string PoolName => Pool?.Name ?? "";

        public string PoolDescription => Pool?.Description ?? "";

        public string StatusText => StudioStatusText.Pool(Pool?.Status);

        /// <summary>
        /// Status is compared against exact lowercase strings; a null pool or any other value makes
        /// IsDraft, IsActive and IsArchived all false.
        /// </summary>
        public bool IsDraft => Pool?.Status == "draft";

        public bool IsActive => Pool?.Status == "active";

        public bool IsArchived => Pool?.Status == "archived";

        public bool HasPlans => _plans.Count > 0;

        public bool HasProducts => _products.Count > 0;

        /// <summary>
        /// Reads the bound collection rather than Pool.Plans, so it is only accurate after
        /// LoadAsync has refilled the list.
        /// </summary>
        public bool ShowNoPlans => HasPool && _plans.Count == 0;

        public bool ShowNoProducts => HasPool && _products.Count == 0;

        /// <summary>
        /// Example: a draft pool with two plans and no products gives false; adding one product
        /// makes it true.
        /// </summary>
        public bool CanPublish => HasPool && IsDraft && HasPlans && HasProducts;

        public bool CanArchive => HasPool && IsActive;

        /// <summary>
        /// Only the archived status blocks edits; draft, active and any unrecognized status allow
        /// them.
        /// </summary>
        public bool CanEditComposition => HasPool && !IsArchived;

        public string StatsSubscribersText => _statsBlock?.Subscribers ?? "";

        public string StatsByPlanText => _statsBlock?.ByPlan ?? "";

        public string StatsRevenueText => _statsBlock?.Revenue ?? "";

        public bool ShowStatsRevenue => !string.IsNullOrEmpty(StatsRevenueText);

        public string StatsChurnText => _statsBlock?.Churn ?? "";

        public string StatsChurnHintText => _statsBlock?.ChurnHint ?? "";

        public bool ShowStatsChurnHint => !string.IsNullOrEmpty(StatsChurnHintText);

        /// <summary>
        /// Falls back to an empty array so bindings never receive null tiles.
        /// </summary>
        public IReadOnlyList<PoolStatsText.Tile> StatsTiles => _statsBlock?.Tiles ?? Array.Empty<PoolStatsText.Tile>();

        private void ComposeStats()
        {
            // Passes null stats when no pool is loaded and translates keys through the
            // localization indexer; the ?? fallbacks on the Stats* properties cover a null block.
            _statsBlock = PoolStatsText.Compose(Pool?.Stats, key => LocalizationService.Instance[key]);
            OnPropertyChanged(nameof(StatsSubscribersText));
            OnPropertyChanged(nameof(StatsByPlanText));
            OnPropertyChanged(nameof(StatsRevenueText));
            OnPropertyChanged(nameof(ShowStatsRevenue));
            OnPropertyChanged(nameof(StatsChurnText));
            OnPropertyChanged(nameof(ShowStatsChurnHint));
            OnPropertyChanged(nameof(StatsChurnHintText));
            OnPropertyChanged(nameof(StatsTiles));
        }

        public ICommand RefreshCommand { get; }

        public ICommand CreatePoolCommand { get; }

        public ICommand EditPoolCommand { get; }

        public ICommand AddPlanCommand { get; }

        public ICommand RemovePlanCommand { get; }

        public ICommand AddProductCommand { get; }

        public ICommand RemoveProductCommand { get; }

        public ICommand PublishCommand { get; }

        public ICommand ArchiveCommand { get; }

        public event EventHandler? CreatePoolRequested;

        public event EventHandler<PoolDto>? EditPoolRequested;

        public event EventHandler? AddPlanRequested;

        public event EventHandler? AddProductRequested;

        public async Task LoadAsync()
        {
            // Both messages are cleared at the start of each load, so ApplyMutationResultAsync has
            // to set its success text after this method returns.
            IsLoading = true;
            ErrorMessage = null;
            InfoMessage = null;
            try
            {
                var response = await _client.GetAsync();
                if (response.IsSuccess)
                {
                    // Only the first pool in the response is used; null Data or an empty list
                    // leaves Pool null and both collections empty.
                    Pool = response.Data?.FirstOrDefault();
                    _plans.Clear();
                    _products.Clear();
                    if (Pool != null)
                    {
                        // Copies per-plan subscriber counts onto the plan objects. Example: a
                        // byPlan entry {A, 12} with plans A and B sets A to 12 and B to null. A
                        // repeated PoolPlanId keeps its last entry, and a null or empty byPlan
                        // leaves Subscribers30d untouched.
                        var byPlan = Pool.Stats?.ByPlan;
                        if (byPlan != null && byPlan.Count > 0)
                        {
                            var subscribersByPlan = new Dictionary<Guid, int>();
                            foreach (var entry in byPlan)
                            {
                                subscribersByPlan[entry.PoolPlanId] = entry.Subscribers;
                            }
                            foreach (var plan in Pool.Plans)
                            {
                                plan.Subscribers30d = subscribersByPlan.TryGetValue(plan.Id, out var count) ? count : (int?)null;
                            }
                        }
                        // Plans are added after their counts are set, and the list items are the
                        // same objects held in Pool.Plans.
                        foreach (var plan in Pool.Plans)
                        {
                            _plans.Add(plan);
                        }
                        foreach (var product in Pool.Products)
                        {
                            _products.Add(product);
                        }
                    }
                    // Also runs when no pool was returned, so flags update after the lists are
                    // cleared.
                    NotifyCompositionChanged();
                }
                else
                {
                    ErrorMessage = response.ErrorMessage ?? LocalizationService.Instance[Loc.DevPoolsLoadFailed];
                }
            }
            catch (Exception ex)
            {
                // The failure is recorded and its message shown; the finally block still resets
                // IsLoading.
                FailureFunnel.Record(ex, nameof(LoadAsync));
                ErrorMessage = LocalizationService.Instance.GetString(Loc.DevPoolsLoadError, ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Uses one request type for both paths: it creates a pool when none is loaded, otherwise
        /// it updates the loaded one. Client exceptions are not caught here and propagate to the
        /// caller.
        /// </summary>
        public async Task SavePoolAsync(string name, string? description)
        {
            var request = new CreatePoolRequest { Name = name, Description = description };
            var response = Pool == null
                ? await _client.CreateAsync(request)
                : await _client.UpdateAsync(Pool.Id, request);

            var succeeded = response.IsSuccess;
            var errorMessage = response.ErrorMessage;
            // Pool is read before the reload, so the message matches the branch that was actually
            // taken above.
            var info = Pool == null
                ? LocalizationService.Instance[Loc.DevPoolsCreateSuccess]
                : LocalizationService.Instance[Loc.DevPoolsUpdateSuccess];
            await ApplyMutationResultAsync(succeeded, errorMessage, info);
        }

        public async Task SavePlanAsync(string tier, decimal? monthlyPrice, decimal? yearlyPrice)
        {
            // Plan and product edits need a loaded pool; without one the call returns silently
            // without any message.
            if (Pool == null) return;

            var request = new SetPoolPlanRequest { Tier = tier, MonthlyPrice = monthlyPrice, YearlyPrice = yearlyPrice };
            var response = await _client.SetPlanAsync(Pool.Id, request);
            await ApplyMutationResultAsync(response.IsSuccess, response.ErrorMessage, LocalizationService.Instance[Loc.DevPoolsSavePlanSuccess]);
        }

        public async Task AddProductAsync(Guid productId)
        {
            if (Pool == null) return;

            var response = await _client.AddProductAsync(Pool.Id, productId);
            await ApplyMutationResultAsync(response.IsSuccess, response.ErrorMessage, LocalizationService.Instance[Loc.DevPoolsAddProductSuccess]);
        }

        private async Task RemovePlanAsync(PoolPlanClientDto? plan)
        {
            if (Pool == null || plan == null) return;

            var response = await _client.RemovePlanAsync(Pool.Id, plan.Id);
            await ApplyMutationResultAsync(response.IsSuccess, response.ErrorMessage, LocalizationService.Instance[Loc.DevPoolsRemovePlanSuccess]);
        }

        private async Task RemoveProductAsync(PoolProductClientDto? product)
        {
            if (Pool == null || product == null) return;

            // Products are removed by their ProductId, whereas plans are removed by the plan's own
            // Id.
            var response = await _client.RemoveProductAsync(Pool.Id, product.ProductId);
            await ApplyMutationResultAsync(response.IsSuccess, response.ErrorMessage, LocalizationService.Instance[Loc.DevPoolsRemoveProductSuccess]);
        }

        private async Task PublishAsync()
        {
            if (Pool == null) return;

            var response = await _client.PublishAsync(Pool.Id);
            await ApplyMutationResultAsync(response.IsSuccess, response.ErrorMessage, LocalizationService.Instance[Loc.DevPoolsPublishSuccess]);
        }

        private async Task ArchiveAsync()
        {
            if (Pool == null) return;

            var response = await _client.ArchiveAsync(Pool.Id);
            await ApplyMutationResultAsync(response.IsSuccess, response.ErrorMessage, LocalizationService.Instance[Loc.DevPoolsArchiveSuccess]);
        }

        /// <summary>
        /// On failure the current data is kept and only the error is shown, with no reload. On
        /// success LoadAsync clears any earlier error and refreshes all data, and the success text
        /// is then assigned last so that LoadAsync's clearing does not erase it.
        /// </summary>
        private async Task ApplyMutationResultAsync(bool succeeded, string? errorMessage, string? info)
        {
            InfoMessage = null;
            if (!succeeded)
            {
                ErrorMessage = errorMessage ?? LocalizationService.Instance[Loc.DevPoolsMutationFailed];
                return;
            }
            await LoadAsync();
            InfoMessage = info;
        }

        /// <summary>
        /// Re-raises the properties that read collection counts; the Pool setter does not cover
        /// HasPlans or HasProducts and runs before the lists are refilled.
        /// </summary>
        private void NotifyCompositionChanged()
        {
            OnPropertyChanged(nameof(HasPlans));
            OnPropertyChanged(nameof(HasProducts));
            OnPropertyChanged(nameof(ShowNoPlans));
            OnPropertyChanged(nameof(ShowNoProducts));
            OnPropertyChanged(nameof(CanPublish));
        }
    }
}
