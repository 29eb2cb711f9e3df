using System;
using System.Windows;
using IxveLor.Infrastructure.Legal;

namespace IxveLor.Infrastructure.Wpf.Views;

/// <summary>
/// Production <see cref="IProductAgreementPrompt"/>: shows
/// <see cref="ProductAgreementDialog"/> as a modal window owned by
/// <paramref name="owner"/> (when it is a loaded <see cref="Window"/>) and
/// returns the user's answer. A dismissed dialog is always treated as
/// declined by the dialog itself.
/// </summary>
public sealed class ProductAgreementWpfPrompt : IProductAgreementPrompt
{
    public ProductAgreementPromptAnswer Show(object? owner, ProductAgreementPromptRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var dialog = new ProductAgreementDialog(request);
        // An owner that is not yet loaded is not used; the dialog centres on the screen instead.
        if (owner is Window ownerWindow && ownerWindow.IsLoaded)
        {
            dialog.Owner = ownerWindow;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // The result of ShowDialog is ignored; Answer already holds declined unless Accept was
        // pressed.
        dialog.ShowDialog();
        return dialog.Answer;
    }
}
