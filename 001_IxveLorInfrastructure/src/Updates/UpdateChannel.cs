namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Канал обновлений, выбираемый пользователем; проводные имена — в
/// <see cref="UpdateChannelSelection"/> и <see cref="UpdateChannels"/>.
/// </summary>
public enum UpdateChannel
{
    Stable,
    Beta,
}
