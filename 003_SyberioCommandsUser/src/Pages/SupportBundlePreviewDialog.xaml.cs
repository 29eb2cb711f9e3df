using System;
using System.Linq;
using System.Windows;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;

namespace Syberio.Commands.User.Pages
{
    /// <summary>
    /// Message keys for the ways a background attach of a support bundle can fail.
    /// </summary>
    public static class SupportBundleAttachDisplay
    {
        /// <summary>
        /// The code for a bundle whose content type is not accepted.
        /// </summary>
        public const string ContentTypeRejectedCode = "BUNDLE_CONTENT_TYPE_REJECTED";

        /// <summary>
        /// The message key to show, or `null` when there is nothing to show.
        /// </summary>
        public static string MessageKeyFor(SupportBundleAttachOutcome outcome) => outcome switch
        {
            SupportBundleAttachOutcome.NotUploaded => "Support_Bundle_UploadFailed",
            SupportBundleAttachOutcome.StoredButNotLinked => "Support_Bundle_StoredButNotLinked",
            SupportBundleAttachOutcome.ContentTypeRejected => "Support_Bundle_ContentTypeRejected",
            _ => null,
        };

        /// <summary>
        /// Maps a failure code to its outcome: a rejected content type, or a bundle
        /// that was stored but not linked for any other code.
        /// </summary>
        public static SupportBundleAttachOutcome ConfirmFailure(string errorCode)
            => string.Equals(errorCode, ContentTypeRejectedCode, StringComparison.Ordinal)
                ? SupportBundleAttachOutcome.ContentTypeRejected
                : SupportBundleAttachOutcome.StoredButNotLinked;
    }

    /// <summary>
    /// Shows what a support bundle holds before it leaves the machine, so the
    /// user knows what is being sent before they agree.
    /// </summary>
    public partial class SupportBundlePreviewDialog
    {
        private static IxveLor.Infrastructure.Localization.LocalizationService Loc => IxveLor.Infrastructure.Localization.LocalizationService.Instance;

        private SupportBundlePreviewDialog(SupportBundlePreview view, SupportBundleBuilder.SupportBundleResult result)
        {
            InitializeComponent();
            View = view;
            Render(view, result);
        }

        public SupportBundlePreview View { get; }

        /// <summary>
        /// Returns true only when the user pressed Send. Cancel, Esc or closing the window leaves
        /// DialogResult false or null, and both count as not agreed.
        /// </summary>
        public static bool Confirm(SupportBundleBuilder.SupportBundleResult result, Window owner = null)
        {
            var dialog = new SupportBundlePreviewDialog(SupportBundlePreview.From(result), result);
            if (owner != null)
                dialog.Owner = owner;
            return dialog.ShowDialog() == true;
        }

        private void Render(SupportBundlePreview view, SupportBundleBuilder.SupportBundleResult result)
        {
            // A missing result and a bundle that may not be attached get the same empty state. The
            // size line and both lists are hidden for either one.
            bool nothing = result == null || !view.MayAttach;
            EmptyTitle.Visibility = nothing ? Visibility.Visible : Visibility.Collapsed;
            EmptyHint.Visibility = nothing ? Visibility.Visible : Visibility.Collapsed;
            IncludedHeader.Visibility = nothing ? Visibility.Collapsed : Visibility.Visible;
            IncludedList.Visibility = nothing ? Visibility.Collapsed : Visibility.Visible;

            // `MayAttach`, not just "something was collected": a bundle that may not
            // be attached is not offered for sending.
            ConfirmButton.IsEnabled = view.MayAttach;

            if (nothing)
            {
                SizeText.Visibility = Visibility.Collapsed;
                SkippedHeader.Visibility = Visibility.Collapsed;
                SkippedList.Visibility = Visibility.Collapsed;
                return;
            }

            SizeText.Visibility = Visibility.Visible;
            // Both sizes are always passed in. The truncated format is used only when the ceiling
            // was hit, so the user can see the bundle was cut down to fit.
            SizeText.Text = Loc.GetString(
                view.CeilingWasReached ? "Support_Bundle_SizeTruncatedFmt" : "Support_Bundle_SizeFmt",
                SupportBundlePreview.FormatSize(view.ArchiveBytes),
                SupportBundlePreview.FormatSize(view.CeilingBytes));

            // This point is reached only when result is non-null, because of the early return
            // above. So Included and Skipped are read only here.
            IncludedList.ItemsSource = result.Included.Select(e => new { Description = Describe(e), FileName = e.Name }).ToList();

            // Shown only when there is something to show — a bundle with nothing
            // skipped says nothing extra.
            var skipped = result.Skipped.Select(e => new { Description = DescribeSkipped(e), FileName = e.Name }).ToList();
            bool anySkipped = skipped.Count > 0;
            SkippedHeader.Visibility = anySkipped ? Visibility.Visible : Visibility.Collapsed;
            SkippedList.Visibility = anySkipped ? Visibility.Visible : Visibility.Collapsed;
            // Set to null when nothing was skipped, so no item list stays bound behind a hidden
            // header.
            SkippedList.ItemsSource = anySkipped ? skipped : null;
        }

        private static string Describe(SupportBundleBuilder.SupportBundleEntry entry)
            => Loc.GetString("Support_Bundle_EntryFmt", entry.Name, DescribeSize(entry.SizeBytes), entry.LastWriteUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));

        private static string DescribeSkipped(SupportBundleBuilder.SupportBundleEntry entry)
            => Loc.GetString("Support_Bundle_SkippedEntryFmt", entry.Name, entry.ExcludedReason ?? string.Empty);

        private static string DescribeSize(long bytes)
        {
            // ToUnits picks the unit. The flag chooses the matching megabyte or kilobyte format
            // key.
            var (valueInUnits, isMegabytes) = SupportBundlePreview.ToUnits(bytes);
            return Loc.GetString(isMegabytes ? "Updates_MbFmt" : "Updates_KbFmt", valueInUnits);
        }

        /// <summary>
        /// Setting DialogResult closes the modal dialog, and ShowDialog in Confirm returns this
        /// value.
        /// </summary>
        private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
