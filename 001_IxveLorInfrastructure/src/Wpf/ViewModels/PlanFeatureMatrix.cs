using System;
using System.Collections.Generic;
using System.Linq;
using IxveLor.Infrastructure.ApiClient;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>
/// The plan-compare matrix's cell logic, as a pure static helper: for one feature row and
/// one plan, included (the row's MARK, true) or not (its blank cell, false). A default-on feature is
/// included on every plan; a plan-gated one marks exactly the plans whose id it links; an inactive
/// FEATURE marks nothing.
/// </summary>
public static class PlanFeatureMatrix
{
    /// <summary>
    /// True when <paramref name="feature"/> is included on the plan with id
    /// <paramref name="planId"/>. Throws ArgumentNullException when the feature is null (the caller owns
    /// the null check).
    /// </summary>
    public static bool IsIncluded(ProductFeatureDto feature, Guid planId)
    {
        // Inactive wins over default: an inactive feature is blank on every plan even if IsDefault
        // is set. A null LinkedPlanIds counts as linking no plan.
        ArgumentNullException.ThrowIfNull(feature);

        return feature.IsActive &&
               (feature.IsDefault || (feature.LinkedPlanIds?.Contains(planId) ?? false));
    }

    /// <summary>
    /// The cell list for one row, in plan order; throws ArgumentNullException when
    /// <paramref name="planIdsInOrder"/> is null (the caller owns the null check).
    /// </summary>
    public static IReadOnlyList<bool> Cells(ProductFeatureDto feature, IReadOnlyList<Guid> planIdsInOrder)
    {
        ArgumentNullException.ThrowIfNull(feature);
        // The result is a fresh list with one cell per id in the given order, so duplicate plan
        // ids give duplicate cells and an empty list gives no cells.
        ArgumentNullException.ThrowIfNull(planIdsInOrder);

        return planIdsInOrder.Select(id => IsIncluded(feature, id)).ToList();
    }
}
