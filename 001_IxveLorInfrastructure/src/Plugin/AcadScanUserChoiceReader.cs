using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace IxveLor.Infrastructure.Plugin
{
    /// <summary>Выбор пользователя о сканировании, записанный скриптом <see cref="AcadScanWriter.ScriptFileName"/>.</summary>
    public enum AcadScanUserChoice
    {
        /// <summary>Выбор не записан (не спрашивали или окно закрыли).</summary>
        NotRecorded,

        /// <summary>Пользователь включил сканирование (<c>-Apply … -Acknowledged 1</c>).</summary>
        EnabledByUser,

        /// <summary>Пользователь отказался (<c>-Disable</c> или <c>-RememberRefusalOnly</c>).</summary>
        DisabledByUser,
    }

    /// <summary>
    /// Читает записанный выбор: PERMACHINE-раздел <c>HKLM\SOFTWARE\IxveLor\AcadProgramDataScan</c>,
    /// значения <c>UserChoice</c> (имя <see cref="AcadScanUserChoice"/>) и <c>RefusedSeries</c>
    /// (версии отказа, списком или через запятую). Нечитаемое или отсутствующее — «не записано».
    /// </summary>
    public static class AcadScanUserChoiceReader
    {
        public const string KeyPath = @"SOFTWARE\IxveLor\AcadProgramDataScan";
        public const string ChoiceValueName = "UserChoice";
        public const string RefusedSeriesValueName = "RefusedSeries";

        public sealed class Reading
        {
            public Reading(AcadScanUserChoice choice, IReadOnlyList<string> refusedSeries)
            {
                Choice = choice;
                RefusedSeries = refusedSeries ?? Array.Empty<string>();
            }

            public AcadScanUserChoice Choice { get; }

            /// <summary>Версии AutoCAD (например <c>R25</c>), по которым записан отказ.</summary>
            public IReadOnlyList<string> RefusedSeries { get; }
        }

        public static Reading Read()
        {
            if (!OperatingSystem.IsWindows())
                return new Reading(AcadScanUserChoice.NotRecorded, Array.Empty<string>());
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(KeyPath);
                if (key is null)
                    return new Reading(AcadScanUserChoice.NotRecorded, Array.Empty<string>());
                return Parse(key.GetValue(ChoiceValueName), key.GetValue(RefusedSeriesValueName));
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                return new Reading(AcadScanUserChoice.NotRecorded, Array.Empty<string>());
            }
        }

        /// <summary>Разбор записанных значений; имя выбора без учёта регистра.</summary>
        public static Reading Parse(object? choiceValue, object? refusedSeriesValue)
        {
            var choice = choiceValue is string text
                         && Enum.TryParse(text.Trim(), ignoreCase: true, out AcadScanUserChoice parsed)
                         && Enum.IsDefined(typeof(AcadScanUserChoice), parsed)
                         && !int.TryParse(text, out _)
                ? parsed
                : AcadScanUserChoice.NotRecorded;

            var items = refusedSeriesValue switch
            {
                string[] many => many,
                string one => one.Split(new[] { ',', ';' }),
                _ => Array.Empty<string>(),
            };
            var series = new List<string>();
            foreach (var item in items)
            {
                var name = item.Trim();
                if (name.Length > 0 && !series.Exists(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase)))
                    series.Add(name);
            }

            return new Reading(choice, series);
        }
    }
}
