/*
 * Reads Windows Installer data through msi.dll: a property of an installed product, found by its
 * product code, and the package code stored in a package file's summary information. Each read
 * makes two calls: the first passes no buffer and learns the value's length, and the second passes
 * a buffer one character larger. Any failing call yields null rather than an exception, so callers
 * must treat null as unreadable.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace IxveLor.Infrastructure.Installation.Integrity;

/// <summary>The real installer query through Windows Installer's msi.dll. A read that fails returns null.</summary>
public sealed class MsiInstallerQuery : IMsiInstallerQuery
{
    private const uint ErrorSuccess = 0;
    private const uint ErrorMoreData = 234;
    /// <summary>
    /// Summary-information property 9, PID_REVNUMBER, which in an .msi package holds the package
    /// code GUID.
    /// </summary>
    private const uint SummaryInformationPackageCode = 9;

    [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint MsiGetProductInfoW(string product, string property, StringBuilder value, ref uint charCount);

    [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint MsiGetSummaryInformationW(nint database, string packagePath, uint updateCount, out nint summaryHandle);

    [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint MsiSummaryInfoGetPropertyW(
        nint summaryHandle,
        uint propertyId,
        out uint valueType,
        out int value,
        ref System.Runtime.InteropServices.ComTypes.FILETIME fileTimeValue,
        StringBuilder stringValue,
        ref uint bufferChars);

    [DllImport("msi.dll", EntryPoint = "MsiCloseHandle", ExactSpelling = true)]
    private static extern uint MsiCloseHandle(nint handle);

    public string ProductProperty(Guid productCode, string property)
    {
        ArgumentNullException.ThrowIfNull(property);

        // The API expects the braced, uppercase GUID form, while Guid.ToString() gives neither
        // braces nor uppercase.
        var product = "{" + productCode.ToString().ToUpperInvariant() + "}";
        var charCount = 0u;
        var status = MsiGetProductInfoW(product, property, null, ref charCount);
        // A length query with no buffer may answer success or more-data, and both leave the
        // value's length in charCount. Any other status means the product or property cannot be
        // read.
        if (status is not (ErrorSuccess or ErrorMoreData))
        {
            return null;
        }

        // For a value such as "5.1.0", charCount comes back as 5, so the buffer is made 6
        // characters long.
        charCount += 1; // the terminating null
        var value = new StringBuilder((int)charCount);
        status = MsiGetProductInfoW(product, property, value, ref charCount);
        return status == ErrorSuccess ? value.ToString() : null;
    }

    public string PackageCodeOf(string msiPath)
    {
        ArgumentNullException.ThrowIfNull(msiPath);

        // No open database: the summary information is read from the package file at the path.
        if (MsiGetSummaryInformationW(nint.Zero, msiPath, 0, out var summary) != ErrorSuccess)
        {
            return null;
        }

        try
        {
            var fileTime = default(System.Runtime.InteropServices.ComTypes.FILETIME);
            var charCount = 0u;
            var status = MsiSummaryInfoGetPropertyW(summary, SummaryInformationPackageCode, out _, out _, ref fileTime, null, ref charCount);
            if (status is not (ErrorSuccess or ErrorMoreData))
            {
                return null;
            }

            charCount += 1; // the terminating null
            var value = new StringBuilder((int)charCount);
            status = MsiSummaryInfoGetPropertyW(summary, SummaryInformationPackageCode, out _, out _, ref fileTime, value, ref charCount);
            return status == ErrorSuccess ? value.ToString() : null;
        }
        finally
        {
            // This is reached only after the open succeeded, because a failed open returns before
            // the try; the handle is then released on every path out, including an exception.
            MsiCloseHandle(summary);
        }
    }
}
