using System.Windows;
using IxveLor.Contracts.Dto;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Человекочитаемый перевод структурных предупреждений сервера о составе плана
/// (<see cref="PlanFeatureWarningDto"/>) и их вывод после сохранения плана.
///
/// Сервер возвращает стабильные коды (Code + FeatureCode/PlanCode/Count);
/// этот класс переводит их — через ключи <c>Dev_PlanTierGap*</c> /
/// <c>Dev_PlanTierMissing*</c>. Если код неизвестен, но есть
/// Message — показываем его, иначе сам код.
/// </summary>
public static class PlanFeatureWarningsText
{
	/// <summary>Пробел в восходящей лестнице тиров: выше выбранного — открыто не всё.</summary>
	public const string TierGapCode = "PLAN_FEATURE_TIER_GAP";

	/// <summary>
	/// Правило лестницы: в новом тире должны быть все возможности нижних — тут открыто меньше.
	/// </summary>
	public const string NewTierMissingLowerFeaturesCode = "PLAN_TIER_MISSING_LOWER_FEATURES";

	private static LocalizationService Loc => LocalizationService.Instance;

	/// <summary>
	/// Текст диалога с переведёнными предупреждениями. null — нечего показывать.
	/// Одинаковые строки сходятся к одному экземпляру (порядок — как пришёл).
	/// </summary>
	public static string? Describe(IEnumerable<PlanFeatureWarningDto>? warnings)
	{
		// Null input is treated as empty, and OfType drops null items so Line never receives null.
		var lines = (warnings ?? Enumerable.Empty<PlanFeatureWarningDto>())
			.OfType<PlanFeatureWarningDto>()
			.Select(Line)
			.Where(line => !string.IsNullOrWhiteSpace(line))
			.Distinct(StringComparer.Ordinal)
			.ToList();
		// Blank lines are dropped before this count, so a list of only unreadable warnings yields
		// null and no dialog.
		if (lines.Count == 0) return null;

		// A blank line separates each warning, and the footer is appended only when at least one
		// line survives.
		return string.Join(Environment.NewLine + Environment.NewLine, lines)
			+ Environment.NewLine + Environment.NewLine + Loc["Dev_PlanTierWarningsFooter"];
	}

	/// <summary>
	/// Диалог-предупреждение с кнопкой OK, если есть что показать.
	/// </summary>
	public static void ShowIfAny(IEnumerable<PlanFeatureWarningDto>? warnings)
	{
		var text = Describe(warnings);
		// Null here means nothing to show, so no empty dialog is ever opened.
		if (text is null) return;

		ThemedMessageDialog.Show(
			text,
			Loc["Dev_PlanTierWarningsTitle"],
			MessageBoxButton.OK,
			MessageBoxImage.Warning);
	}

	/// <summary>
	/// Unknown codes fall back to Message, then to the raw Code; the two format keys take their
	/// arguments in a different order.
	/// </summary>
	private static string Line(PlanFeatureWarningDto w) => w.Code switch
	{
		TierGapCode => string.Format(
			Loc["Dev_PlanTierGapFmt"], w.FeatureCode, w.LowerPlanCode, w.HigherPlanCode),
		NewTierMissingLowerFeaturesCode => string.Format(
			Loc["Dev_PlanTierMissingLowerFmt"], w.HigherPlanCode, w.LowerPlanCode, w.Count),
		_ when !string.IsNullOrWhiteSpace(w.Message) => w.Message!,
		_ => w.Code
	};
}
