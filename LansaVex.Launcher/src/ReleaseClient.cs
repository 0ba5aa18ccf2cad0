/*
 * Downloads the release notice and the file list it points to, and validates both before use.
 * CheckAsync reads channel.json with a 16 KiB cap and a ten-second limit. ManifestAsync validates
 * that notice again, then fetches the manifest at the exact size and SHA-256 the notice declares.
 * Every URL passes through Resolve, and every manifest path passes through ValidatePath.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace LansaVex.Launcher;

internal static class ReleaseVersion
{
    public static Version Parse(string value)
    {
        var parts = value.Split('.');
        // Accepts only three non-empty decimal fields without leading zeros: "2.0.0" passes, while
        // "2.01.0", "2.0" and "v2.0.0" throw.
        if (parts.Length != 3 || parts.Any(p => p.Length == 0 || p.Any(c => c is < '0' or > '9') || p.Length > 1 && p[0] == '0') || !Version.TryParse(value, out var version))
            throw new InvalidDataException("La versión debe tener formato major.minor.patch.");
        return version;
    }
}

internal sealed class ReleaseChannel
{
    public int SchemaVersion { get; set; } = 2;
    public string Release { get; set; } = "2.0.0";
    public int MinimumMajor { get; set; } = 2;
    public string ManifestUrl { get; set; } = string.Empty;
    public long ManifestSize { get; set; }
    public string ManifestSha256 { get; set; } = string.Empty;
}

internal sealed class ReleaseClient(HttpClient http, Uri baseAddress)
{
    private const int MaximumManifestBytes = 32 * 1024 * 1024;
    private const int MaximumChannelBytes = 16 * 1024;

    public Uri Resolve(string relative)
    {
        var resolved = new Uri(baseAddress, relative);
        // Relative values resolve against the base address, and absolute values replace it. Either
        // way the result must use HTTPS on the same host and port, with a path that starts with
        // the base path (ordinal comparison).
        if (resolved.Scheme != Uri.UriSchemeHttps || resolved.Host != baseAddress.Host || resolved.Port != baseAddress.Port || !resolved.AbsolutePath.StartsWith(baseAddress.AbsolutePath, StringComparison.Ordinal))
            throw new InvalidDataException("Dirección de actualización no permitida.");
        return resolved;
    }

    public async Task<ReleaseChannel> CheckAsync(CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        var bytes = await ReadBoundedAsync("channel.json", MaximumChannelBytes, timeout.Token);
        var channel = JsonSerializer.Deserialize<ReleaseChannel>(bytes, InstallationStore.Json) ?? throw new InvalidDataException("Canal inválido.");
        ValidateChannel(channel);
        return channel;
    }

    public void ValidateChannel(ReleaseChannel channel)
    {
        var version = ReleaseVersion.Parse(channel.Release);
        // MinimumMajor may not exceed the notice's own major version, so a notice can't require a
        // version it doesn't deliver. The hash must be exactly 64 hex digits.
        if (channel.SchemaVersion != 2 || channel.MinimumMajor < 0 || channel.MinimumMajor > version.Major || channel.ManifestSize <= 0 || channel.ManifestSize > MaximumManifestBytes || channel.ManifestSha256.Length != 64 || !channel.ManifestSha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Canal de actualización incompatible.");
        // Called only as a check that the manifest address is allowed; the resolved URI is
        // discarded.
        Resolve(channel.ManifestUrl);
    }

    public async Task<PatchManifest> ManifestAsync(ReleaseChannel channel, CancellationToken token)
    {
        ValidateChannel(channel);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        // The read cap is the declared size, so a longer body throws while it is being read. The
        // checked cast can't overflow because ValidateChannel has already limited the size to 32
        // MiB.
        var bytes = await ReadBoundedAsync(channel.ManifestUrl, checked((int)channel.ManifestSize), timeout.Token);
        // The length is compared because a shorter body gets past the cap. Case is ignored because
        // ToHexString produces upper case while the notice may use either case.
        if (bytes.Length != channel.ManifestSize || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(channel.ManifestSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("El manifiesto no superó la verificación.");
        var manifest = JsonSerializer.Deserialize<PatchManifest>(bytes, InstallationStore.Json) ?? throw new InvalidDataException("Manifiesto vacío.");
        ValidateManifest(manifest);
        if (manifest.Release != channel.Release) throw new InvalidDataException("Versiones inconsistentes.");
        return manifest;
    }

    public void ValidateManifest(PatchManifest manifest)
    {
        ReleaseVersion.Parse(manifest.Release);
        if (manifest.SchemaVersion != 2 || manifest.Files.Count == 0) throw new InvalidDataException("Manifiesto incompatible.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            ValidatePath(file.Path);
            // Duplicate detection ignores case, so "Data/a.bmd" and "data/A.bmd" collide. Sizes
            // may be zero but not negative.
            if (!paths.Add(file.Path.Replace('\\', '/')) || file.Size < 0 || file.DownloadSize < 0 || file.Sha256.Length != 64 || !file.Sha256.All(Uri.IsHexDigit) || file.Compression is not ("gzip" or "none"))
                throw new InvalidDataException("Archivo inválido en el manifiesto.");
            Resolve(file.Url);
        }
        // Each of these three names must appear as a top-level entry, matched without regard to
        // case.
        if (!new[] { "Main.exe", "MT Mu Launcher.exe", "MT Mu Updater.exe" }.All(paths.Contains))
            throw new InvalidDataException("El manifiesto no incluye todos los ejecutables necesarios.");
    }

    public static void ValidatePath(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Contains('\\')) throw new InvalidDataException("Ruta no canónica.");
        var parts = path.Split('/');
        // Rejects empty, "." and ".." segments, names ending in a dot or space, control
        // characters, device names and reserved characters. It also rejects anything under
        // .lansavex or Screenshots and the top-level config.ini, so no entry can target metadata,
        // screenshots or that settings file.
        if (parts.Any(p => string.IsNullOrWhiteSpace(p) || p is "." or ".." || p.EndsWith('.') || p.EndsWith(' ') || p.Any(char.IsControl) || IsDeviceName(p) || p.IndexOfAny(new[] { ':', '*', '?', '"', '<', '>', '|' }) >= 0) || parts[0].Equals(".lansavex", StringComparison.OrdinalIgnoreCase) || parts[0].Equals("Screenshots", StringComparison.OrdinalIgnoreCase) || path.Equals("config.ini", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Ruta protegida o inválida en el manifiesto.");
    }

    private static bool IsDeviceName(string part)
    {
        // Only the text before the first dot counts, so "nul.txt" and "COM1.log" are device names,
        // while "COM10" is not because it has five characters.
        var name = part.Split('.')[0].ToUpperInvariant();
        return name is "CON" or "PRN" or "AUX" or "NUL" || name.Length == 4 && (name.StartsWith("COM") || name.StartsWith("LPT")) && char.IsDigit(name[3]);
    }

    private async Task<byte[]> ReadBoundedAsync(string url, int maximum, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Resolve(url));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        using var input = await response.Content.ReadAsStreamAsync(token);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        while (await input.ReadAsync(buffer, token) is var read && read != 0)
        {
            // The size check comes before the write, so the buffer never grows past maximum. A
            // body of exactly maximum bytes is accepted.
            if (output.Length + read > maximum) throw new InvalidDataException("Respuesta demasiado grande.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
}
