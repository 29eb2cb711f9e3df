using System.Reflection;
using System.Runtime.InteropServices;
using IxveLor.Infrastructure.SdkGateway;

namespace IxveLor.Infrastructure.AutoCAD;

/// <summary>Связь панели с запущенным AutoCAD: загрузка только что установленной сборки командой NETLOAD.</summary>
public interface IAutoCADConnector
{
    Task<NetloadResult> ExecuteNetloadAsync(string dllPath);
}

/// <summary>Итог NETLOAD: команда отдана, AutoCAD не запущен, или отказ с причиной.</summary>
public sealed record NetloadResult(bool IsSuccess, bool AutoCADNotRunning, string? ErrorMessage = null);

/// <summary>
/// NETLOAD через COM-автоматизацию AutoCAD: объект "AutoCAD.Application" из таблицы запущенных
/// объектов, команда ставится в очередь активного документа (SendCommand). Успех значит, что
/// команда отдана, а не что сборка уже загрузилась. Работает только в Windows.
/// </summary>
public sealed class AutoCadComConnector : IAutoCADConnector
{
    private const string ProgId = "AutoCAD.Application";

    public Task<NetloadResult> ExecuteNetloadAsync(string dllPath) => Task.Run(() => Netload(dllPath));

    private static NetloadResult Netload(string dllPath)
    {
        if (!AutoCadPresence.IsRunning())
            return new NetloadResult(false, true);

        // AutoCAD, не зарегистрированный в таблице запущенных объектов (ещё стартует), — как не запущенный.
        if (CLSIDFromProgID(ProgId, out var clsid) != 0 || GetActiveObject(ref clsid, IntPtr.Zero, out var app) != 0 || app is null)
            return new NetloadResult(false, true);

        try
        {
            var document = app.GetType().InvokeMember("ActiveDocument", BindingFlags.GetProperty, null, app, null);
            if (document is null)
                return new NetloadResult(false, false, "no active document");

            // Путь внутри строки LISP, где обратная косая — экранирующий знак.
            var escaped = dllPath.Replace("\\", "\\\\");
            document.GetType().InvokeMember("SendCommand", BindingFlags.InvokeMethod, null, document,
                new object[] { $"(command \"NETLOAD\" \"{escaped}\")\n" });
            return new NetloadResult(true, false);
        }
        catch (Exception ex)
        {
            return new NetloadResult(false, false, (ex as TargetInvocationException)?.InnerException?.Message ?? ex.Message);
        }
        finally
        {
            Marshal.ReleaseComObject(app);
        }
    }

    [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
    private static extern int CLSIDFromProgID(string progId, out Guid clsid);

    [DllImport("oleaut32.dll")]
    private static extern int GetActiveObject(ref Guid clsid, IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object? unknown);
}
