namespace IxveLor.Infrastructure.Plugin
{
    /// <summary>Исход записи настройки сканирования (<see cref="AcadScanWriter"/>).</summary>
    public enum AcadScanWriteOutcome
    {
        /// <summary>Сканирование включено (код 0 при включении).</summary>
        Applied,

        /// <summary>Сканирование выключено, отказ записан (код 0 при выключении).</summary>
        Disabled,

        /// <summary>Писать было нечего: ни одного продукта AutoCAD для записи (код 2).</summary>
        NothingToWrite,

        /// <summary>Скрипт вызван неверно (коды 1 и 3).</summary>
        BadInvocation,

        /// <summary>Записать не удалось, либо скрипт не запустился.</summary>
        Failed,

        /// <summary>Скрипт завершился успешно, но записанного отказа нет.</summary>
        RefusalNotRecorded,

        /// <summary>Скрипта записи нет рядом с панелью.</summary>
        ScriptMissing,

        /// <summary>Повышение прав (UAC) отклонено.</summary>
        ElevationRefused,
    }
}
