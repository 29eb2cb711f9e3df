using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.Installation;

/// <summary>Итог регистрации машины на сервере.</summary>
public sealed record MachineRegistrationResult(MachineRegistrationOutcome Outcome, Guid MachineId, string Detail)
{
    internal const string SessionExpiredDetail = "session-expired";

    /// <summary>Регистрация не выполнялась (нет клиента или она здесь не нужна).</summary>
    public static MachineRegistrationResult NotApplicable { get; } = new(MachineRegistrationOutcome.NotIdentifiedYet, Guid.Empty, "not-applicable");

    public MachineRegistrationResult() : this(default, Guid.Empty, string.Empty) { }

    /// <summary>Машина зарегистрирована и сервер выдал её идентификатор.</summary>
    public bool IsRegistered => Outcome == MachineRegistrationOutcome.Registered && MachineId != Guid.Empty;

    /// <summary>Регистрация не состоялась из-за отсутствия связи.</summary>
    public bool IsNoConnection =>
        Outcome == MachineRegistrationOutcome.ServerRefused && TransportFailure.IsTransportOnlyCode(Detail);

    /// <summary>Регистрация отложена до повторного входа.</summary>
    public bool IsNoSession =>
        Outcome == MachineRegistrationOutcome.ServerRefused && Detail == SessionExpiredDetail;

    /// <summary>Пишет сообщение о незарегистрированной машине: штатные отсрочки — предупреждением, прочее — ошибкой.</summary>
    public void LogNotRegistered(ILogger logger, string message)
    {
        ArgumentNullException.ThrowIfNull(logger);

        // Only these three cases are expected deferrals that will be retried later; every other
        // outcome is logged as an error.
        if (IsNoConnection || Outcome == MachineRegistrationOutcome.NotIdentifiedYet || IsNoSession)
        {
            logger.Warning(message);
            return;
        }

        logger.Error(message);
    }

    internal static MachineRegistrationResult Refused(string detail) =>
        new(MachineRegistrationOutcome.ServerRefused, Guid.Empty, detail);
}
