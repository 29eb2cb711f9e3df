using IxveLor.Infrastructure.ApiClient;
using System;
using System.Collections.Generic;

namespace Syberio.Commands.User.Pages
{
    /// <summary>
    /// Чистое решение «какое состояние триала и какое сообщение показать» на
    /// карточке продукта. Вынесено из <see cref="ProductDetailPage"/>, чтобы
    /// без WPF-окружения покрыть соответствие <see cref="ProductStatusDto.TrialState"/>
    /// и <see cref="TrialUiState"/> + сообщений (ProductTrialDisplayTests).
    /// </summary>
    public static class ProductTrialDisplay
    {
        /// <summary>
        /// An explicit trialState wins, matched case-insensitively. For example, "active" gives
        /// Active even when hasActiveTrial is false. An unknown or null label falls back to the
        /// legacy flags.
        /// </summary>
        public static TrialUiState Resolve(string? trialState, bool hasActiveTrial, bool canStartTrial, bool hasLicense)
        {
            if (string.Equals(trialState, "Active", StringComparison.OrdinalIgnoreCase))
                return TrialUiState.Active;
            if (string.Equals(trialState, "Expired", StringComparison.OrdinalIgnoreCase))
                return TrialUiState.Expired;
            if (string.Equals(trialState, "NotStarted", StringComparison.OrdinalIgnoreCase))
                return TrialUiState.NotStarted;

            // Нет структурированной метки — выводим из легаси-полей:
            // активный триал или лицензия без права пробного.
            if (hasActiveTrial) return TrialUiState.Active;
            // A license without the right to start a trial counts as an already used trial.
            if (hasLicense && !canStartTrial) return TrialUiState.Expired;
            return TrialUiState.NotStarted;
        }

        /// <summary>
        /// Исход запроса "Сбросить триал для тестирования". Изолирует интерпретацию
        /// ответа от WPF/MessageBox, чтобы покрыть тестами.
        /// Различает: фактический сброс, "пробного нет", недоступен на сервере (404)
        /// и реальная ошибка.
        /// </summary>
        public static TrialResetUiOutcome ClassifyTrialReset(bool isSuccess, int statusCode, IReadOnlyList<string> failures)
        {
            // A 404 means the server has no reset endpoint. Any other failed status is an Error.
            if (!isSuccess)
            {
                // 404: сброс недоступен на сервере — не ошибка.
                if (statusCode == StatusNotFound)
                    return TrialResetUiOutcome.NotAvailable;

                return TrialResetUiOutcome.Error;
            }

            // A successful response with null or no failures is a real reset.
            if (failures is null || failures.Count == 0)
                return TrialResetUiOutcome.Success;

            // Any entry starting with TRIAL_NOT_FOUND, in any case, wins, even if other failures
            // are listed. Null entries are skipped.
            for (int i = 0; i < failures.Count; i++)
            {
                // Префикс, не точное равенство.
                if (failures[i] != null && failures[i].StartsWith("TRIAL_NOT_FOUND", StringComparison.OrdinalIgnoreCase))
                    return TrialResetUiOutcome.TrialNotFound;
            }
            // Only failures that are not TRIAL_NOT_FOUND remain, so this is treated as an error.
            return TrialResetUiOutcome.Error;
        }

        private const int StatusNotFound = 404;
    }
}
