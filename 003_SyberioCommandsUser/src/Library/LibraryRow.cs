using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Syberio.Commands.User.Pages;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Controls;

namespace Syberio.Commands.User.Library
{
    /// <summary>
    /// One Library row — a single product with all its states, merged into one.
    /// </summary>
    public sealed class LibraryRowView : INotifyPropertyChanged
    {
        public const int IconSize = 32;

        private bool _isSelected;
        private bool _isCurrent;
        private ProductIcon _icon;

        public LibraryRowView(LibraryRow row, bool networkActionsAvailable,
                              bool installationsKnown = true, bool licensesKnown = true)
        {
            // A null row is rejected here, because every computed property dereferences Row.
            Row = row ?? throw new ArgumentNullException(nameof(row));
            NetworkActionsAvailable = networkActionsAvailable;
            InstallationsKnown = installationsKnown;
            LicensesKnown = licensesKnown;
        }

        /// <summary>
        /// False when the installation fetch failed — the row is then shown
        /// bare, and its empty Installations must not be read as "not installed".
        /// </summary>
        public bool InstallationsKnown { get; }

        /// <summary>
        /// False when the license fetch failed — the row is then shown bare,
        /// and its empty Licenses must not be read as "no license here".
        /// </summary>
        public bool LicensesKnown { get; }
        public event PropertyChangedEventHandler PropertyChanged;

        private static LocalizationService L => LocalizationService.Instance;

        /// <summary>
        /// The underlying row (installations, updates, licenses for this product).
        /// </summary>
        public LibraryRow Row { get; }

        public bool NetworkActionsAvailable { get; }

        public Guid ProductId => Row.ProductId;
        public string ProductName => Row.ProductName;

        /// <summary>
        /// Only the first installation feeds the version line, license fallback and icon; the other
        /// installations on the row are ignored for those texts.
        /// </summary>
        public InstalledProductViewModel Installation => Row.Installations.FirstOrDefault();
        /// <summary>
        /// Only the first listed update is shown and selected; any further updates in Row.Updates
        /// are not reflected on the card.
        /// </summary>
        public UpdateItemViewModel ListedUpdate => Row.Updates.FirstOrDefault();
        public bool HasUpdate => Row.HasUpdates;

        /// <summary>
        /// Version line. An update shows `installed – available`; otherwise the
        /// installed version, or a dash when nothing is installed.
        /// </summary>
        public string VersionText
        {
            get
            {
                // A listed update takes precedence over the installation's own update fields, so
                // the two versions shown come from the update entry, not the installation.
                if (ListedUpdate != null)
                    return $"{ListedUpdate.CurrentVersion}  –  {ListedUpdate.NewVersion}";

                var installation = Installation;
                if (installation != null)
                {
                    // The arrow form needs both the flag and a non-empty available version. With
                    // HasUpdate set but no version text, only the installed version is shown.
                    return installation.HasUpdate
                        && !string.IsNullOrEmpty(installation.AvailableVersion)
                        ? $"{installation.InstalledVersion}  –  {installation.AvailableVersion}"
                        : installation.InstalledVersion;
                }

                return "-";
            }
        }

        /// <summary>
        /// Coarse machine-state label. Licensing is never part of it.
        /// </summary>
        public string StatusText
        {
            get
            {
                // An update outranks the installed and not-installed states. HasUpdate can be true
                // with no installation, through a listed update alone.
                if (HasUpdate) return L["UP_Library_StatusUpdate"];
                if (!Row.IsInstalled)
                    // installationsKnown:false means the fetch failed, so
                    // "Kurulu değil" would be a guess.
                    return InstallationsKnown ? L["UP_Library_StatusNotInstalled"] : L["UP_Library_StatusUnknown"];
                return L["UP_Library_StatusInstalled"];
            }
        }

        /// <summary>
        /// License line: the installation's own license text when there is no
        /// card, the plan and status of a single card, or a count of several.
        /// </summary>
        public string LicenseText
        {
            get
            {
                // A null license group and a group with no cards are treated alike: both fall
                // through to the installation's own license text, then to "none" or "unknown".
                var cards = Row.Licenses?.Cards ?? new List<LicenseCardViewModel>();
                if (cards.Count == 0)
                {
                    var installation = Installation;
                    if (installation != null && !string.IsNullOrEmpty(installation.LicenseStatusText))
                        return installation.LicenseStatusText;
                    return LicensesKnown ? L["UP_Library_LicenseNone"] : L["UP_Library_LicenseUnknown"];
                }

                if (cards.Count == 1)
                    return cards[0].PlanBadge + "  ·  " + cards[0].StatusText;

                // Several cards give only a count, for example "3". Plan and status are shown for
                // a single card only.
                return L.GetString("UP_Library_LicenseSeveral", cards.Count);
            }
        }

        /// <summary>
        /// The installation's icon wins over the update's, which wins over the
        /// first license card that has one.
        /// </summary>
        public ProductIcon Icon => _icon ??= new ProductIcon(
            Installation?.IconUrl
            ?? ListedUpdate?.IconUrl
            ?? LicenseCards.Select(c => c.IconUrl).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)),
            IconSize);

        /// <summary>
        /// Meaningful only at an update row — an installed-only row has no
        /// release to announce.
        /// </summary>
        public string WhatsNew => ListedUpdate?.WhatsNew;

        /// <summary>
        /// No WhatsNew, no arrow.
        /// </summary>
        public Visibility WhatsNewVisibility => string.IsNullOrWhiteSpace(WhatsNew)
            ? Visibility.Collapsed
            : Visibility.Visible;

        /// <summary>
        /// A licensed-but-not-installed card carries its own install affordance.
        /// Hidden while installations are unknown (the fetch failed): a row
        /// reading "not installed" would be a guess.
        /// </summary>
        public Visibility InstallFromCardVisibility =>
            Row.IsLicensedButNotInstalled && InstallationsKnown
                ? Visibility.Visible
                : Visibility.Collapsed;

        /// <summary>
        /// Empty array (never null) when the row has no license group — the
        /// row's Licenses reference can legitimately be null for installed rows.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<LicenseCardViewModel> LicenseCards
        {
            get
            {
                System.Collections.Generic.IReadOnlyList<LicenseCardViewModel> cards = Row.Licenses?.Cards;
                return cards ?? System.Array.Empty<LicenseCardViewModel>();
            }
        }

        /// <summary>
        /// The first installation whose catalog presence is known — the source
        /// of the catalog plate.
        /// </summary>
        private InstalledProductViewModel CatalogInstallation => Row.Installations.FirstOrDefault(i => i.CatalogPresence != InstalledCatalogPresence.None);

        /// <summary>
        /// The first installation flagged as newer than the published release.
        /// </summary>
        private InstalledProductViewModel NewerThanPublished =>
            Row.Installations.FirstOrDefault(i => i.NewerThanPublishedVisibility == Visibility.Visible);

        public Visibility NewerThanPublishedVisibility =>
            NewerThanPublished?.NewerThanPublishedVisibility ?? Visibility.Collapsed;

        public string NewerThanPublishedText => NewerThanPublished?.NewerThanPublishedText ?? string.Empty;

        /// <summary>
        /// Without an installation of known catalog presence the plate collapses.
        /// </summary>
        public Visibility CatalogPresenceVisibility =>
            CatalogInstallation?.CatalogPlateVisibility ?? Visibility.Collapsed;

        public string CatalogPresenceText =>
            CatalogInstallation?.CatalogPlateText ?? string.Empty;

        public BadgeTone CatalogPresenceTone =>
            CatalogInstallation?.CatalogPlateTone ?? BadgeTone.Neutral;

        /// <summary>The "Katalogda bul" link is hidden once the product has been
        /// removed from the catalog.</summary>
        public Visibility OpenInCatalogLinkVisibility =>
            CatalogInstallation?.CatalogPresence == InstalledCatalogPresence.RemovedFromCatalog
                ? Visibility.Collapsed
                : Visibility.Visible;

        public Visibility UpdateVisibility => HasUpdate ? Visibility.Visible : Visibility.Collapsed;
        public Visibility InstalledVisibility => Row.IsInstalled ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// "Kurulu değil" is SHOWN only when installations are KNOWN to be
        /// empty. Unknown = the fetch failed: neither "not installed" nor
        /// anything else may be shown, because either answer is a guess.
        /// </summary>
        public Visibility NotInstalledVisibility =>
            !Row.IsInstalled && InstallationsKnown ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Shown only when nothing is installed and installations are UNKNOWN.
        /// </summary>
        public Visibility InstallationsUnknownVisibility =>
            !Row.IsInstalled && !InstallationsKnown
                ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>License detail block — shown when the row has license cards.</summary>
        public Visibility LicensesVisibility =>
            LicenseCards.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Shown when the row has no license cards. Suppressed while licenses
        /// are unknown (that state has its own plate) so the two never claim
        /// opposite things.
        /// </summary>
        public Visibility NoLicensesVisibility =>
            LicenseCards.Count == 0 && LicensesKnown
                ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The license side could not be read — the card block is replaced by
        /// an explicit "can't show", never an empty list.
        /// </summary>
        public Visibility LicensesUnknownVisibility =>
            LicenseCards.Count == 0 && !LicensesKnown
                ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Mirrors onto the listed update's selection state, so the existing
        /// selection UI applies it.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Returning on an equal value avoids a redundant PropertyChanged and a redundant
                // write to the update.
                if (_isSelected == value) return;
                _isSelected = value;
                // The selection is pushed to the update only on an actual change. A row without a
                // listed update keeps its own flag, and SelectVisibility hides its checkbox.
                if (ListedUpdate != null) ListedUpdate.IsSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        /// <summary>Checkbox only where there is something to select.</summary>
        public Visibility SelectVisibility =>
            ListedUpdate != null ? Visibility.Visible : Visibility.Collapsed;

        public bool IsCurrent
        {
            get => _isCurrent;
            set
            {
                // Same equality guard as IsSelected: no event is raised when the value is
                // unchanged.
                if (_isCurrent == value) return;
                _isCurrent = value;
                OnPropertyChanged(nameof(IsCurrent));
            }
        }

        /// <summary>
        /// Only IsSelected and IsCurrent raise notifications. Every other property is computed from
        /// the fixed Row and the flags set in the constructor, so they are read once per binding.
        /// </summary>
        private void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// One product as the Library shows it: everything the user has about the
    /// product, collapsed into a single row — installation, update, licenses.
    /// </summary>
    public sealed class LibraryRow
    {
        public LibraryRow(Guid productId, string productName,
                          IReadOnlyList<InstalledProductViewModel> installations,
                          IReadOnlyList<UpdateItemViewModel> updates,
                          ProductGroupViewModel licenses)
        {
            ProductId = productId;
            // A null name becomes an empty string, so bindings never receive null. The id is taken
            // as given, including Guid.Empty.
            ProductName = productName ?? string.Empty;
            // Installations and updates must be non-null lists, and an empty list is valid.
            // Licenses alone may be null.
            Installations = installations ?? throw new ArgumentNullException(nameof(installations));
            Updates = updates ?? throw new ArgumentNullException(nameof(updates));
            // A null Licenses is allowed. Every reader guards it with ?. or with an explicit null
            // check.
            Licenses = licenses;
        }

        public Guid ProductId { get; }
        public string ProductName { get; }

        /// <summary>Installation records for this product. More than one is normal — the
        /// same product on two computers.</summary>
        public IReadOnlyList<InstalledProductViewModel> Installations { get; }

        /// <summary>Listed updates for this product.</summary>
        public IReadOnlyList<UpdateItemViewModel> Updates { get; }

        /// <summary>The product's license group; may be null.</summary>
        public ProductGroupViewModel Licenses { get; }

        /// <summary>
        /// Being installed means at least one installation record on any computer, not necessarily
        /// this one.
        /// </summary>
        public bool IsInstalled => Installations.Count > 0;

        /// <summary>
        /// An installation counts as having an update only when it also carries an
        /// AvailableReleaseId. A HasUpdate flag without a release id does not make the row an
        /// update row.
        /// </summary>
        public bool HasUpdates =>
            Updates.Count > 0
            || Installations.Any(a => a.HasUpdate && a.AvailableReleaseId.HasValue);

        /// <summary>Licensed but nothing of it installed — true only while at least one card
        /// is not inactive.</summary>
        public bool IsLicensedButNotInstalled =>
            !IsInstalled && Licenses != null && Licenses.Cards.Any(c => !c.IsInactive);
    }

    /// <summary>
    /// Headless product of one Library refresh: the source results, the per-product rows and the
    /// license groups. No UI types.
    /// </summary>
    public sealed class LibraryPicture
    {
        public LibraryPicture(MachineRegistrationResult registration,
            LibrarySourceResult<List<InstalledProductDto>> installed,
            LibrarySourceResult<List<ProductUpdateDto>> updates,
            LibraryLicensesResult licenses,
            IReadOnlyList<LibraryRow> rows,
            IReadOnlyList<ProductGroupViewModel> licenseGroups,
            DevicesPicture.OfflinePicture offline)
        {
            Registration = registration;
            Installed = installed;
            Updates = updates;
            Licenses = licenses;
            Rows = rows;
            LicenseGroups = licenseGroups;
            // The totals are computed once here from the groups passed in. Replacing the groups
            // later would leave them stale.
            LicenseTotals = LicenseList.Totals(licenseGroups);
            Offline = offline;
        }

        public MachineRegistrationResult Registration { get; }
        public LibrarySourceResult<List<InstalledProductDto>> Installed { get; }
        public LibrarySourceResult<List<ProductUpdateDto>> Updates { get; }
        public LibraryLicensesResult Licenses { get; }
        public IReadOnlyList<LibraryRow> Rows { get; }
        public IReadOnlyList<ProductGroupViewModel> LicenseGroups { get; }

        /// <summary>Active / all / expired license counts.</summary>
        public (int Active, int Total, int Expired) LicenseTotals { get; }

        public DevicesPicture.OfflinePicture Offline { get; }

        /// <summary>
        /// Network availability depends only on the installed-products source result, not on the
        /// updates or license results.
        /// </summary>
        public bool NetworkActionsAvailable =>
            LibrarySource.NetworkActionsAvailable(Installed);
    }
}
