using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Plugin;
using IxveLor.Infrastructure.Wpf.Controls;
using IxveLor.Infrastructure.Wpf.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Syberio.Commands.User.Pages
{
    /// <summary>
    /// Страница карточки продукта. Показывает полное описание, скриншоты,
    /// журнал изменений и информацию для установки.
    /// </summary>
    public partial class ProductDetailPage : Page
    {
        private void PopulateProductDetails()
        {
            // Nothing on the page is touched when the product is not loaded yet, so whatever was
            // shown before stays in place.
            if (_product == null) return;

            ProductIconHost.Content = new ProductIcon(_product.IconUrl, 64);
            ProductName.Text = _product.Name;
            DeveloperName.Text = _product.StudioName;
            DeveloperFullName.Text = _product.StudioName;
            (Window.GetWindow(this) as UserWindow)?.ShowProductCrumb(_product.Name ?? string.Empty);
            RatingText.Text = $"★ {_product.AverageRating:F1}";
            ReviewCount.Text = string.Format(Loc["Product_OtzyvovFmt"], _product.ReviewCount);
            DownloadCount.Text = string.Format(Loc["Catalog_DownloadCount"], _product.DownloadCount);
            CategoryName.Text = _product.CategoryName ?? "—";

            DescriptionText.Text = !string.IsNullOrEmpty(_product.FullDescription)
                ? _product.FullDescription
                : _product.ShortDescription ?? Loc["Product_NoDescription"];

            VersionText.Text = _product.LatestVersion ?? "—";
            VersionDateText.Text = _product.LatestVersionDate?.ToString("d MMMM yyyy") ?? "—";

            MinAutoCADText.Text = _product.MinAutoCADVersion ?? "—";
            MaxAutoCADText.Text = _product.MaxAutoCADVersion ?? "—";

            ChangelogHeadingText.Text = string.IsNullOrEmpty(_product.LatestVersion)
                ? Loc["Product_WhatsNew"]
                : string.Format(Loc["ProductDetail_WhatsNewVersionFmt"], _product.LatestVersion);

            BuildYearsStrip();
            // Must run before PopulateCompatibilityLine: it fills _compatibilityVerdicts, which
            // the summary line reads, and clears it to null when the hosts cannot be read.
            UpdateCompatibilityWarning();
            PopulateCompatibilityLine();

            if (!string.IsNullOrEmpty(_product.Changelog))
            {
                ChangelogText.Text = _product.Changelog;
                ChangelogCard.Visibility = Visibility.Visible;
            }

            PopulateScreenshots();

            PublishedDateText.Text = _product.PublishedAt?.ToString("d MMMM yyyy") ?? "—";

            SetLicenseBadge();
            SetTrialAvailabilityLine();
            SetPriceDisplay();
            SetStatusAndActions();
        }

        /// <summary>A version bound that is set but names no known AutoCAD release.</summary>
        private static bool IsUnrecognizedVersionCode(string? code)
            => !string.IsNullOrWhiteSpace(code)
               && !IxveLor.Infrastructure.Diagnostics.AutoCadSeries.TryGetDisplayName(code, out _);

        /// <summary>
        /// Панель версий AutoCAD — вычисляет, какие годы охватывает
        /// диапазон [min, max], и раскрашивает их ресурсами SuccessBg / SuccessGreen
        /// или BgDarker / TextMuted.
        /// </summary>
        private void BuildYearsStrip()
        {
            YearsStrip.Items.Clear();

            var min = _product?.MinAutoCADVersion;
            var max = _product?.MaxAutoCADVersion;
            // The strip is built only when at least one bound is set and neither bound is an
            // unrecognized code. Otherwise the plain min/max row is shown instead.
            if ((string.IsNullOrWhiteSpace(min) && string.IsNullOrWhiteSpace(max)) ||
                (IsUnrecognizedVersionCode(min) || IsUnrecognizedVersionCode(max)))
            {
                MinMaxRow.Visibility = Visibility.Visible;
                YearsStrip.Visibility = Visibility.Collapsed;
                return;
            }

            var allYears = new (string Code, string Year)[]
            {
                ("R23.0", "2019"), ("R23.1", "2020"), ("R24.0", "2021"),
                ("R24.1", "2022"), ("R24.2", "2023"), ("R24.3", "2024"),
                ("R25.0", "2025"), ("R25.1", "2026"), ("R26.0", "2027"),
            };

            var rendered = new List<(string Year, bool Supported)>();
            // The second tuple element is ignored. The year label comes from AutoCadSeries, so a
            // code that the series does not know is skipped, not shown with the year from this
            // table.
            foreach (var (code, _) in allYears)
            {
                if (!AutoCadSeries.TryGetDisplayName(code, out var displayName)) continue;
                // For example, a display name "AutoCAD 2024" gives the label "2024".
                var year = displayName.Replace("AutoCAD", "").Trim();
                // An empty bound counts as open on that side. With min "R24.1" and max empty,
                // R24.1 and every later code in the table are marked supported.
                var inMin = string.IsNullOrWhiteSpace(min) || AutoCadSeries.IsAtLeast(code, min);
                var inMax = string.IsNullOrWhiteSpace(max) || AutoCadSeries.IsAtLeast(max, code);
                rendered.Add((year, inMin && inMax));
            }

            // Reached only when AutoCadSeries recognizes none of the codes in the table. In that
            // case the page falls back to the min/max row.
            if (rendered.Count == 0)
            {
                MinMaxRow.Visibility = Visibility.Visible;
                YearsStrip.Visibility = Visibility.Collapsed;
                return;
            }

            foreach (var (label, supported) in rendered)
            {
                var chip = new Border
                {
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(6, 1, 6, 1),
                    Margin = new Thickness(0, 0, 4, 4),
                };
                // SetResourceReference keeps the chip following theme changes, which a one-time
                // FindResource lookup would not.
                chip.SetResourceReference(Border.BackgroundProperty,
                    supported ? "SuccessBg" : "BgDarker");

                var text = new TextBlock { Text = label, FontSize = 11 };
                text.SetResourceReference(TextBlock.ForegroundProperty,
                    supported ? "SuccessGreen" : "TextMuted");

                chip.Child = text;
                YearsStrip.Items.Add(chip);
            }

            MinMaxRow.Visibility = Visibility.Collapsed;
            YearsStrip.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Строка готовности к установке: показывается, только когда все AutoCAD
        /// этой машины получили вердикт <see cref="AutoCadCompatibilityVerdict.Supported"/>.
        /// Если хоть один не проверялся, то есть вердикт неизвестен (<see cref="AutoCadCompatibilityVerdict.Unknown"/>),
        /// строка скрыта, чтобы не выдавать непроверенное за проверенное.
        /// </summary>
        private void PopulateCompatibilityLine()
        {
            CompatSummaryText.Visibility = Visibility.Collapsed;

            var verdicts = _compatibilityVerdicts;
            if (verdicts == null || verdicts.Count == 0) return;
            // A single host that was not evaluated (an Unknown verdict) hides the whole line,
            // even if every other host is Supported.
            if (verdicts.Any(v => v.Verdict == AutoCadCompatibilityVerdict.Unknown)) return;
            // Anything other than Supported, NotSupported included, also hides the line, so the
            // line and the warning banner are never shown for the same NotSupported verdict.
            if (verdicts.Any(v => v.Verdict != AutoCadCompatibilityVerdict.Supported)) return;

            var hosts = verdicts.Select(HostLabel).ToList();
            CompatSummaryText.Text = hosts.Count == 1
                ? string.Format(Loc["ProductDetail_CompatHostOneFmt"], hosts[0])
                : string.Format(Loc["ProductDetail_CompatHostManyFmt"], JoinWithAnd(hosts));
            CompatSummaryText.Visibility = Visibility.Visible;
        }

        private static string JoinWithAnd(IReadOnlyList<string> items)
        {
            if (items.Count == 2) return items[0] + " " + Loc["ProductDetail_And"] + " " + items[1];
            // Three or more items give "a, b and c". With a single item Take(0) yields an empty
            // join, so the result would begin with a stray " and ". The caller avoids this by
            // using the one-host format when the count is 1.
            return string.Join(", ", items.Take(items.Count - 1)) + " " + Loc["ProductDetail_And"] + " " + items[^1];
        }

        /// <summary>
        /// Предупреждение о несовместимости баннером. Текст собирается по
        /// установленным AutoCAD: сначала называются несовместимые, иначе —
        /// непроверенные. Если таких нет, баннер скрыт.
        /// </summary>
        private void UpdateCompatibilityWarning()
        {
            if (_product == null)
            {
                _compatibilityVerdicts = null;
                CompatibilityWarningBanner.Visibility = Visibility.Collapsed;
                return;
            }

            IReadOnlyList<AutoCadHostInfo> installedHosts;
            try
            {
                installedHosts = EnvironmentSnapshotCollector.ReadInstalledHosts();
            }
            catch (Exception ex)
            {
                // Не прочитать, какие AutoCAD стоят: и баннер, и строка готовности
                // уходят в скрытие.
                FailureFunnel.Record(ex);
                // Clearing to null matters: PopulateCompatibilityLine treats null as having
                // nothing to report and keeps the summary line hidden.
                _compatibilityVerdicts = null;
                CompatibilityWarningBanner.Visibility = Visibility.Collapsed;
                return;
            }

            _compatibilityVerdicts = AutoCadCompatibilityAdvice.EvaluateAll(
                _product.Compatibility, installedHosts);

            // Баннер — только для «совместимости нет» и «не проверялся».
            var warning = BuildCompatibilityWarningLine(_compatibilityVerdicts);
            if (warning is null)
            {
                CompatibilityWarningBanner.Visibility = Visibility.Collapsed;
                return;
            }

            CompatibilityWarningText.Text = warning;
            CompatibilityWarningBanner.Visibility = Visibility.Visible;
        }

        private static string? BuildCompatibilityWarningLine(
            IReadOnlyList<AutoCadHostCompatibility> verdicts)
        {
            if (verdicts == null || verdicts.Count == 0) return null;

            var notCompatible = verdicts.Where(v => v.Verdict == AutoCadCompatibilityVerdict.NotSupported).ToList();
            var notVerified = verdicts.Where(v => v.Verdict == AutoCadCompatibilityVerdict.Unknown).ToList();

            // NotSupported takes priority: if any host is not supported, the hosts whose verdict is
            // Unknown are left out of the banner text.
            if (notCompatible.Count > 0)
                return Loc.GetString("Product_CompatibilityNotSupportedFmt",
                    string.Join(", ", notCompatible.Select(HostLabel)));

            if (notVerified.Count > 0)
                return Loc.GetString("Product_CompatibilityNotVerifiedFmt",
                    string.Join(", ", notVerified.Select(HostLabel)));

            return null;
        }

        private static string HostLabel(AutoCadHostCompatibility host)
            => !string.IsNullOrWhiteSpace(host.ProductName)
                ? host.ProductName!
                : host.ReleaseCode;

        /// <summary>
        /// Собирает эскизы скриншотов из ссылок карточки.
        /// </summary>
        private void PopulateScreenshots()
        {
            // У сохранённой загрузки серверной выборки скриншотов нет, поэтому
            // список для неё пуст.
            _screenshots = _isStoredCard
                ? Array.Empty<string>()
                : ProductScreenshotLinks.Normalize(_product?.Screenshots);
            ScreenshotsStrip.Children.Clear();
            // Loads registered for the old thumbnails are dropped here, so their late completions
            // fail the CurrentLoad check and leave the new state alone.
            _screenshotLoads.Clear();

            for (int i = 0; i < _screenshots.Count; i++)
            {
                ScreenshotsStrip.Children.Add(CreateScreenshotThumb(_screenshots[i], i));
            }

            ScreenshotsCard.Visibility = _screenshots.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Один эскиз: картинку грузят через кеш и подставляют, когда она
        /// приходит; при отказе показывают надпись о недоступном скриншоте.
        /// Плитка обрезает всё, что выходит за её границы.
        /// </summary>
        private Button CreateScreenshotThumb(string url, int index)
        {
            var image = new Image
            {
                Stretch = Stretch.Uniform,
            };
            var unavailable = CreateScreenshotUnavailableText(11);

            var thumb = new Grid
            {
                Width = 213,
                Height = 120,
                ClipToBounds = true,
            };
            thumb.Children.Add(image);
            thumb.Children.Add(unavailable);

            var button = new Button
            {
                Content = thumb,
                Style = (Style)FindResource("ScreenshotThumbButton"),
                ToolTip = Loc["Product_ScreenshotOpenHint"],
                Tag = index,
            };
            AutomationProperties.SetAutomationId(button, $"User_ProductDetail_ScreenshotThumb_{index}");
            // The counter is 1-based: index 0 of 5 reads as 1 of 5. _screenshots must already be
            // set when this runs, because its Count is read here.
            AutomationProperties.SetName(button, string.Format(Loc["Product_ScreenshotCounterFmt"], index + 1, _screenshots.Count));
            button.Click += ScreenshotThumb_Click;
            // 426 is twice the 213 tile width, so the thumbnail keeps detail on high-DPI screens.
            // It is decoded at reduced size instead of full size.
            LoadScreenshot(image, unavailable, url, decodePixelWidth: 426);
            return button;
        }

        /// <summary>
        /// Надпись о недоступном скриншоте для эскиза и для просмотра во весь экран,
        /// видимая только при отказе загрузки.
        /// </summary>
        private static TextBlock CreateScreenshotUnavailableText(double fontSize)
        {
            var text = new TextBlock
            {
                Text = Loc["Product_ScreenshotUnavailable"],
                FontSize = fontSize,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8),
                Visibility = Visibility.Collapsed,
            };
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            return text;
        }

        /// <summary>
        /// Грузит скриншот в эскиз или в просмотр во весь экран и показывает
        /// надпись, когда картинки нет.
        /// </summary>
        /// <param name="decodePixelWidth">Ширина, до которой картинку уменьшают при декодировании:
        /// 1920 у просмотра во весь экран, 426 у эскиза в карточке.</param>
        private void LoadScreenshot(Image target, UIElement unavailable, string url, int decodePixelWidth)
        {
            target.Source = null;
            unavailable.Visibility = Visibility.Collapsed;
            // Removing the old entry first, then registering the new one, makes the image own only
            // its latest load. An earlier load for the same image then fails the CurrentLoad check
            // in ApplyFinishedLoad.
            _screenshotLoads.Remove(target);
            // A link that is not absolute shows the unavailable text at once, and no load is
            // registered for it.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                unavailable.Visibility = Visibility.Visible;
                return;
            }

            var load = new CachedIconImage(uri, decodePixelWidth, IconDiskCache.Default);
            _screenshotLoads[target] = load;
            load.DownloadCompleted += (_, _) =>
            {
                // Like ApplyFinishedLoad, these handlers check CurrentLoad, so a late event from
                // a replaced load leaves the image and the text alone.
                if (CurrentLoad(target) != load) return;
                target.Source = load.Source;
            };
            load.DownloadFailed += (_, _) =>
            {
                if (CurrentLoad(target) != load) return;
                unavailable.Visibility = Visibility.Visible;
            };
            load.DecodeFailed += (_, _) =>
            {
                // Скачалась, но не разобралась (битый формат, не картинка).
                if (CurrentLoad(target) != load) return;
                unavailable.Visibility = Visibility.Visible;
            };

            // Кеш мог отдать картинку сразу: загрузка кончилась до подписки,
            // и DownloadCompleted уже не придёт.
            if (!load.IsDownloading)
                ApplyFinishedLoad("загрузка кончилась до подписки");

            void ApplyFinishedLoad(string reason)
            {
                // A load that has since been replaced for this image must not overwrite the newer
                // one's result.
                if (CurrentLoad(target) != load) return;
                if (load.Source != null)
                    target.Source = load.Source;
                else
                    unavailable.Visibility = Visibility.Visible;
            }
        }

        private CachedIconImage? CurrentLoad(Image target)
            => _screenshotLoads.TryGetValue(target, out var load) ? load : null;

        // ── Просмотр во весь экран ──────────────────────────────────────────

        private async void ScreenshotThumb_Click(object sender, RoutedEventArgs e)
        {
            // Перед открытием обновляем ссылки, если они могли истечь; если после
            // этого скриншотов не осталось, просмотр не открываем.
            if (sender is not Button { Tag: int index }) return;
            await RefreshScreenshotLinksIfStaleAsync();
            // A refresh can return fewer screenshots or none at all, so the saved thumbnail index
            // may now be out of range.
            if (_screenshots.Count == 0) return;

            // The index is clamped so that a thumbnail beyond the end of a shortened list opens
            // the last screenshot.
            OpenScreenshotViewer(Math.Min(index, _screenshots.Count - 1));
        }

        /// <summary>
        /// Перезапрашивает карточку, если ссылки на скриншоты могли истечь с момента
        /// её загрузки, и пересобирает эскизы. Сохранённая карточка и страница без
        /// клиента каталога не обновляются.
        /// </summary>
        private async Task RefreshScreenshotLinksIfStaleAsync()
        {
            if (_isStoredCard || _catalogClient == null || !_productId.HasValue || _product == null)
                return;

            if (!ProductScreenshotLinks.ShouldRefresh(_productLoadedAtUtc, DateTime.UtcNow))
                return;

            try
            {
                var result = await _catalogClient.GetProductByIdAsync(_productId.Value);
                // _product is checked again because it may have been replaced or cleared while the
                // request was being awaited.
                if (!result.IsSuccess || result.Data == null || _product == null)
                    return;

                // Заменяем список целиком, а не поштучно: так сохраняется порядок,
                // в котором его вернул сервер.
                _product.Screenshots = result.Data.Screenshots;
                // The load time is reset only on success, so a failed attempt is retried on the
                // next click.
                _productLoadedAtUtc = DateTime.UtcNow;
                // The thumbnails are rebuilt against the new links. Each thumbnail's index Tag
                // again matches its position in _screenshots.
                PopulateScreenshots();
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex);
                Log().Warning("LGC-1235: перезапрос ссылок на скриншоты не удался.", ex);
            }
        }

        private void OpenScreenshotViewer(int index)
        {
            _screenshotIndex = index;
            ShowScreenshot();
            ScreenshotViewer.Visibility = Visibility.Visible;
            // Фокус — чтобы Esc и стрелки сразу работали в просмотре; отложен,
            // пока просмотр не станет видимым.
            Dispatcher.InvokeAsync(() => ScreenshotViewer.Focus(), DispatcherPriority.Input);
        }

        private void ShowScreenshot()
        {
            LoadScreenshot(ScreenshotViewerImage, ScreenshotViewerUnavailable, _screenshots[_screenshotIndex],
                decodePixelWidth: ScreenshotViewerDecodeWidth);
            ScreenshotViewerCounter.Text =
                string.Format(Loc["Product_ScreenshotCounterFmt"], _screenshotIndex + 1, _screenshots.Count);

            // Одна картинка: перелистывать некуда, обе кнопки выключены.
            bool several = _screenshots.Count > 1;
            ScreenshotViewerPrev.IsEnabled = several;
            ScreenshotViewerNext.IsEnabled = several;
        }

        private void StepScreenshot(int delta)
        {
            if (_screenshots.Count < 2) return;
            // Adding Count before the modulo keeps the result non-negative. With 5 screenshots,
            // stepping -1 from 0 gives (0 - 1 + 5) % 5 = 4, so it wraps to the last one.
            _screenshotIndex = (_screenshotIndex + delta + _screenshots.Count) % _screenshots.Count;
            ShowScreenshot();
        }

        private void CloseScreenshotViewer()
        {
            ScreenshotViewer.Visibility = Visibility.Collapsed;
            // Clearing the source releases the full-screen bitmap. The load is still registered in
            // _screenshotLoads, though, and a later completion can set the image again.
            ScreenshotViewerImage.Source = null;
        }

        private void ScreenshotViewerPrev_Click(object sender, RoutedEventArgs e) => StepScreenshot(-1);

        private void ScreenshotViewerNext_Click(object sender, RoutedEventArgs e) => StepScreenshot(1);

        private void ScreenshotViewerClose_Click(object sender, RoutedEventArgs e) => CloseScreenshotViewer();

        private void ScreenshotViewer_BackdropClick(object sender, MouseButtonEventArgs e) => CloseScreenshotViewer();

        // Клики по панели просмотра помечаем обработанными: иначе они поднимаются
        // до фона и закрывают просмотр.
        private void ScreenshotViewer_PanelClick(object sender, MouseButtonEventArgs e) => e.Handled = true;

        private void ScreenshotViewer_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    CloseScreenshotViewer();
                    e.Handled = true;
                    break;
                case Key.Left:
                    StepScreenshot(-1);
                    e.Handled = true;
                    break;
                case Key.Right:
                    StepScreenshot(1);
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Строка о пробном периоде: видна, только если у продукта есть пробный
        /// период и его можно начать.
        /// </summary>
        private void SetTrialAvailabilityLine()
        {
            if (_product == null) return;
            // A missing status counts as not startable, so the trial line stays hidden until the
            // status says a trial can be started.
            if (_product.HasTrial && (_productStatus?.CanStartTrial ?? false))
            {
                TrialInfoText.Text = string.Format(Loc["Product_DostupenProbnyyPeriodDneyFmt"], _product.TrialDays);
                TrialInfoText.Visibility = Visibility.Visible;
                return;
            }
            TrialInfoText.Visibility = Visibility.Collapsed;
        }
    }
}
