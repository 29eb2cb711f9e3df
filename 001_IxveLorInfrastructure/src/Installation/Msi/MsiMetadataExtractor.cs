/*
 * Reads the UpgradeCode, ProductCode, ProductVersion, ProductName and Manufacturer properties from
 * an MSI package's Property table through msi.dll P/Invoke. Extract checks the path and extension.
 * ExtractInternal then opens the database read-only and runs one query per property through
 * QueryPropertyString, parsing the two code properties as GUIDs. Native handles are released in
 * finally blocks in reverse order of opening: record, then view, then database. Apart from a null
 * path, which throws, every failure becomes a result with IsValid false and an Error message.
 */
using System.Runtime.InteropServices;
using System.Text;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.Installation.Msi;

/// <summary>
/// Extracts metadata from MSI installer files using the Windows Installer API.
/// Provides UpgradeCode, MSI ProductCode, ProductVersion, ProductName, and Manufacturer.
/// </summary>
public class MsiMetadataExtractor
{
    private readonly ILogger? _logger;

    // MSI Error constants
    private const uint ERROR_SUCCESS = 0;
    private const uint ERROR_NO_MORE_ITEMS = 259;
    private static readonly nint MSIDBOPEN_READONLY = IntPtr.Zero;  // MSIDBOPEN_READONLY = 0

    #region P/Invoke Declarations

    [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint MsiOpenDatabase(string szDatabasePath, nint szPersist, out nint phDatabase);

    [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint MsiDatabaseOpenView(nint hDatabase, string szQuery, out nint phView);

    [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint MsiViewExecute(nint hView, nint hRecord);

    [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint MsiViewFetch(nint hView, out nint phRecord);

    /// <summary>
    /// On input pcchValueBuf is the buffer capacity in characters, and on return it holds the
    /// copied length without the terminator.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint MsiRecordGetString(nint hRecord, uint iField, StringBuilder szValue, ref uint pcchValueBuf);

    [DllImport("msi.dll", SetLastError = true)]
    private static extern uint MsiCloseHandle(nint hAny);

    #endregion

    /// <summary>
    /// Initializes a new instance of <see cref="MsiMetadataExtractor"/>.
    /// </summary>
    /// <param name="logger">Optional logger for diagnostic messages.</param>
    public MsiMetadataExtractor(ILogger? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Extracts metadata from an MSI file.
    /// </summary>
    /// <param name="msiFilePath">Full path to the MSI file.</param>
    /// <returns>MSI metadata extraction result.</returns>
    public MsiMetadataResult Extract(string msiFilePath)
    {
        // A null path throws, unlike a missing file or wrong extension, which return an invalid
        // result.
        ArgumentNullException.ThrowIfNull(msiFilePath);

        if (!File.Exists(msiFilePath))
        {
            return new MsiMetadataResult
            {
                IsValid = false,
                Error = "File not found: " + msiFilePath,
            };
        }

        string ext = Path.GetExtension(msiFilePath);
        // The comparison ignores case, so "setup.MSI" passes while "setup.msp" is rejected without
        // the file being opened.
        if (!ext.Equals(".msi", StringComparison.OrdinalIgnoreCase))
        {
            return new MsiMetadataResult
            {
                IsValid = false,
                Error = "Not an MSI file (extension: " + ext + ")",
            };
        }

        // Any exception thrown while opening or querying is logged when a logger exists and turned
        // into an invalid result carrying the exception message.
        try
        {
            return ExtractInternal(msiFilePath);
        }
        catch (Exception ex)
        {
            _logger?.Warning("MSI metadata extraction failed for " + msiFilePath, ex);
            return new MsiMetadataResult
            {
                IsValid = false,
                Error = "MSI extraction failed: " + ex.Message,
            };
        }
    }

    private MsiMetadataResult ExtractInternal(string msiFilePath)
    {
        // The raw numeric return code goes into the Error text. No handle exists on this path, so
        // it returns before the try that closes the database.
        uint result = MsiOpenDatabase(msiFilePath, MSIDBOPEN_READONLY, out nint database);
        if (result != ERROR_SUCCESS)
        {
            return new MsiMetadataResult
            {
                IsValid = false,
                Error = $"MsiOpenDatabase failed with error: {result}",
            };
        }

        try
        {
            // Each property runs its own query, so one missing property yields null for that field
            // without stopping the others.
            string? upgradeCode = QueryPropertyString(database, "UpgradeCode");
            string? productCode = QueryPropertyString(database, "ProductCode");
            string? productVersion = QueryPropertyString(database, "ProductVersion");
            string? productName = QueryPropertyString(database, "ProductName");
            string? manufacturer = QueryPropertyString(database, "Manufacturer");

            Guid? upgradeCode2 = ParseGuid(upgradeCode);
            Guid? productCode2 = ParseGuid(productCode);

            string? warning = null;
            // Only an UpgradeCode that is absent or not a GUID produces a Warning. A missing
            // ProductCode or other property still gives IsValid true with no warning.
            if (!upgradeCode2.HasValue)
            {
                warning = "UpgradeCode not found in MSI Property table";
            }

            return new MsiMetadataResult
            {
                IsValid = true,
                UpgradeCode = upgradeCode2,
                ProductCode = productCode2,
                ProductVersion = productVersion,
                ProductName = productName,
                Manufacturer = manufacturer,
                Warning = warning,
            };
        }
        finally
        {
            MsiCloseHandle(database);
        }
    }

    private static string? QueryPropertyString(nint database, string propertyName)
    {
        // Backticks quote the table and column identifiers, and the property name becomes a quoted
        // string literal, for example WHERE `Property` = 'ProductVersion'.
        string query = "SELECT `Value` FROM `Property` WHERE `Property` = '" + propertyName + "'";
        uint result = MsiDatabaseOpenView(database, query, out nint view);
        if (result != ERROR_SUCCESS)
        {
            return null;
        }

        try
        {
            result = MsiViewExecute(view, IntPtr.Zero);
            if (result != ERROR_SUCCESS)
            {
                return null;
            }

            // Only the first row is fetched. Any non-success code, including the one returned when
            // the view has no rows, makes the property read as null.
            result = MsiViewFetch(view, out nint record);
            if (result != ERROR_SUCCESS)
            {
                return null; // No rows returned
            }

            try
            {
                // Values must fit in 255 characters plus the terminator. Otherwise the call
                // returns a non-success code and the property is treated as absent.
                uint bufferSize = 256;
                StringBuilder buffer = new StringBuilder((int)bufferSize);
                result = MsiRecordGetString(record, 1, buffer, ref bufferSize);
                if (result != ERROR_SUCCESS)
                {
                    return null;
                }

                string value = buffer.ToString();
                // Empty and whitespace-only values are reported as null, the same as a missing
                // row.
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
            finally
            {
                MsiCloseHandle(record);
            }
        }
        finally
        {
            MsiCloseHandle(view);
        }
    }

    /// <summary>
    /// Guid.TryParse accepts the braced form MSI uses, so "{12345678-1234-1234-1234-123456789ABC}"
    /// parses, while text such as "none" returns null instead of throwing.
    /// </summary>
    private static Guid? ParseGuid(string? guidString)
    {
        if (string.IsNullOrWhiteSpace(guidString))
        {
            return null;
        }

        if (Guid.TryParse(guidString, out Guid result))
        {
            return result;
        }

        return null;
    }
}
