/*
 * Declares the journal and manifest shapes that the updater stores as JSON, and resolves
 * manifest-relative paths to absolute paths inside a root folder.
 */
namespace LansaVex.Launcher;

internal sealed class UpdateTransaction
{
    public bool Prepared { get; set; }
    public InstallationState PreviousState { get; set; } = new();
    public PatchManifest PreviousManifest { get; set; } = new();
    /// <summary>
    /// Keyed case-insensitively by manifest path; the value records whether the file existed before
    /// the update.
    /// </summary>
    public Dictionary<string, bool> OriginalFiles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

internal sealed class PatchManifest
{
    public int SchemaVersion { get; init; }
    public string Release { get; init; } = string.Empty;
    public List<PatchFileEntry> Files { get; init; } = [];
}

internal sealed class PatchFileEntry
{
    public string Path { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public long Size { get; init; }
    public string Url { get; init; } = string.Empty;
    public string Compression { get; init; } = "gzip";
    public long DownloadSize { get; init; }
}

internal static class ManagedPath
{
    /// <summary>
    /// Rejects empty or rooted paths, converts slashes and requires the result to start with the
    /// root plus a separator. With root C:\Game, "a/../../x" resolves to C:\x and throws; the added
    /// separator keeps C:\Game2 from matching.
    /// </summary>
    public static string Resolve(string rootDirectory, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
            throw new InvalidDataException($"Ruta inválida en el manifiesto: '{relativePath}'.");
        string normalizedPath = relativePath.Replace('/', Path.DirectorySeparatorChar);
        string root = Path.GetFullPath(rootDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, normalizedPath));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"La ruta sale de la carpeta del juego: '{relativePath}'.");
        return full;
    }
}
