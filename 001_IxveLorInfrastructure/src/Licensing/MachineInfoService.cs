using System;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.Licensing
{
    /// <summary>
    /// What the panel tells the server about this machine when it registers it
    /// (<see cref="MachineRegistrar"/>): the hardware fingerprint, the machine name and the OS.
    /// The fingerprint comes from <see cref="MachineFingerprint"/> and throws
    /// <see cref="MachineFingerprintException"/> as that class does.
    /// </summary>
    public sealed class MachineInfoService
    {
        public static MachineInfoService Instance { get; } = new();

        private readonly MachineFingerprint _fingerprint = new(LoggerFactory.Default.CreateLogger("MachineInfoService"));

        public MachineRegistrationInfo GetMachineInfo() => new()
        {
            HardwareFingerprint = _fingerprint.Generate(),
            MachineName = Environment.MachineName,
            OperatingSystem = OsName.Detect(),
        };

        /// <summary>The fingerprint of an earlier scheme, for the server to find an older record; this panel keeps none.</summary>
        public string? GetRetiredFingerprintForLookup() => null;
    }

    /// <summary>The machine's registration values (see <see cref="MachineInfoService"/>).</summary>
    public sealed class MachineRegistrationInfo
    {
        public string HardwareFingerprint { get; init; } = string.Empty;
        public string? MachineIdentity { get; init; }
        public string? ComponentHashes { get; init; }
        public string? LegacyV2Fingerprint { get; init; }
        public string? MachineName { get; init; }
        public string? OperatingSystem { get; init; }
    }
}
