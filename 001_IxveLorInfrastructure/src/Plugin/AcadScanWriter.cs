using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace IxveLor.Infrastructure.Plugin
{
    /// <summary>
    /// Записывает PERMACHINE-настройку сканирования AutoCAD только по прямому действию пользователя.
    /// Запись делает скрипт, запущенный с повышением прав; здесь — его запуск и проверка результата.
    /// </summary>
    public static class AcadScanWriter
    {
        public const string ScriptFileName = "Set-AcadProgramDataScan.ps1";

        /// <summary>
        /// Строка запуска скрипта. Включение — только обещанный набор (<c>-Apply -DefaultSeriesPolicy
        /// -Acknowledged 1</c>); выключение — только <c>-Disable</c>.
        /// </summary>
        public static string BuildArguments(string scriptPath, bool enable)
        {
            if (scriptPath is null) throw new ArgumentNullException(nameof(scriptPath));

            var action = enable
                ? "-Apply -DefaultSeriesPolicy -Acknowledged 1"
                : "-Disable";

            // The path is quoted so a base directory with spaces stays one -File argument.
            // -NoProfile keeps user profile scripts from running in the elevated session.
            return $"-NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\" {action}";
        }

        /// <summary>
        /// Exit codes 1 and 3 both mean the script was called wrongly. Code 2 means there was
        /// nothing to write. Any other nonzero code, such as 4, means nothing was written.
        /// </summary>
        public static AcadScanWriteOutcome InterpretExitCode(int exitCode, bool enable) => exitCode switch
        {
            0 => enable ? AcadScanWriteOutcome.Applied : AcadScanWriteOutcome.Disabled,
            1 => AcadScanWriteOutcome.BadInvocation,
            2 => AcadScanWriteOutcome.NothingToWrite,
            3 => AcadScanWriteOutcome.BadInvocation,
            // 4 (записать не удалось) и всё прочее — не записано
            _ => AcadScanWriteOutcome.Failed,
        };

        /// <summary>
        /// Строка запуска для отказа по названным версиям: <c>-RememberRefusalOnly -Series …</c>. Отдельное
        /// действие, а не <c>-Apply</c>.
        /// </summary>
        public static string BuildRefusalArguments(string scriptPath, IReadOnlyList<string> series)
        {
            if (scriptPath is null) throw new ArgumentNullException(nameof(scriptPath));
            if (series is null) throw new ArgumentNullException(nameof(series));
            // An empty list would reach the script as a refusal of everything, so it is rejected
            // here instead of being passed on.
            if (series.Count == 0)
                // Пустой список в скрипте означает отказ вообще — а этот путь отвечает не одному.
                throw new ArgumentException(
                    "Отказ пишется по названным версиям. Пустой список означал бы «отказ вообще», а это другое действие с другими последствиями.",
                    nameof(series));

            foreach (var item in series)
            {
                // Запятая в имени разъедется при разборе списка в скрипте, и записанный отказ будет не тем,
                // что осматривали. Отсечка на входе, не надежда на то, что имена такими не бывают.
                if (string.IsNullOrWhiteSpace(item) || item.IndexOf(',') >= 0 || item.IndexOf(';') >= 0 || item.IndexOf(' ') >= 0)
                    throw new ArgumentException(
                        "Имя версии не может быть пустым и не может содержать запятую, точку с запятой или пробел: это разделители списка, и такое имя разъедется.",
                        nameof(series));
            }

            // Versions are joined with commas and no spaces, e.g. ["R24","R25"] gives "-Series
            // R24,R25". That is why commas, semicolons and spaces are rejected above.
            return $"-NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\" " +
                   $"-RememberRefusalOnly -Series {string.Join(",", series)}";
        }

        /// <summary>
        /// Записан ли отказ по каждой из названных версий.
        /// </summary>
        private static AcadScanWriteOutcome VerifySeriesRefusalWasRecorded(
            AcadScanWriteOutcome outcome, IReadOnlyList<string> series)
        {
            // Only a successful exit is checked against the recorded choice. BadInvocation,
            // NothingToWrite, Failed and similar outcomes pass through unchanged.
            if (outcome != AcadScanWriteOutcome.Applied && outcome != AcadScanWriteOutcome.Disabled)
                return outcome;

            var recorded = AcadScanUserChoiceReader.Read().RefusedSeries;
            foreach (var s in series)
            {
                var found = false;
                foreach (var r in recorded)
                {
                    // Names are compared case-insensitively, so a requested "r24" matches a
                    // recorded "R24".
                    if (string.Equals(s, r, StringComparison.OrdinalIgnoreCase)) { found = true; break; }
                }
                // One missing version fails the whole request, even if the others were recorded.
                if (!found)
                    return AcadScanWriteOutcome.RefusalNotRecorded;
            }

            // Success is reported as Disabled whatever the exit code mapped to. A refusal means
            // the setting is off for those versions.
            return AcadScanWriteOutcome.Disabled;
        }

        /// <summary>
        /// Код <c>Disabled</c> означает «выключено». Для отказа это означает больше: записан отказ, то есть
        /// значение именно <c>DisabledByUser</c>. Проверяется прямо — чтением записанного выбора — а не по
        /// коду возврата скрипта.
        /// </summary>
        private static AcadScanWriteOutcome VerifyRefusalWasRecorded(AcadScanWriteOutcome outcome)
        {
            if (outcome != AcadScanWriteOutcome.Disabled)
                return outcome;

            return AcadScanUserChoiceReader.Read().Choice == AcadScanUserChoice.DisabledByUser
                ? AcadScanWriteOutcome.Disabled
                : AcadScanWriteOutcome.RefusalNotRecorded;
        }

        /// <summary>
        /// Путь к скрипту рядом с работающей сборкой, если он есть.
        /// </summary>
        public static string? FindScript()
        {
            try
            {
                var path = Path.Combine(AppContext.BaseDirectory, ScriptFileName);
                // File.Exists returns false on access errors too, so an unreadable script also
                // counts as missing.
                return File.Exists(path) ? path : null;
            }
            catch (Exception)
            {
                // Путь не удалось получить — считаем, что скрипт не найден.
                return null;
            }
        }

        /// <summary>
        /// Запускает скрипт с повышением прав (UAC). Отказ от повышения и любая ошибка запуска дают
        /// отдельный исход, а не бросок наружу.
        /// </summary>
        public static async Task<AcadScanWriteOutcome> RunAsync(bool enable, CancellationToken ct = default)
        {
            var script = FindScript();
            if (script is null)
                return AcadScanWriteOutcome.ScriptMissing;

            // Passing !enable turns on the read-back for the disable path. Exit code 0 counts as
            // Disabled only if the recorded choice is DisabledByUser.
            var outcome = await RunScriptAsync(BuildArguments(script, enable), !enable, ct).ConfigureAwait(false);

            // Выключение сканирования — снять и наши записи автозагрузки AutoCAD.
            if (!enable && outcome == AcadScanWriteOutcome.Disabled)
            {
                // Only reached after the read-back confirmed DisabledByUser. Removal errors are
                // logged inside the helper and never change the returned outcome.
                ForgetOurAutoloadRecords();
            }

            return outcome;
        }

        /// <summary>
        /// Снимает записи автозагрузки AutoCAD наших бандлов по списку из файла состояния.
        /// Ошибка снятия только пишется в журнал.
        /// </summary>
        private static void ForgetOurAutoloadRecords()
        {
            var log = IxveLor.Infrastructure.Logging.LoggerFactory.Default
                .CreateLogger(nameof(AcadScanWriter));
            try
            {
                var removals = AutoCadAutoloadRecords.RemoveRecordsOfOurBundles(
                    IxveLor.Infrastructure.Installation.OwnBundleFolders.FromStateFile(
                        IxveLor.Infrastructure.Installation.InstalledProductsStateService.DefaultStatePath,
                        log.Info),
                    log.Info);
                log.Info(
                    $"LGC-1245: после выключения снято записей автозагрузки наших бандлов: " +
                    $"{System.Linq.Enumerable.Count(removals, r => r.Removed)} из {removals.Count}");
            }
            catch (Exception ex)
            {
                log.Warning("LGC-1245: записи автозагрузки наших бандлов не сняты: " + ex.GetType().Name +
                            ": " + ex.Message);
            }
        }

        /// <summary>
        /// Записывает отказ <c>DisabledByUser</c> по названным версиям (<c>-RememberRefusalOnly -Series</c>).
        /// Отдельное действие.
        /// </summary>
        public static Task<AcadScanWriteOutcome> RememberRefusalAsync(IReadOnlyList<string> series, CancellationToken ct = default)
        {
            if (series is null) throw new ArgumentNullException(nameof(series));

            var script = FindScript();
            if (script is null)
                return Task.FromResult(AcadScanWriteOutcome.ScriptMissing);

            // Passing the list selects the per-version check in RunScriptAsync, which replaces the
            // single-choice read-back.
            return RunScriptAsync(BuildRefusalArguments(script, series), verifyRefusal: false, ct, series);
        }

        private static async Task<AcadScanWriteOutcome> RunScriptAsync(
            string arguments, bool verifyRefusal, CancellationToken ct, IReadOnlyList<string>? refusedSeries = null)
        {
            // UseShellExecute must stay true for the runas verb to request elevation. Because of
            // that, output cannot be redirected, so the exit code is the only result from the
            // script.
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas",
            };

            // process создаётся внутри блока ниже и освобождается в finally.
            Process? process = null;
            try
            {
                // With the runas verb, declining the UAC prompt makes Start throw Win32Exception
                // 1223. The filtered catch turns that into ElevationRefused.
                process = Process.Start(startInfo);
                if (process is null)
                    return AcadScanWriteOutcome.Failed;

                // Cancellation throws here and ends up as Failed in the general catch. The
                // elevated process is not stopped by this.
                await process.WaitForExitAsync(ct).ConfigureAwait(false);
                // Для отказа disabled-путь — тоже с проверкой конечного состояния, а не
                // только кода возврата скрипта.
                var outcome = InterpretExitCode(process.ExitCode,
                    enable: refusedSeries is null && !verifyRefusal);
                // Отказ по названным версиям — отдельная проверка: записанный отказ обязан стоять по КАЖДОЙ из них.
                if (refusedSeries is not null)
                    return VerifySeriesRefusalWasRecorded(outcome, refusedSeries);
                return verifyRefusal ? VerifyRefusalWasRecorded(outcome) : outcome;
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // ERROR_CANCELLED: UAC-диалог отменили — штатный исход, не ошибка.
                return AcadScanWriteOutcome.ElevationRefused;
            }
            catch (Exception)
            {
                return AcadScanWriteOutcome.Failed;
            }
            finally
            {
                process?.Dispose();
            }
        }
    }

}
