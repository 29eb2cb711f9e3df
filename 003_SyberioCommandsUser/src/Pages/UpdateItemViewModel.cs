/*
 * Wraps one available product update from the server for display, giving release notes, an
 * optional "what's new" text and a readable download size. It keeps IsSelected as the only mutable
 * state.
 */
using System;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;

namespace Syberio.Commands.User.Pages
{
    public class UpdateItemViewModel
    {
        public Guid InstallationId { get; }
        public Guid ProductId { get; }
        public string ProductSlug { get; }
        public Guid AvailableReleaseId { get; }
        public string IconUrl { get; }
        /// <summary>
        /// Default glyph, kept even when IconUrl is set.
        /// </summary>
        public string Icon { get; } = "📦";
        public string WhatsNew { get; }
        public string Name { get; }
        public string CurrentVersion { get; }
        public string NewVersion { get; }
        public string ReleaseNotes { get; }
        public string FileSizeText { get; }
        public string DistributionType { get; }

        public bool IsSelected { get; set; }

        public UpdateItemViewModel(ProductUpdateDto dto)
        {
            InstallationId = dto.InstallationId;
            ProductId = dto.ProductId;
            ProductSlug = dto.ProductSlug;
            AvailableReleaseId = dto.AvailableReleaseId;
            Name = dto.ProductName;
            CurrentVersion = dto.CurrentVersion;
            NewVersion = dto.AvailableVersion;
            // Uses ?? rather than a whitespace check, so an empty Changelog still wins here,
            // unlike for WhatsNew.
            ReleaseNotes = dto.Changelog ?? dto.ReleaseNotes ?? LocalizationService.Instance["Updates_ImprovementsAndFixes"];
            // WhatsNew only when the server sent actual content.
            WhatsNew = string.IsNullOrWhiteSpace(dto.Changelog)
                ? (string.IsNullOrWhiteSpace(dto.ReleaseNotes) ? null : dto.ReleaseNotes)
                : dto.Changelog;
            IconUrl = dto.IconUrl;
            FileSizeText = FormatFileSize(dto.FileSize);
            DistributionType = dto.DistributionType;
        }

        /// <summary>
        /// Null or non-positive sizes give the unknown text. Below 1024 the size is shown in bytes,
        /// below 1048576 (1024×1024) in kilobytes, and otherwise in megabytes: 1536 bytes gives 1.5
        /// through the KB format.
        /// </summary>
        public static string FormatFileSize(long? bytes)
        {
            if (!bytes.HasValue || bytes.Value <= 0) return LocalizationService.Instance["Updates_SizeUnknown"];
            long b = bytes.Value;
            if (b < 1024) return string.Format(LocalizationService.Instance["Updates_BFmt"], b);
            if (b < 1048576) return string.Format(LocalizationService.Instance["Updates_KbFmt"], b / 1024.0);
            return string.Format(LocalizationService.Instance["Updates_MbFmt"], b / 1048576.0);
        }
    }
}
