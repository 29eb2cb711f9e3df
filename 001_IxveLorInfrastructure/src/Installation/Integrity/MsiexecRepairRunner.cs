using System;

namespace IxveLor.Infrastructure.Installation.Integrity;

/// <summary>The real runner: starts the repair through a helper process spawned from the running executable (<see cref="RepairRelauncher.SpawnHelper"/>).</summary>
public sealed class MsiexecRepairRunner : IMsiRepairRunner
{
    public bool Start(Guid productCode, string packagePath)
    {
        if (productCode == Guid.Empty)
        {
            return false;
        }

        try
        {
            // ProcessPath can be null, for example when the path of the running executable cannot
            // be determined; then no helper is spawned.
            var executable = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executable))
            {
                return false;
            }

            // The handle is disposed at once; the repair continues in the helper, and this method
            // never waits for it.
            using var helper = RepairRelauncher.SpawnHelper(productCode, packagePath, executable, Environment.ProcessId);
            return true;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or System.IO.IOException)
        {
            // UAC declined or the helper could not start — the repair never began.
            return false;
        }
    }
}
