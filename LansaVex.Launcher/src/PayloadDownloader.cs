/*
 * Fetches one manifest file into a cache named after its hash, reusing a cached copy whose size
 * and SHA-256 already match. A download streams into a .download file capped at the listed
 * download size. ExtractAsync then either unpacks it as gzip or copies it as is into a .new file,
 * hashing as it goes. Only a result with the right size and hash is moved into the cache path.
 * Failed network or I/O attempts are retried up to three times.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace LansaVex.Launcher;

internal sealed class PayloadDownloader(HttpClient http, ReleaseClient client, string cache)
{
    private const int BufferSize = 128 * 1024;
    private const int MaximumAttempts = 3;

    public async Task<string> FetchAsync(PatchFileEntry file, Action<int> report, CancellationToken token)
    {
        Directory.CreateDirectory(cache);
        // The name is the lowercased expected hash, as Apply reads it, so files with the same
        // content share one cache entry.
        var path = Path.Combine(cache, file.Sha256.ToLowerInvariant());
        if (await MatchesAsync(path, file, token)) return path;
        for (var attempt = 1; attempt <= MaximumAttempts; attempt++)
        {
            try { await DownloadAsync(file, path, report, token); return path; }
            catch (Exception error) when (attempt < MaximumAttempts && error is HttpRequestException or IOException or TaskCanceledException && !token.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(400 * attempt), token);
            }
        }
        throw new IOException("No se pudo descargar una descarga.");
    }

    private async Task DownloadAsync(PatchFileEntry file, string path, Action<int> report, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        using var response = await http.GetAsync(client.Resolve(file.Url), HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        var compressed = path + ".download";
        using (var output = new FileStream(compressed, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
        {
            using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
            var buffer = new byte[BufferSize];
            while (await input.ReadAsync(buffer, timeout.Token) is var read && read > 0)
            {
                if (output.Length + read > file.DownloadSize) throw new InvalidDataException("Descarga demasiado grande.");
                await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                // report receives the byte count of each chunk, not a running total.
                report(read);
            }
            // A short body is rejected as well as a long one.
            if (output.Length != file.DownloadSize) throw new InvalidDataException("Descarga incompleta.");
        }
        await ExtractAsync(compressed, path + ".new", file, timeout.Token);
        // The cache file is replaced only after extraction has passed its size and hash checks,
        // and the .download file is removed afterwards.
        File.Move(path + ".new", path, overwrite: true);
        File.Delete(compressed);
    }

    private static async Task ExtractAsync(string source, string destination, PatchFileEntry file, CancellationToken token)
    {
        using var input = File.OpenRead(source);
        using Stream content = file.Compression == "gzip" ? new GZipStream(input, CompressionMode.Decompress) : input;
        using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[BufferSize];
        while (await content.ReadAsync(buffer, token) is var read && read > 0)
        {
            // Size caps the decompressed output, so a gzip body that expands beyond the listed
            // size stops before more is written.
            if (output.Length + read > file.Size) throw new InvalidDataException("Archivo descomprimido demasiado grande.");
            await output.WriteAsync(buffer.AsMemory(0, read), token);
            hash.AppendData(buffer, 0, read);
        }
        if (output.Length != file.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("El archivo descargado está corrupto.");
        output.Flush(flushToDisk: true);
    }

    public static async Task<bool> MatchesAsync(string path, PatchFileEntry file, CancellationToken token)
    {
        // The length check runs first, so a file of the wrong size is never hashed.
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
        using var input = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(input, token);
        return Convert.ToHexString(hash).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
