/*
 * Stores the launcher's installation state as JSON files in a metadata folder inside the
 * installation root, and decides whether the game may start. Load reads installation.json and
 * rejects an unknown schema or a malformed release. Save writes any value to a flushed temporary
 * file and then moves it over the target. CanPlay blocks play while a transaction journal exists
 * or while the installed major version is below the recorded minimum.
 */
using System.Text.Json;

namespace LansaVex.Launcher;

internal sealed class InstallationState
{
    public int SchemaVersion { get; set; } = 2;
    public string Release { get; set; } = "2.0.0";
    public int MinimumMajor { get; set; } = 2;
    public bool LaunchFailed { get; set; }
    public ReleaseChannel? InstalledChannel { get; set; }
}

internal sealed class InstallationStore(string root)
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public string Root { get; } = Path.GetFullPath(root);
    public string Metadata
    {
        get
        {
            var target = Path.Combine(Root, ".lansavex");
            // Walks from .lansavex up through each parent until GetDirectoryName returns null, and
            // throws on any existing directory flagged as a reparse point. Directories that don't
            // exist yet are skipped.
            for (var current = target; current is not null; current = Path.GetDirectoryName(current))
                if (Directory.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("La carpeta de instalación no puede estar dentro de un enlace.");
            return target;
        }
    }
    public string JournalPath => Path.Combine(Metadata, "transaction.json");
    public bool HasTransaction => File.Exists(JournalPath);

    public InstallationState Load()
    {
        var state = Read<InstallationState>("installation.json");
        // Only schema 2 is accepted. Parse on the next line throws on a malformed release string,
        // and its result is discarded.
        if (state.SchemaVersion != 2 || state.MinimumMajor < 0) throw new InvalidDataException("Instalación incompatible. Ejecutá el instalador completo.");
        ReleaseVersion.Parse(state.Release);
        return state;
    }

    public T Read<T>(string name)
    {
        var bytes = File.ReadAllBytes(Path.Combine(Metadata, name));
        return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new InvalidDataException("No se pudo leer el estado de instalación.");
    }

    public void Save<T>(string name, T value)
    {
        Directory.CreateDirectory(Metadata);
        var final = Path.Combine(Metadata, name);
        // The value is written to name.new and then moved over the target, so a crash during the
        // write leaves the previous file in place rather than a truncated one.
        var temporary = final + ".new";
        using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(output, value, Json);
            output.Flush(flushToDisk: true);
        }
        File.Move(temporary, final, overwrite: true);
    }

    /// <summary>
    /// Example: release 2.3.1 with MinimumMajor 3 gives 2 &gt;= 3, which is false, so play is
    /// blocked. A leftover journal also blocks play.
    /// </summary>
    public bool CanPlay(InstallationState state) => !HasTransaction && ReleaseVersion.Parse(state.Release).Major >= state.MinimumMajor;
}
