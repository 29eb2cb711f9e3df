using System;

namespace IxveLor.Infrastructure.Plugin
{
    /// <summary>
    /// Протокол <c>ixvelor://</c>. Владельца протокола меняет только установщик, атомарной сменой;
    /// панель протокол на себя не переключает.
    /// </summary>
    public static class UriProtocolRegistrar
    {
        public const string Scheme = "ixvelor";

        [Obsolete("Владельца ixvelor:// меняет только установщик (LGC-730).")]
        public static void Register()
            => throw new InvalidOperationException(
                "ixvelor:// регистрирует установщик (LGC-730): панель владельца протокола не меняет.");
    }
}
