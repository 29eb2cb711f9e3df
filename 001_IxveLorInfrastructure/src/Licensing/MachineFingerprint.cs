using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.Licensing
{
    /// <summary>
    /// The panel's machine fingerprint: a SHA-256 over the three hardware values
    /// <see cref="WmiGate.Machine"/> reads (processor id, board serial, system-volume serial).
    /// With no strong identifier it throws <see cref="MachineFingerprintException"/> and never
    /// falls back to a weaker one; a value WMI left unanswered or failed to read is
    /// transient, a value the hardware does not have is not.
    /// </summary>
    public sealed class MachineFingerprint
    {
        private readonly ILogger? _logger;
        private readonly WmiGate _gate;

        public MachineFingerprint(ILogger? logger)
            : this(logger, WmiGate.Machine)
        {
        }

        internal MachineFingerprint(ILogger? logger, WmiGate gate)
        {
            _logger = logger;
            _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        }

        /// <summary>The fingerprint as 64 lowercase hex characters.</summary>
        public string Generate()
        {
            WmiReadings readings = _gate.TryRead();
            if (!readings.IsClean)
            {
                _logger?.Warning("Machine fingerprint: hardware values not read yet", null);
                throw new MachineFingerprintException("The hardware values could not be read.", isTransient: true);
            }

            string? cpu = First(readings.Cpu);
            string? board = First(readings.Board);
            string? volume = First(readings.Volume);
            if (cpu == null || board == null || volume == null)
            {
                throw new MachineFingerprintException("The machine has no strong hardware identifier.");
            }

            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(cpu + "|" + board + "|" + volume));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        // The first non-blank instance, trimmed; several processors or boards share one answer.
        private static string? First(WmiAnswer answer) =>
            answer.Values.Where(static v => !string.IsNullOrWhiteSpace(v)).Select(static v => v!.Trim()).FirstOrDefault();
    }
}
