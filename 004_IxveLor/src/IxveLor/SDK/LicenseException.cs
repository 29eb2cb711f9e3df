using System;
using IxveLor.Contracts.Licensing;

namespace IxveLor.SDK;

/// <summary>
/// Base exception for all license-related errors.
/// </summary>
public class LicenseException : Exception
{
    private readonly LicenseCheckStatus _status;

    /// <summary>
    /// License check status that caused the exception.
    /// </summary>
    public LicenseCheckStatus Status => _status;

    /// <summary>
    /// Status is fixed at construction so handlers can branch on the cause without parsing the
    /// message.
    /// </summary>
    public LicenseException(
        LicenseCheckStatus status,
        string message) : base(message)
    {

        _status = status;
    }

    public LicenseException(
        LicenseCheckStatus status,
        string message,
        Exception innerException) : base(message, innerException)
    {

        _status = status;
    }
}
