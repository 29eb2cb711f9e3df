/*
 * Wraps a Process behind IAutoCadProcess, passing its id, main-window close request and forced
 * kill straight through.
 */
using System;
using System.Diagnostics;

namespace Syberio.Commands.User.Library;

public sealed class AutoCadProcess : IAutoCadProcess
{
    private readonly Process _process;

    public AutoCadProcess(Process process)
    {
        // Null is rejected here, so members never check _process.
        this._process = process ?? throw new ArgumentNullException(ea.vf.Dh());
    }

    public int Id
    {
        get
        {
            return this._process.Id;
        }
    }

    public bool CloseMainWindow()
    {
        return this._process.CloseMainWindow();
    }

    public void Kill()
    {
        this._process.Kill();
    }
}
