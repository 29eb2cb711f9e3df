/*
 * Declares an abstraction over an AutoCAD process that exposes its id, a request to close its main
 * window, and a forced kill, plus the license mode kinds with Unknown as default.
 */
using System;
using System.Security.Cryptography;
using Autodesk.AutoCAD.ApplicationServices;
using IxveLor.AutoCAD.Plugin.BundleManagement;
using IxveLor.Infrastructure.Api.Models;
using Syberio.Commands.User.Pages;

using BootstrapperStatusCallback = System.Action<IxveLor.Infrastructure.Bootstrapper.BootstrapStatus>;
using DiagnosticLogEntry = IxveLor.Infrastructure.Diagnostics.DiagnosticLogger.LogEntry;

namespace Syberio.Commands.User.Library;

public interface IAutoCadProcess
{
    int Id { get; }
    bool CloseMainWindow();
    void Kill();
}

public enum LicenseModeKind
{
    Unknown,
    User,
    Machine,
    Concurrent
}
