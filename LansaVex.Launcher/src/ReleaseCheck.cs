/*
 * Compares the remote notice with the installed release, saves a raised minimum major version, and
 * returns the notice only when it offers a newer release.
 */
namespace LansaVex.Launcher;

internal sealed class ReleaseCheck(InstallationStore store, ReleaseClient client)
{
    public async Task<ReleaseChannel?> CheckAsync(CancellationToken token)
    {
        var state = store.Load();
        var remote = await client.CheckAsync(token);
        var installed = ReleaseVersion.Parse(state.Release);
        var available = ReleaseVersion.Parse(remote.Release);
        // Example: installed 2.0.0 with stored minimum 2 and a notice for 3.1.0 with minimum 3
        // gives 3, so CanPlay blocks play until 3.x is installed; with minimum 2 play stays allowed.
        state.MinimumMajor = Math.Max(state.MinimumMajor, remote.MinimumMajor);
        store.Save("installation.json", state);
        return available > installed ? remote : null;
    }
}
