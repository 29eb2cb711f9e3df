using System.Reflection;
using App.Json;
using IxveLor.SDK.Settings;

namespace Licensing;

/// <summary>
/// Writes a product's cloud-settings changes as outbox records for the panel's sync service: the
/// content goes to a <c>.bin</c> file, then the record itself to the <c>.json</c> beside it, so
/// the panel never sees a record without its content.
/// </summary>
internal sealed class SettingsSnapshotWriter
{
    private static int sequence;

    private static string? version;

    private readonly string productKey;

    internal SettingsSnapshotWriter(string productKey)
    {
        this.productKey = productKey;
    }

    /// <summary>The SDK version: the informational version without its build suffix.</summary>
    internal static string GetVersion()
    {
        return version ??= ReadVersion();
    }

    private static string ReadVersion()
    {
        Assembly assembly = typeof(SettingsSnapshotWriter).Assembly;
        string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(informational))
        {
            int plus = informational.IndexOf('+');
            return plus >= 0 ? informational.Substring(0, plus) : informational;
        }

        return assembly.GetName().Version?.ToString() ?? "0.0.0";
    }

    /// <summary>
    /// Queues one operation (Put with content, Delete without) for the signed-in user. Returns the
    /// record's path, or <c>null</c> when there is no signed-in user or the write failed.
    /// </summary>
    internal string? Write(CloudSettingsScope scope, Guid? accountId, string key, string operation, long? baseVersion, byte[]? content, List<CloudSettingsFieldDifference>? differences)
    {
        Guid? userId = InstallationIdProvider.GetInstallationId();
        if (!userId.HasValue)
        {
            return null;
        }

        try
        {
            Guid clientOpId = Guid.NewGuid();
            string name = CloudSettingsStorage.BuildTempName(clientOpId.ToString("N"), Interlocked.Increment(ref sequence));
            string recordPath = Path.Combine(CloudSettingsStorage.GetLockPath(userId.Value), name + ".json");
            if (content != null)
            {
                CloudSettingsStorage.WriteBytesAtomic(Path.ChangeExtension(recordPath, ".bin"), content);
            }

            string json = JsonCodec.Build(writer =>
            {
                writer.AddInt("formatVersion", CloudSettingsStorage.CurrentFormatVersion);
                writer.AddString("productKey", productKey);
                writer.AddInt("scope", (int)scope);
                writer.AddGuid("accountId", accountId);
                writer.AddString("key", key);
                writer.AddString("op", operation);
                writer.AddLong("baseVersion", baseVersion);
                writer.AddString("sha256", content == null ? null : CloudSettingsStorage.ComputeSha256Hex(content));
                writer.AddLong("size", content?.LongLength ?? 0L);
                writer.AddDateTime("createdAtUtc", DateTime.UtcNow);
                writer.AddInt("hostProcessId", Environment.ProcessId);
                writer.AddString("sdkVersion", GetVersion());
                writer.AddGuid("clientOpId", clientOpId);
                writer.AddArray("differences", differences, (item, difference) =>
                {
                    item.AddString("field", difference.Field);
                    item.AddString("local", difference.LocalValue);
                    item.AddString("cloud", difference.CloudValue);
                });
            });
            CloudSettingsStorage.WriteTextAtomic(recordPath, json);
            return recordPath;
        }
        catch (Exception ex)
        {
            IxveLor.SDK.IxveLorLicense.WriteDiagnostic("[IxveLor Cloud Settings] outbox write failed: " + ex.Message);
            return null;
        }
    }
}
