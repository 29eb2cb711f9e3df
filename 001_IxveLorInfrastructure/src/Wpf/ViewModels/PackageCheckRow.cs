namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>
/// One result row on the packing-list check page: what the line is about, a
/// short label, and the stream path. A record rather than a view-model so the
/// code-to-text mapping can be unit-tested without WPF.
/// </summary>
public sealed record PackageCheckRow(string Code, string Text, string Path);
