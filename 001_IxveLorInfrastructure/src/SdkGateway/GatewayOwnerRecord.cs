using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security;
using System.Text;
using System.Text.Json;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>
/// Who owns the SDK Gateway pipe: the process id, its start time in UTC, its session, the name of its executable and
/// the instance suffix it was started with.
/// </summary>
public sealed record GatewayOwnerRecord(
    int ProcessId,
    DateTime ProcessStartTimeUtc,
    int SessionId,
    string ProcessName,
    string InstanceSuffix);

/// <summary>
/// Stores the record of who owns the SDK Gateway pipe, so that a later process can tell whether a live owner is a
/// slipped panel or a legitimate one before anything is killed.
/// </summary>
/// <remarks>
/// <para>
/// The record is read and written with plain file and JSON calls rather than through the private SDK.
/// </para>
/// <para>
/// The process's start time is stored beside the pid, in UTC ticks, so that a pid handed on to another process is
/// not mistaken for the recorded owner.
/// </para>
/// <para>
/// The file name is built from the pipe name and the session, so each session keeps its own record.
/// </para>
/// </remarks>
public sealed class GatewayOwnerRecordStore
{
    /// <summary>
    /// The key names are the on-disk format; renaming one makes every existing record read back as
    /// unreadable rather than missing.
    /// </summary>
    private const string ProcessIdKey = "pid";
    private const string StartTicksKey = "startUtcTicks";
    private const string SessionKey = "session";
    private const string NameKey = "name";
    private const string SuffixKey = "suffix";

    /// <summary>
    /// The folder the records live in when the caller does not point elsewhere.
    /// </summary>
    public static string DefaultDirectory { get; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IxveLor",
            "runtime");

    public GatewayOwnerRecordStore(string directory, string pipeName, int sessionId)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new ArgumentException("A directory is required for the owner record.", nameof(directory));
        }

        if (string.IsNullOrWhiteSpace(pipeName))
        {
            throw new ArgumentException("A pipe name is required for the owner record.", nameof(pipeName));
        }

        Directory = directory;
        // Example: pipe name "a/b" in session 3 gives "a_b.3.json" on Windows, where '/' is not
        // allowed in a file name.
        FilePath = Path.Combine(directory, $"{Sanitize(pipeName)}.{sessionId}.json");
    }

    public string Directory { get; }

    public string FilePath { get; }

    /// <summary>
    /// Writes the record, replacing any previous one. A failed write is logged and reported to the caller.
    /// </summary>
    /// <returns>True when the record is on disk.</returns>
    public bool Write(GatewayOwnerRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        try
        {
            System.IO.Directory.CreateDirectory(Directory);

            // Write beside the destination and move into place, so a concurrent reader never sees a half-written
            // record as if the pipe were unowned.
            string temporary = FilePath + ".tmp";
            System.IO.File.WriteAllText(temporary, Serialize(record));
            // Overwrite is required because a previous record is normally present; without it the
            // move throws and the write reports false.
            System.IO.File.Move(temporary, FilePath, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            IpcDiagLog.Write(exception, "Could not write the gateway owner record at " + FilePath);
            return false;
        }
    }

    public OwnerRecordRead Read()
    {
        try
        {
            // An absent file is the only path that yields Missing; every other failure below
            // yields Unreadable.
            if (!File.Exists(FilePath))
            {
                return OwnerRecordRead.Missing;
            }

            GatewayOwnerRecord? record = Deserialize(File.ReadAllText(FilePath));
            // A zero or negative pid or a blank name cannot identify a process, so such a record
            // counts as unreadable rather than as no owner.
            return record is null || record.ProcessId <= 0 || string.IsNullOrWhiteSpace(record.ProcessName)
                ? OwnerRecordRead.Unreadable
                : OwnerRecordRead.Found(record);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or SecurityException
                or JsonException or NotSupportedException or InvalidOperationException or ArgumentException)
        {
            IpcDiagLog.Write(exception, "Could not read the gateway owner record at " + FilePath);
            return OwnerRecordRead.Unreadable;
        }
    }

    /// <summary>
    /// Removes the record if and only if it is still ours, working out that it is by reading the file back rather
    /// than remembering what we wrote, so that a record written by a later owner is left alone.
    /// </summary>
    public void DeleteIfOwnedBy(ProcessIdentity self)
    {
        ArgumentNullException.ThrowIfNull(self);

        OwnerRecordRead current = Read();
        if (current.State != OwnerRecordReadState.Found || current.Record is null)
        {
            return;
        }

        // Both pid and start time must match; a record left by an earlier process that held our
        // pid is not ours to remove.
        if (current.Record.ProcessId != self.Id || current.Record.ProcessStartTimeUtc != self.StartTimeUtc)
        {
            return;
        }

        try
        {
            File.Delete(FilePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            IpcDiagLog.Write(exception, "Could not delete the gateway owner record at " + FilePath);
        }
    }

    /// <summary>
    /// Writes the record one property at a time with a plain JSON writer, so what ends up in the file is exactly the
    /// five fields and nothing else.
    /// </summary>
    private static string Serialize(GatewayOwnerRecord record)
    {
        using MemoryStream stream = new();
        using (Utf8JsonWriter writer = new(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber(ProcessIdKey, record.ProcessId);
            // Stored in UTC ticks so that the comparison on read does not depend on the local time
            // zone of writer or reader.
            writer.WriteNumber(StartTicksKey, record.ProcessStartTimeUtc.ToUniversalTime().Ticks);
            writer.WriteNumber(SessionKey, record.SessionId);
            writer.WriteString(NameKey, record.ProcessName);
            writer.WriteString(SuffixKey, record.InstanceSuffix);
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static GatewayOwnerRecord? Deserialize(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!root.TryGetProperty(ProcessIdKey, out JsonElement pid)
            || !pid.TryGetInt32(out int processId)
            || !root.TryGetProperty(StartTicksKey, out JsonElement ticks)
            || !ticks.TryGetInt64(out long startTicks)
            || startTicks < DateTime.MinValue.Ticks || startTicks > DateTime.MaxValue.Ticks
            || !root.TryGetProperty(SessionKey, out JsonElement session)
            || !session.TryGetInt32(out int sessionId)
            || !root.TryGetProperty(NameKey, out JsonElement name)
            || name.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        // A missing suffix is not a reason to discard the record; it reads as empty.
        string instanceSuffix = root.TryGetProperty(SuffixKey, out JsonElement suffix)
            && suffix.ValueKind == JsonValueKind.String
                ? suffix.GetString() ?? string.Empty
                : string.Empty;

        return new GatewayOwnerRecord(
            processId,
            new DateTime(startTicks, DateTimeKind.Utc),
            sessionId,
            name.GetString() ?? string.Empty,
            instanceSuffix);
    }

    /// <summary>
    /// The pipe name is sanitised before it becomes part of a file name, replacing every character a file name
    /// cannot hold.
    /// </summary>
    private static string Sanitize(string value)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        char[] chars = value.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            // Each invalid character becomes one underscore, so the length is kept, but distinct
            // pipe names can map to the same file name.
            if (Array.IndexOf(invalid, chars[i]) >= 0)
            {
                chars[i] = '_';
            }
        }

        return new string(chars);
    }
}

/// <summary>
/// What one attempt to read the owner record produced. Missing and unreadable are deliberately separate: a file that
/// is present but cannot be parsed is not an unowned pipe, so only an absent file is allowed to mean nothing is there.
/// </summary>
public sealed record OwnerRecordRead(OwnerRecordReadState State, GatewayOwnerRecord? Record)
{
    /// <summary>There is no record.</summary>
    public static OwnerRecordRead Missing { get; } = new(OwnerRecordReadState.Missing, null);

    /// <summary>There is a file where the record should be and it cannot be used; this is not the same as having none.</summary>
    public static OwnerRecordRead Unreadable { get; } = new(OwnerRecordReadState.Unreadable, null);

    /// <summary>
    /// Found is the only state that carries a record; Missing and Unreadable always have a null
    /// Record.
    /// </summary>
    public static OwnerRecordRead Found(GatewayOwnerRecord record) => new(OwnerRecordReadState.Found, record);
}
