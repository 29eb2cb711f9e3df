using System.Text.Json;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.SharedSettings;

namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Файл пользовательских флагов обновлений (<c>update-settings.json</c> в
/// <see cref="SharedPaths.LocalRoot"/>): канал, пропущенная версия, отложенные обновления.
/// Читается один раз; нечитаемый файл — значения по умолчанию.
/// </summary>
public static class UpdateSettingsStorage
{
    public const string FileName = "update-settings.json";

    /// <summary>Переопределение каталога — только для тестов.</summary>
    public static string? RootOverride;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly object Lock = new();
    private static UpdateSettings? _settings;
    private static string? _loadedFrom;

    public static string FilePath() => Path.Combine(RootOverride ?? SharedPaths.LocalRoot, FileName);

    /// <summary>Текущие настройки (копия: изменения — только через <see cref="Update"/>).</summary>
    public static UpdateSettings Load()
    {
        lock (Lock)
        {
            return Clone(Current());
        }
    }

    /// <summary>
    /// Изменить настройки; при <paramref name="save"/> — записать файл.
    /// false — запись не удалась (изменение остаётся в памяти процесса).
    /// </summary>
    public static bool Update(Action<UpdateSettings> change, bool save)
    {
        ArgumentNullException.ThrowIfNull(change);
        lock (Lock)
        {
            var settings = Current();
            change(settings);
            if (!save)
                return true;

            try
            {
                var path = FilePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var temp = path + SharedPaths.TempFileSuffix;
                File.WriteAllText(temp, JsonSerializer.Serialize(settings, JsonOptions));
                File.Move(temp, path, true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                IpcDiagLog.Write(ex, "UpdateSettingsStorage: settings not saved");
                return false;
            }
        }
    }

    private static UpdateSettings Current()
    {
        var path = FilePath();
        // Another root (a test override) means another file: read it afresh.
        if (_settings is not null && _loadedFrom == path)
            return _settings;

        _loadedFrom = path;
        _settings = Read(path);
        return _settings;
    }

    private static UpdateSettings Read(string path)
    {
        try
        {
            if (!File.Exists(path))
                return new UpdateSettings();
            return JsonSerializer.Deserialize<UpdateSettings>(File.ReadAllText(path), JsonOptions) ?? new UpdateSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            IpcDiagLog.Write(ex, "UpdateSettingsStorage: settings file unreadable, using defaults");
            return new UpdateSettings();
        }
    }

    private static UpdateSettings Clone(UpdateSettings settings) =>
        JsonSerializer.Deserialize<UpdateSettings>(JsonSerializer.Serialize(settings, JsonOptions), JsonOptions)!;
}
