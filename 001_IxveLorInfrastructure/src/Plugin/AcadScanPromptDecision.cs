using System;
using System.Collections.Generic;

namespace IxveLor.Infrastructure.Plugin
{
    /// <summary>О чём спрашивать пользователя про сканирование %ProgramData%.</summary>
    public enum AcadScanPromptKind
    {
        /// <summary>Спрашивать не о чем.</summary>
        None,

        /// <summary>Выбора ещё нет: спросить, включить ли сканирование.</summary>
        FirstTime,

        /// <summary>Выбор сделан раньше, а появилась версия AutoCAD, о которой не спрашивали.</summary>
        NewVersion,
    }

    /// <summary>Что сделать с решением при запуске: спросить сразу или уведомить в трее.</summary>
    public enum AcadScanStartupAction
    {
        None,
        AskNow,
        Notify,
    }

    /// <summary>Почему продукт AutoCAD не удалось подготовить к сканированию.</summary>
    public enum VerticalBlockReason
    {
        TemplatesDiffer,
        NoTemplate,
        WriteFailed,
    }

    /// <summary>Решение о вопросе: вид, версии, о которых он, и почему промолчали.</summary>
    public sealed class AcadScanPromptDecision
    {
        public AcadScanPromptKind Kind { get; init; }

        /// <summary>Версии AutoCAD (серии), о которых вопрос.</summary>
        public IReadOnlyList<string> Series { get; init; } = Array.Empty<string>();

        /// <summary>Версии без настройки сканирования.</summary>
        public IReadOnlyList<string> GapSeries { get; init; } = Array.Empty<string>();

        /// <summary>Отображаемые имена продуктов без своего раздела настройки.</summary>
        public IReadOnlyList<string> UncoveredNames { get; init; } = Array.Empty<string>();

        /// <summary>Почему не спрашиваем (для журнала); пусто, когда вопрос есть.</summary>
        public string Silence { get; init; } = string.Empty;

        public static AcadScanPromptDecision Quiet(string reason) =>
            new() { Kind = AcadScanPromptKind.None, Silence = reason ?? string.Empty };
    }
}
