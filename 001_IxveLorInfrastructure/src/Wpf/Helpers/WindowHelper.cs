using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace IxveLor.Infrastructure.Wpf.Helpers;

/// <summary>Размещение окон в рабочей области экрана и значок окна.</summary>
public static class WindowHelper
{
    /// <summary>
    /// Ограничивает окно долей <paramref name="fraction"/> рабочей области: задаёт MaxWidth/MaxHeight,
    /// уменьшает слишком большое окно и возвращает его край в пределы области.
    /// </summary>
    public static void ClampToWorkArea(Window window, double fraction = 1.0)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (fraction <= 0 || fraction > 1)
            fraction = 1.0;

        var area = SystemParameters.WorkArea;
        var maxWidth = area.Width * fraction;
        var maxHeight = area.Height * fraction;
        window.MaxWidth = Math.Min(window.MaxWidth, maxWidth);
        window.MaxHeight = Math.Min(window.MaxHeight, maxHeight);

        if (!double.IsNaN(window.Width) && window.Width > maxWidth)
            window.Width = maxWidth;
        if (!double.IsNaN(window.Height) && window.Height > maxHeight)
            window.Height = maxHeight;

        KeepInside(window, area);
    }

    /// <summary>Уменьшает окно до рабочей области и сдвигает его внутрь неё.</summary>
    public static void EnsureWindowFitsScreen(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        var area = SystemParameters.WorkArea;
        if (!double.IsNaN(window.Width) && window.Width > area.Width)
            window.Width = area.Width;
        if (!double.IsNaN(window.Height) && window.Height > area.Height)
            window.Height = area.Height;
        KeepInside(window, area);
    }

    private static void KeepInside(Window window, Rect area)
    {
        // Centred windows are placed by WPF after this; only an explicit position is moved.
        if (window.WindowStartupLocation != WindowStartupLocation.Manual || double.IsNaN(window.Left) || double.IsNaN(window.Top))
            return;
        var width = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
        var height = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
        window.Left = Math.Max(area.Left, Math.Min(window.Left, area.Right - width));
        window.Top = Math.Max(area.Top, Math.Min(window.Top, area.Bottom - height));
    }

    /// <summary>Ставит окну значок исполняемого файла процесса.</summary>
    public static void SetWindowIconFromExe(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        try
        {
            var path = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(path))
                return;
            var handle = ExtractIcon(IntPtr.Zero, path, 0);
            // 0 is "no icon"; 1 means the file is not an executable.
            if (handle == IntPtr.Zero || handle == (IntPtr)1)
                return;
            try
            {
                var source = Imaging.CreateBitmapSourceFromHIcon(handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                source.Freeze();
                window.Icon = source;
            }
            finally
            {
                DestroyIcon(handle);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // A window without the exe icon keeps the default one.
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr ExtractIcon(IntPtr instance, string exeFileName, int iconIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr handle);
}
