/*
 * Starts the launcher in the install folder its executable lies in. Main holds the named mutex
 * that the updater also takes. LauncherForm checks for a newer release unless started with
 * --defer-update and hands a newer one over to the updater; otherwise it enables Play when CanPlay
 * allows and Repair after a failed launch. A failed check is shown and does not block play.
 */
using System.Diagnostics;

namespace LansaVex.Launcher;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        using var mutex = new Mutex(true, "Local\\LansaVex.Launcher", out var owned);
        if (!owned)
        {
            MessageBox.Show("PRIRONOR Mu ya está abierto o se está actualizando.", "PRIRONOR Mu");
            return;
        }
        using var form = new LauncherForm(Path.GetDirectoryName(Application.ExecutablePath)!, !args.Contains("--defer-update"));
        Application.Run(form);
        mutex.ReleaseMutex();
    }
}

internal sealed class LauncherForm : Form
{
    private readonly InstallationStore _store;
    private readonly bool _check;
    private readonly Label _status = new() { Dock = DockStyle.Top, Height = 80, Padding = new Padding(15) };
    private readonly Button _play = new() { Text = "Jugar", Dock = DockStyle.Bottom, Height = 40, Enabled = false };
    private readonly Button _repair = new() { Text = "Reparar", Dock = DockStyle.Bottom, Height = 40, Enabled = false };
    private InstallationState? _state;

    public LauncherForm(string root, bool check)
    {
        _store = new InstallationStore(root);
        _check = check;
        Text = "PRIRONOR Mu";
        ClientSize = new Size(540, 180);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(_status);
        Controls.Add(_repair);
        Controls.Add(_play);
        _play.Click += (_, _) => Play();
        _repair.Click += (_, _) => StartUpdater("repair");
        Shown += async (_, _) => await StartAsync();
    }

    private async Task StartAsync()
    {
        var problem = string.Empty;
        if (_check)
        {
            _status.Text = "Buscando actualizaciones…";
            try
            {
                using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
                var client = new ReleaseClient(http, new Uri("https://updates.example/patch/v2/"));
                // A newer release goes to the updater, which waits for this process to exit.
                if (await Task.Run(() => new ReleaseCheck(_store, client).CheckAsync(CancellationToken.None)) is not null)
                {
                    if (StartUpdater("update")) return;
                    problem = _status.Text + "\n";
                }
            }
            catch (Exception e)
            {
                problem = "No se pudo buscar actualizaciones: " + e.Message + "\n";
            }
        }
        try
        {
            // Loaded after the check, which may have raised the minimum major version.
            _state = _store.Load();
            _play.Enabled = _store.CanPlay(_state);
            _repair.Enabled = _state.LaunchFailed;
            _status.Text = problem + (_play.Enabled ? "El juego está listo." : "Actualizá el juego para poder jugar.");
        }
        catch (Exception e)
        {
            _status.Text = e.Message;
        }
    }

    private void Play()
    {
        try
        {
            Process.Start(new ProcessStartInfo(Path.Combine(_store.Root, "Main.exe")) { WorkingDirectory = _store.Root, UseShellExecute = false })?.Dispose();
            Close();
        }
        catch (Exception e)
        {
            _state!.LaunchFailed = true;
            _store.Save("installation.json", _state);
            _repair.Enabled = true;
            _status.Text = "No se pudo iniciar el juego: " + e.Message + "\nUsá Reparar para restaurar los archivos.";
        }
    }

    private bool StartUpdater(string mode)
    {
        using var self = Process.GetCurrentProcess();
        var info = new ProcessStartInfo(Path.Combine(_store.Root, "MT Mu Updater.exe"))
        {
            WorkingDirectory = _store.Root,
            UseShellExecute = false,
        };
        info.ArgumentList.Add(_store.Root);
        info.ArgumentList.Add(self.Id.ToString());
        info.ArgumentList.Add(mode);
        try
        {
            Process.Start(info)?.Dispose();
            Close();
            return true;
        }
        catch (Exception e)
        {
            _status.Text = "No se pudo abrir el actualizador: " + e.Message;
            return false;
        }
    }
}
