/*
 * Brings an install up to a target release as a journaled transaction. RunAsync takes an exclusive
 * lock and rolls back any interrupted transaction. It picks the channel, selects files by diffing
 * manifests or by hashing files on disk, checks disk space, and downloads payloads into a cache
 * named by hash. Apply then backs up touched files, writes the new ones and commits the state. The
 * journal Apply writes drives Recover, so a failure between backup and commit restores the
 * originals, the manifest and the state.
 */
using System.Diagnostics;

namespace LansaVex.Launcher;

internal sealed class TransactionalUpdater
{
    private InstallationStore store;
    private ReleaseClient client;
    private HttpClient http;
    private const int ParallelDownloads = 4;
    private const long FreeSpaceMargin = 64 * 1024 * 1024;

    public TransactionalUpdater(InstallationStore store, ReleaseClient client, HttpClient http)
    {
        this.store = store;
        this.client = client;
        this.http = http;
    }

    private string Backups => Path.Combine(store.Metadata, "backup");
    private string Cache => Path.Combine(store.Metadata, "payloads");

    public async Task RunAsync(bool repair, IProgress<TransferProgress> progress, CancellationToken token)
    {
        Directory.CreateDirectory(store.Metadata);
        // Held with FileShare.None for the whole run, so a second updater cannot open it until
        // this one finishes.
        using var updateLock = new FileStream(Path.Combine(store.Metadata, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Rolls back an earlier interrupted run before loading state, so the state and manifest
        // read below are the pre-update ones.
        Recover();
        var state = store.Load();
        var channel = repair ? state.InstalledChannel : await new ReleaseCheck(store, client).CheckAsync(token);
        if (channel is null)
        {
            if (repair) throw new InvalidDataException("Reinstalá el cliente para recuperar sus datos de versión.");
            return;
        }
        if (repair && !state.LaunchFailed) throw new InvalidOperationException("Reparar se habilita después de un fallo al iniciar.");
        var target = await client.ManifestAsync(channel, token);
        var previous = store.Read<PatchManifest>("installed-manifest.json");
        client.ValidateManifest(previous);
        // The stored manifest must match the recorded release, or the hash comparison would use
        // the wrong file list.
        if (previous.Release != state.Release) throw new InvalidDataException("Los datos de instalación no coinciden. Reinstalá el cliente.");
        var changed = await SelectChangesAsync(previous, target, repair, progress, token);
        var removed = previous.Files.Select(f => f.Path).Except(target.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase).ToList();
        CheckSpace(changed, removed);
        await DownloadAsync(changed, progress, token);
        token.ThrowIfCancellationRequested();
        progress.Report(new("Aplicando archivos. No cierres el actualizador.", 0, 0, 0, true));
        Apply(previous, target, channel, changed, removed);
        progress.Report(new("Actualización completada", 1, 1, 0, true));
    }

    /// <summary>
    /// Normal mode returns files that are new or have a different manifest hash, without reading
    /// disk. Repair mode hashes every target file on disk, reporting progress per file, and catches
    /// local corruption. Files only in the old manifest are never returned here.
    /// </summary>
    private async Task<List<PatchFileEntry>> SelectChangesAsync(PatchManifest previous, PatchManifest target, bool repair,
        IProgress<TransferProgress> progress, CancellationToken token)
    {
        var old = previous.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        var changed = new List<PatchFileEntry>();
        int index = 0;
        foreach (var file in target.Files)
        {
            token.ThrowIfCancellationRequested();
            if (!repair && (!old.TryGetValue(file.Path, out var installed) || !installed.Sha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)))
                changed.Add(file);
            if (repair)
            {
                progress.Report(new($"Reparando: {++index}/{target.Files.Count}", index, target.Files.Count, 0, false));
                if (!await PayloadDownloader.MatchesAsync(SafePath(file.Path), file, token)) changed.Add(file);
            }
        }
        return changed;
    }

    private async Task DownloadAsync(List<PatchFileEntry> files, IProgress<TransferProgress> progress, CancellationToken token)
    {
        // Entries sharing a hash need one download, since the cache file is named by the
        // lowercased hash and Apply copies it to every path.
        var unique = files.DistinctBy(f => f.Sha256.ToLowerInvariant()).ToList();
        long total = unique.Sum(f => f.DownloadSize), bytes = 0;
        var watch = Stopwatch.StartNew(); var downloader = new PayloadDownloader(http, client, Cache);
        await Parallel.ForEachAsync(unique, new ParallelOptions { MaxDegreeOfParallelism = ParallelDownloads, CancellationToken = token },
            async (file, ct) => await downloader.FetchAsync(file, count =>
            {
                // Up to four workers report at once, so the counter is added atomically; dividing
                // by at least 0.1 s avoids a zero divisor right after start.
                long done = Interlocked.Add(ref bytes, count);
                progress.Report(new($"Descargando {file.Path}", Math.Min(done, total), total, done / Math.Max(.1, watch.Elapsed.TotalSeconds)));
            }, ct));
    }

    /// <summary>
    /// Backups need the current sizes of files about to be overwritten or deleted. Each changed
    /// file also needs three times its size plus its download size; Size 10 MiB and DownloadSize 4
    /// MiB need 34 MiB. Checked sums throw OverflowException instead of wrapping.
    /// </summary>
    private void CheckSpace(List<PatchFileEntry> changed, List<string> removed)
    {
        long backupSize = removed.Concat(changed.Select(f => f.Path)).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(SafePath).Where(File.Exists).Sum(p => new FileInfo(p).Length);
        long required = checked(changed.Sum(f => checked(f.Size * 3 + f.DownloadSize)) + backupSize + FreeSpaceMargin);
        var drive = new DriveInfo(Path.GetPathRoot(store.Root)!);
        if (drive.AvailableFreeSpace < required) throw new IOException("No hay espacio suficiente para descargar y respaldar la actualización.");
    }

    private void Apply(PatchManifest previous, PatchManifest target, ReleaseChannel channel, List<PatchFileEntry> changed, List<string> removed)
    {
        // Records which paths existed beforehand, so Recover knows whether to restore each one
        // from backup or delete it.
        var transaction = new UpdateTransaction { PreviousState = store.Load(), PreviousManifest = previous };
        foreach (string path in changed.Select(f => f.Path).Concat(removed).Distinct(StringComparer.OrdinalIgnoreCase))
            transaction.OriginalFiles[path] = File.Exists(SafePath(path));
        // Saved with Prepared false first: if backing up fails, Recover only removes backups,
        // because no install file has changed yet.
        store.Save("transaction.json", transaction);
        try
        {
            PrepareBackups(transaction);
            // Install files change after this line, so Prepared is persisted before the first
            // copy.
            transaction.Prepared = true; store.Save("transaction.json", transaction);
            foreach (var file in changed) AtomicCopy(Path.Combine(Cache, file.Sha256.ToLowerInvariant()), SafePath(file.Path));
            foreach (string path in removed) DeleteIfPresent(SafePath(path));
            var state = store.Load(); state.Release = target.Release; state.InstalledChannel = channel; state.LaunchFailed = false;
            store.Save("installed-manifest.json", target); store.Save("installation.json", state);
            // Deleting the journal commits; after it Recover does nothing. Any earlier exception
            // runs Recover and is rethrown.
            File.Delete(store.JournalPath);
            CleanBackups(transaction);
        }
        catch { Recover(); throw; }
    }

    private void PrepareBackups(UpdateTransaction transaction)
    {
        foreach (var (path, existed) in transaction.OriginalFiles)
            if (existed) AtomicCopy(SafePath(path), ManagedPath.Resolve(Backups, path));
    }

    /// <summary>
    /// Returns without a journal. When Prepared is set, it restores or deletes each recorded path
    /// and writes back the saved manifest and state.
    /// </summary>
    public void Recover()
    {
        if (!store.HasTransaction) return;
        var transaction = store.Read<UpdateTransaction>("transaction.json");
        if (transaction.Prepared)
        {
            foreach (var (path, existed) in transaction.OriginalFiles)
                if (existed) AtomicCopy(ManagedPath.Resolve(Backups, path), SafePath(path));
                else DeleteIfPresent(SafePath(path));
            store.Save("installed-manifest.json", transaction.PreviousManifest);
            store.Save("installation.json", transaction.PreviousState);
        }
        File.Delete(store.JournalPath);
        CleanBackups(transaction);
    }

    /// <summary>
    /// A file whose folder the player deleted is already gone, so only an existing one is deleted.
    /// </summary>
    private static void DeleteIfPresent(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }

    private void CleanBackups(UpdateTransaction transaction)
    {
        foreach (string path in transaction.OriginalFiles.Keys)
            try { File.Delete(ManagedPath.Resolve(Backups, path)); }
            catch (IOException) { }
    }

    /// <summary>
    /// After resolving inside the root, it walks up to the root and rejects any existing reparse
    /// point, so writes cannot follow a link out of the folder.
    /// </summary>
    private string SafePath(string path)
    {
        ReleaseClient.ValidatePath(path);
        string current = ManagedPath.Resolve(store.Root, path);
        for (string? p = current; p != null; p = Path.GetDirectoryName(p))
        {
            if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("La instalación contiene un enlace de archivos no permitido.");
            if (p.Equals(store.Root, StringComparison.OrdinalIgnoreCase)) break;
        }
        return current;
    }

    /// <summary>
    /// A flushed temporary file is renamed over the destination, so readers see the old file or the
    /// full new one, never a partial copy.
    /// </summary>
    private static void AtomicCopy(string source, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        string temporary = destination + ".lansavex-new";
        using (var input = File.OpenRead(source))
        using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        { input.CopyTo(output); output.Flush(true); }
        File.Move(temporary, destination, true);
    }
}

internal sealed record TransferProgress(string Status, long Bytes, long Total, double BytesPerSecond, bool Applying = false);
