namespace IxveLor.Infrastructure.Installation;

/// <summary>Streams a release file from its download link to disk.</summary>
public static class BundleDownload
{
    /// <summary>
    /// Downloads <paramref name="url"/> into <paramref name="path"/> (written beside it first and moved
    /// into place when complete); a non-success status throws <see cref="HttpRequestException"/>.
    /// </summary>
    public static async Task ToFileAsync(HttpClient http, string url, string path, CancellationToken ct,
        Action<long, long?>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(http);
        if (string.IsNullOrWhiteSpace(url)) throw new HttpRequestException("The release has no download link");

        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        var partial = path + ".part";
        await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (var target = File.Create(partial))
        {
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                done += read;
                progress?.Invoke(done, total);
            }
        }

        File.Move(partial, path, overwrite: true);
    }
}
