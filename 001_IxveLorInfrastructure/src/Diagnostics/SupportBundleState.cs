using System.IO.Compression;
using IxveLor.Infrastructure.ApiClient;

namespace IxveLor.Infrastructure.Diagnostics;

/// <summary>Состояние архива для поддержки.</summary>
public enum SupportBundleState
{
    /// <summary>Архива нет.</summary>
    Unavailable,

    /// <summary>Архив пуст.</summary>
    Empty,

    /// <summary>Архив собран полностью.</summary>
    Ready,

    /// <summary>Архив усечён.</summary>
    Partial,
}
