using System;
using System.Collections.Generic;
using System.Text.Json;

namespace IxveLor.Infrastructure.Configuration;

/// <summary>
/// Что миграция сделала с файлом настроек: какие поля изменила и какие оставила.
/// </summary>
/// <param name="Changed">Поля, которые исправлены.</param>
/// <param name="Kept">
/// Поля, которые перечислены, но НЕ вернулись к построенному в код значению,
/// потому что пользователь изменил их осознанно.
/// </param>
/// <remarks>
/// Возвращает результат, а не логирует сам: записать итог — дело вызывающего.
/// </remarks>
public record ConfigurationMigrationResult(
    IReadOnlyList<string> Changed,
    IReadOnlyList<string> Kept)
{
    public bool AnythingChanged => Changed.Count > 0;
}
public static class ConfigurationMigration
{
    /// <summary>
    /// Приводит адреса стендов и сам стенд к значениям текущей сборки там, где
    /// файл хранит прежние поставляемые значения, а не выбор пользователя.
    /// Меняет <paramref name="config"/> на месте.
    /// </summary>
    /// <param name="config">
    /// Настройки, прочитанные из файла.
    /// </param>
    /// <param name="storedFields">
    /// Поля, присутствующие в исходном файле (см. <see cref="ReadStoredFields"/>).
    /// </param>
    public static ConfigurationMigrationResult Apply(AppConfiguration config, ISet<string> storedFields)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(storedFields);

        var changed = new List<string>();
        var kept = new List<string>();

        // Поля, которых файл и вовсе не упоминал, не трогаются.
        // "apiBaseUrlLocal" и "apiBaseUrlCustom" не мигрируются.

        Handle("apiBaseUrlStaging", config.ApiBaseUrlStaging, ShippedDefaults.ApiBaseUrlStaging,
            v => config.ApiBaseUrlStaging = v, Current.Staging);
        Handle("apiBaseUrlProd", config.ApiBaseUrlProd, ShippedDefaults.ApiBaseUrlProd,
            v => config.ApiBaseUrlProd = v, Current.Prod);

        // The environment is considered only when the file stored it. An absent field keeps the
        // in-memory value.
        if (storedFields.Contains("environment"))
        {
            // An explicit user choice wins even when it equals a shipped environment.
            if (config.EnvironmentChosenByUser)
            {
                kept.Add("environment");
            }
            else if (ShippedDefaults.Environments.Contains(config.Environment))
            {
                // Поставляемый стенд, не выбранный вручную, следует за
                // значением сборки.
                if (config.Environment != Current.Environment)
                {
                    config.Environment = Current.Environment;
                    changed.Add("environment");
                }
            }
            else
            {
                // An environment outside the shipped list is kept even without the user flag.
                kept.Add("environment");
            }
        }

        return new ConfigurationMigrationResult(changed, kept);

        // A stored address that differs from the build value only by case, spaces or a trailing
        // slash is neither rewritten nor reported.
        void Handle(string field, string stored, IReadOnlyList<string> shipped, Action<string> set, string current)
        {
            if (!storedFields.Contains(field))
            {
                return;
            }

            // Blank, null or custom addresses count as the user's and are reported as kept, not
            // changed.
            if (!ShippedDefaults.IsShipped(stored, shipped))
            {
                kept.Add(field);
                return;
            }

            // Значение из файла приводим (пробелы, завершающий слеш) и
            // сверяем со значением сборки.
            if (!string.Equals(stored?.Trim().TrimEnd('/'), current, StringComparison.OrdinalIgnoreCase))
            {
                set(current);
                changed.Add(field);
            }
        }
    }

    /// <summary>
    /// Имена полей верхнего уровня в JSON файла настроек, без учёта регистра;
    /// для пустого или испорченного JSON — пустой набор.
    /// </summary>
    public static ISet<string> ReadStoredFields(string json)
    {
        var fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(json))
        {
            return fields;
        }

        try
        {
            // Malformed text throws JsonException, which is caught below and yields an empty set.
            using var document = JsonDocument.Parse(json);

            // A non-object root, such as an array, adds no fields.
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    fields.Add(property.Name);
                }
            }
        }
        catch (JsonException)
        {
            // Файл испорчен — сохранённых полей нет.
        }

        return fields;
    }

    private static class Current
    {
        /// <summary>
        /// A fresh instance holds this build's defaults and is created once per process.
        /// </summary>
        private static readonly AppConfiguration Fresh = new();

        public static string Staging => Fresh.ApiBaseUrlStaging;

        public static string Prod => Fresh.ApiBaseUrlProd;

        public static AppEnvironment Environment => Fresh.Environment;
    }
}
