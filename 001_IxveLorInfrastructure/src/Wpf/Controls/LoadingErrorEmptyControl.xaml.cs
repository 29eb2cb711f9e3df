/*
 * Shows one of three states (loading, error or empty) in a single control. Each Show method makes
 * its own panel visible, collapses the other two and reveals the control; Hide collapses
 * everything.
 */
using System.Windows;
using System.Windows.Controls;

namespace IxveLor.Infrastructure.Wpf.Controls;

public partial class LoadingErrorEmptyControl : UserControl
{
    public LoadingErrorEmptyControl()
    {
        InitializeComponent();
    }

    public void ShowLoading(string? message = null)
    {
        // A null or empty message keeps the previous loading text, so a repeated call without a
        // message shows whatever was set last.
        if (!string.IsNullOrEmpty(message))
            LoadingText.Text = message;
        LoadingPanel.Visibility = Visibility.Visible;
        ErrorPanel.Visibility = Visibility.Collapsed;
        EmptyPanel.Visibility = Visibility.Collapsed;
        Visibility = Visibility.Visible;
    }

    public void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorPanel.Visibility = Visibility.Visible;
        LoadingPanel.Visibility = Visibility.Collapsed;
        EmptyPanel.Visibility = Visibility.Collapsed;
        Visibility = Visibility.Visible;
    }

    public void ShowEmpty(string message)
    {
        EmptyText.Text = message;
        EmptyPanel.Visibility = Visibility.Visible;
        LoadingPanel.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Collapsed;
        Visibility = Visibility.Visible;
    }

    public void Hide()
    {
        LoadingPanel.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Collapsed;
        EmptyPanel.Visibility = Visibility.Collapsed;
        // The control itself is collapsed too, so each Show method must set it visible again, as
        // they all do.
        Visibility = Visibility.Collapsed;
    }
}
