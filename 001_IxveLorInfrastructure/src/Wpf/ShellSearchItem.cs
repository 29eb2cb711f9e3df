using System;

namespace IxveLor.Infrastructure.Wpf;

/// <summary>Строка поиска: что показать и что сделать при открытии.</summary>
public sealed record ShellSearchItem(string Title, string Subtitle, Action Open);
