/*
 * Uploads per-day command usage counts from local files to a remote API in batches, then prunes
 * old local files and sent-state entries. RunCycleAsync needs an authorized session, moves unowned
 * "u-none" reports to the current user, then calls SaveClosedDaysAsync and Cleanup in that order.
 * SaveClosedDaysAsync keeps closed days from the last 35 days, skips groups whose sum hash matches
 * the recorded sent hash, and gives each remaining group a report id and revision.
 * SendPendingBatchesAsync then splits those groups by count and estimated size and sends each
 * batch through SendBatchAsync. The backoffStep and nextAttemptUtc fields carry over between
 * calls: a failed or deferred send pushes nextAttemptUtc forward, and later sends return early
 * until that time passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.CloudSettings;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.Telemetry
{
    /// <summary>Пакетная отправка счётчиков использования команд в облако.</summary>
    public sealed class UsageUploadService
    {
        /// <summary>Максимум групп в одном запросе.</summary>
        private const int MaxBatchGroups = 100;

        /// <summary>Максимум имён команд в одной группе отчёта.</summary>
        private const int MaxCommandsPerGroup = 500;

        /// <summary>Потолок значения счётчика одной команды.</summary>
        private const long MaxCommandValue = 1000000L;

        /// <summary>Предохранитель веса одного пакета в байтах (200 КБ).</summary>
        private const long MaxBatchBytes = 200 * 1024L;

        /// <summary>Базовая задержка по 429: 300, 600, 1200, … до 6 часов.</summary>
        private const int BaseDelayMs = 300 * 1000;
        /// <summary>Потолок задержки по 429 — 6 часов.</summary>
        private const int MaxDelayMs = 6 * 60 * 60 * 1000;

        private const string UsageDirectoryName = "usage";

        private readonly CommandUsageApiClient api;
        private readonly ILogger logger;
        /// <summary>
        /// Exponent for the delay computed in ComputeBackoff; it goes up by one on each backoff and
        /// returns to 0 after any successful batch response.
        /// </summary>
        private int backoffStep;
        /// <summary>
        /// DateTime.MinValue means there is no wait, because every UtcNow comparison against it
        /// passes.
        /// </summary>
        private DateTime nextAttemptUtc = DateTime.MinValue;

        public UsageUploadService(CommandUsageApiClient apiClient, ILogger logger = null)
        {
            this.api = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            // When no logger is passed, one is created from the default factory, so logger is
            // never null in the methods below.
            this.logger = logger ?? LoggerFactory.Default.CreateLogger(nameof(UsageUploadService));
        }

        /// <summary>Цикл: отправка отчётов за закрытые дни и очистка локальных файлов.</summary>
        public async Task RunCycleAsync()
        {
            CloudSettingsStore.SessionWire session = CloudSettingsStore.ReadSession();
            // Without an authorized session nothing is sent or cleaned up, because the user id is
            // needed to name the report slots.
            if (session == null || session.State != CloudIdentityConstants.SessionStateAuthorized)
                return;

            List<string> slots = UsageFiles.ReportSlots(session.UserId);

            // Отчёты без пользователя переходят к текущему пользователю.
            if (slots.Contains("u-none", StringComparer.Ordinal) && UsageFiles.CollectGroups(new[] { "u-none" }).Count > 0)
            {
                // Slots are read again after claiming, since moving the unowned files can change
                // which slots exist.
                UsageFiles.ClaimNone(session.UserId);
                slots = UsageFiles.ReportSlots(session.UserId);
            }

            // Sending runs before Cleanup, so Cleanup reads the sent state that this cycle's sends
            // wrote and can delete files that were sent long enough ago.
            await SaveClosedDaysAsync(session.UserId, slots).ConfigureAwait(false);
            Cleanup();
        }

        /// <summary>Отправка новых или изменённых отчётов за закрытые дни последних 35 дней.</summary>
        internal async Task SaveClosedDaysAsync(Guid userId, IReadOnlyList<string> slots)
        {
            // Backoff gate: while a 429 delay or a day-closed deferral is pending, the whole send
            // step is skipped.
            if (DateTime.UtcNow < nextAttemptUtc)
                return;

            // The window uses the local date; if today is day D, groups from D-35 through D-1
            // qualify, and D itself is still open.
            DateTime today = DateTime.Now.Date;
            string cutoff = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string oldestSent = today.AddDays(-35).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            // Unowned files in the send window are taken over by this user's slot, which is named
            // "u-" plus the user id without hyphens.
            if (slots.Contains("u-none", StringComparer.Ordinal))
                UsageFiles.AdoptNoneFiles("u-" + userId.ToString("N"), oldestSent, cutoff);

            // Only closed days are sent: strictly before today and no older than 35 days. The
            // yyyy-MM-dd form makes ordinal string comparison match date order.
            List<UsageGroup> groups = UsageFiles.CollectGroups(slots)
                .Where(g => string.CompareOrdinal(g.Day, cutoff) < 0)
                .Where(g => string.CompareOrdinal(g.Day, oldestSent) >= 0)
                .ToList();
            if (groups.Count == 0)
                return;

            // The sent state decides which groups are new, changed or already sent, and it is the
            // same dictionary that gets updated and written back after each batch.
            Dictionary<string, UsageSentEntry> state = UsageFiles.ReadSentState();

            List<(UsageGroup Group, Guid ReportId, int Revision)> pending =
                new List<(UsageGroup, Guid, int)>();
            foreach (UsageGroup group in groups)
            {
                string stateKey = UsageFiles.SentKey(group.Slot, group.ProductKey, group.ProductVersion, group.Day);
                bool found = state.TryGetValue(stateKey, out UsageSentEntry entry);
                // A matching hash means this exact data was already accepted, so sending it again
                // would only repeat the report.
                if (found && string.Equals(entry.SentHash, group.SumHash, StringComparison.Ordinal))
                    continue; // отправленная ревизия, данных не меняли — всухую

                // A group sent before keeps its report id and moves up one revision (revision 2
                // becomes 3); a new group gets a fresh id and revision 1.
                pending.Add((group,
                             found ? entry.ReportId : Guid.NewGuid(),
                             (found ? entry.Revision : 0) + 1));
            }

            if (pending.Count == 0)
                return;

            await SendPendingBatchesAsync(pending, state).ConfigureAwait(false);
        }

        /// <summary>Разбивает отчёты на пакеты по числу групп и весу и отправляет их по очереди.</summary>
        private async Task SendPendingBatchesAsync(
            List<(UsageGroup Group, Guid ReportId, int Revision)> pending,
            Dictionary<string, UsageSentEntry> state)
        {
            List<(UsageGroup, Guid, int)> batch = new List<(UsageGroup, Guid, int)>();
            long batchBytes = 0;
            // Each report's size is estimated from its capped DTO, so the size check uses the same
            // command set that will be sent.
            for (int i = 0; i < pending.Count; i++)
            {
                var item = pending[i];
                CommandUsageApiClient.CommandUsageReportDto report = MapToDto(item);
                long reportBytes = ApproximateBytes(report);

                // The batch is sent before the current item is added once it holds 100 groups or
                // would pass 200 KB. A single oversized report still goes alone, because an empty
                // batch is never sent.
                if (batch.Count > 0 && (batch.Count >= MaxBatchGroups || batchBytes + reportBytes > MaxBatchBytes))
                {
                    await SendBatchAsync(batch, state).ConfigureAwait(false);
                    // After SendBatchAsync sets a backoff or a day-closed deferral, the remaining
                    // items are left for a later cycle instead of being sent.
                    if (DateTime.UtcNow < nextAttemptUtc)
                        return;
                    batch.Clear();
                    batchBytes = 0;
                }
                batch.Add(item);
                batchBytes += reportBytes;
            }
            // The last partial batch is sent here; it may hold anywhere from one item up to the
            // limits.
            if (batch.Count > 0)
                await SendBatchAsync(batch, state).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the wire DTO from a pending item; it is built again for every send, so the capped
        /// commands are computed each time.
        /// </summary>
        private CommandUsageApiClient.CommandUsageReportDto MapToDto((UsageGroup Group, Guid ReportId, int Revision) item)
        {
            return new CommandUsageApiClient.CommandUsageReportDto
            {
                ReportId = item.ReportId,
                Revision = item.Revision,
                ProductKey = item.Group.ProductKey,
                ProductVersion = item.Group.ProductVersion,
                Day = item.Group.Day,
                SdkVersion = item.Group.SdkVersion,
                Commands = CapCommands(item.Group.Counts)
            };
        }

        /// <summary>Оставляет не больше MaxCommandsPerGroup имён (старшие по счётчику) и ограничивает значения MaxCommandValue.</summary>
        private Dictionary<string, long> CapCommands(Dictionary<string, long> commands)
        {
            Dictionary<string, long> result;
            // Up to 500 names are copied unchanged, using an ordinal comparer to match the key
            // ordering used elsewhere.
            if (commands.Count <= MaxCommandsPerGroup)
            {
                result = new Dictionary<string, long>(commands, StringComparer.Ordinal);
            }
            else
            {
                // With 620 names, 120 are dropped and the warning reports 120.
                int removed = commands.Count - MaxCommandsPerGroup;
                logger.Warning(
                    $"Группа отчёта использования содержит {removed} имён сверх лимита {MaxCommandsPerGroup}: " +
                    $"отправляются старшие по счётчику, остальные отброшены.");
                // The highest counts are kept, and ties are broken by ordinal name, so the same
                // input always keeps the same 500 names.
                result = commands
                    .OrderByDescending(kv => kv.Value)
                    .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                    .Take(MaxCommandsPerGroup)
                    .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
            }
            // Keys are collected into a list first because assigning to a dictionary while
            // enumerating its Keys throws.
            var overflow = result.Keys
                .Where(key => result[key] > MaxCommandValue)
                .ToList();
            foreach (string key in overflow)
                result[key] = MaxCommandValue;
            return result;
        }

        /// <summary>Оценка веса DTO без сериализации: накладные расходы + ключ-имя и счётчик на команду.</summary>
        private static long ApproximateBytes(CommandUsageApiClient.CommandUsageReportDto report)
        {
            // Three commands with 10-character names give 160 + 3 × (10 + 14) = 232 estimated
            // bytes.
            long total = 160; // конверт, продукт, версия, даты, ключ-статус
            foreach (var kv in report.Commands)
                total += kv.Key.Length + 14;
            return total;
        }

        private async Task SendBatchAsync(
            List<(UsageGroup Group, Guid ReportId, int Revision)> batch,
            Dictionary<string, UsageSentEntry> state)
        {
            var request = new CommandUsageApiClient.CommandUsageBatchRequestDto
            {
                ClientSentAtUtc = DateTime.UtcNow,
                Reports = batch.Select(MapToDto).ToList()
            };

            ApiResponse<CommandUsageApiClient.CommandUsageBatchResponseDto> response =
                await api.SubmitAsync(request).ConfigureAwait(false);

            // A missing response body counts as failure too. Status 400 falls back to sending
            // reports one at a time, and any other failure sets a backoff delay.
            if (!response.IsSuccess || response.Data == null)
            {
                // 400 = пакет отвергнут целиком: повторная отправка по одному отчёту.
                if (response.StatusCode == 400)
                    await SendIndividuallyAsync(batch, state).ConfigureAwait(false);
                else
                    ApplyBackoff(response);
                return;
            }

            // A successful response clears the backoff, so the next failure starts again from the
            // 300-second base delay.
            backoffStep = 0;
            nextAttemptUtc = DateTime.MinValue;

            // Отчёт отклонён как закрытый день — повтор на следующие сутки UTC.
            if (Apply(batch, response.Data.Results, state))
            {
                // The day-closed retry waits until five minutes past the next UTC midnight; this
                // overrides the reset just above, so the remaining batches of the same cycle are
                // not sent and the next cycle returns early at the nextAttemptUtc check.
                nextAttemptUtc = DateTime.UtcNow.Date.AddDays(1).AddMinutes(5);
            }

            // State is written after each batch, so reports accepted in earlier batches stay
            // recorded even if a later batch stops the cycle.
            UsageFiles.WriteSentState(state);
        }

        /// <summary>Поштучная отправка отчётов пакета, отвергнутого целиком.</summary>
        private async Task SendIndividuallyAsync(
            List<(UsageGroup Group, Guid ReportId, int Revision)> batch,
            Dictionary<string, UsageSentEntry> state)
        {
            // Counts successful responses, not accepted reports, since Apply may still reject an
            // individual report.
            int accepted = 0;
            foreach (var item in batch)
            {
                var request = new CommandUsageApiClient.CommandUsageBatchRequestDto
                {
                    ClientSentAtUtc = DateTime.UtcNow,
                    Reports = new List<CommandUsageApiClient.CommandUsageReportDto> { MapToDto(item) }
                };

                ApiResponse<CommandUsageApiClient.CommandUsageBatchResponseDto> response =
                    await api.SubmitAsync(request).ConfigureAwait(false);

                if (response.IsSuccess && response.Data != null)
                {
                    accepted++;
                    // Each single-item response is applied right away; any day-closed deferral
                    // returned here is not used.
                    Apply(new List<(UsageGroup, Guid, int)> { item }, response.Data.Results, state);
                }
            }

            UsageFiles.WriteSentState(state);

            // When no single send succeeded, a backoff without a server hint is set, starting at
            // 300 seconds for step 0.
            if (accepted == 0)
            {
                nextAttemptUtc = DateTime.UtcNow.AddMilliseconds(ComputeBackoff(backoffStep, 0));
                backoffStep++;
            }
        }

        /// <summary>Переносит hash отправки в локальное состояние для всех принятых по сроку панелью отчётов.</summary>
        private bool Apply(List<(UsageGroup Group, Guid ReportId, int Revision)> batch,
            List<CommandUsageApiClient.CommandUsageResultDto> results,
            Dictionary<string, UsageSentEntry> state)
        {
            // One timestamp is shared by every entry recorded in this response, and Cleanup later
            // measures the 7-day and 40-day ages from it.
            DateTime now = DateTime.UtcNow;
            bool deferred = false;
            foreach (var item in batch)
            {
                CommandUsageApiClient.CommandUsageResultDto result =
                    results.FirstOrDefault(r => r.ReportId == item.ReportId);
                // A report with no matching result is left unrecorded, so its group counts as
                // pending again next cycle.
                if (result == null)
                    continue;

                string key = UsageFiles.SentKey(item.Group.Slot, item.Group.ProductKey,
                                                item.Group.ProductVersion, item.Group.Day);
                string status = result.Status ?? string.Empty;
                // Only these two statuses record the sent hash; any other status leaves the state
                // unchanged, so the report is retried.
                if (string.Equals(status, "accepted_new", StringComparison.Ordinal) ||
                    string.Equals(status, "deduplicated_applied", StringComparison.Ordinal))
                {
                    state[key] = new UsageSentEntry
                    {
                        ReportId = item.ReportId,
                        Revision = item.Revision,
                        SentHash = item.Group.SumHash,
                        SentAtUtc = now
                    };
                }
                else if (string.Equals(status, "rejected", StringComparison.Ordinal))
                {
                    if (string.Equals(result.Code, CommandUsageApiClient.CodeDayClosed, StringComparison.Ordinal))
                    {
                        // A day-closed rejection keeps the files and state unchanged and only
                        // tells the caller to defer.
                        deferred = true;
                    }
                    else
                    {
                        logger.Warning($"Отчёт использования {result.Code ?? "?"} навсегда: {item.Group.ProductKey}, день {item.Group.Day}.");
                        // Any other rejection is final: the group's files are deleted so
                        // CollectGroups never offers them again.
                        UsageFiles.DeleteGroupFiles(item.Group);
                    }
                }
            }

            return deferred;
        }

        private void ApplyBackoff(ApiResponse<CommandUsageApiClient.CommandUsageBatchResponseDto> response)
        {
            int serverSeconds = 0;
            if (response.RetryAfter != null)
            {
                // Retry-After is rounded up to whole seconds with a minimum of 1, so 0.3 s becomes
                // 1 s and 1.2 s becomes 2 s.
                serverSeconds = Math.Max(1, (int)Math.Ceiling(response.RetryAfter.Value.TotalSeconds));
            }

            int delayMs = ComputeBackoff(backoffStep, serverSeconds);
            // The step still goes up when the server gave a delay, so a later backoff without
            // Retry-After uses a longer base delay.
            backoffStep++;
            nextAttemptUtc = DateTime.UtcNow.AddMilliseconds(delayMs);
            logger.Debug($"Пакетная отправка отклонена: {response.ErrorCode ?? response.StatusCode.ToString()}, пауза {delayMs / 1000} с.");
        }

        /// <summary>Задержка пакетного бэкоффа по 429: Retry-After или 300·2^k с, потолок 6 часов.</summary>
        private static int ComputeBackoff(int step, int serverSeconds)
        {
            if (serverSeconds > 0)
            {
                // A server-supplied delay replaces the exponential one but is still capped at 6
                // hours.
                return Math.Min(serverSeconds * 1000, MaxDelayMs);
            }

            // Step 0 gives 300 s and step 6 gives 19,200 s; at step 7, 38,400 s is capped to
            // 21,600 s. Clamping the exponent at 7 keeps 300,000 × 128 within int range.
            int delay = BaseDelayMs * (int)Math.Pow(2, Math.Min(step, 7));
            return Math.Min(delay, MaxDelayMs);
        }

        // --- Очистка ----------------------------------------------------------

        internal void Cleanup()
        {
            DateTime nowUtc = DateTime.UtcNow;
            var state = UsageFiles.ReadSentState();
            // The age cutoff uses the local date, like the send window, so a day stays on disk
            // exactly as long as it can still be sent.
            DateTime today = DateTime.Now.Date;

            // Удаляются файлы за дни старше 35 дней и отправленные более 7 дней назад.
            string oldestAllowed = today.AddDays(-35).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string usageRoot = UsageFiles.UsageRoot;
            // Directory names are collected first, and each one is checked again before use
            // because it may disappear while this loop runs.
            var keyDirs = new List<string>();
            if (Directory.Exists(usageRoot))
                foreach (string dir in Directory.GetDirectories(usageRoot))
                    keyDirs.Add(Path.GetFileName(dir));

            foreach (string keyDir in keyDirs)
            {
                string dir = Path.Combine(UsageFiles.UsageRoot, keyDir);
                if (!Directory.Exists(dir)) continue;
                // The slot comes from the key directory name so that SentKey matches the keys
                // written by Apply.
                string slot = UsageFiles.KeySlotOf(keyDir);
                string[] slotDirs;
                // An unreadable directory is skipped and left for a later cycle instead of
                // stopping the cleanup.
                try { slotDirs = Directory.GetDirectories(dir); } catch (Exception) { continue; }
                foreach (string slotDir in slotDirs)
                {
                    string[] files;
                    try { files = Directory.GetFiles(slotDir, "*.json"); } catch (Exception) { continue; }
                    foreach (string filePath in files)
                    {
                        UsageFileRecord record = UsageFiles.ReadRecord(filePath);
                        if (record == null) continue;
                        // Files for days older than 35 days are deleted whether or not they were
                        // ever sent, because they can no longer be sent.
                        if (string.CompareOrdinal(record.Day, oldestAllowed) < 0)
                        {
                            UsageFiles.DeleteFile(filePath);
                            continue;
                        }
                        // Inside the window, a file is deleted only if its group was recorded as
                        // sent at least 7 days ago; unsent groups are kept.
                        if (state.TryGetValue(
                                UsageFiles.SentKey(slot, record.ProductKey, record.ProductVersion, record.Day),
                                out UsageSentEntry sent) && nowUtc - sent.SentAtUtc >= TimeSpan.FromDays(7))
                        {
                            UsageFiles.DeleteFile(filePath);
                        }
                    }
                }
            }

            // Состояния, отправленные более 40 дней назад.
            var stale = state.Where(kv => nowUtc - kv.Value.SentAtUtc >= TimeSpan.FromDays(40))
                             .Select(kv => kv.Key).ToList();
            foreach (string key in stale)
                state.Remove(key);
            // State is written only when something was removed.
            if (stale.Count > 0)
                UsageFiles.WriteSentState(state);
        }
    }
}
