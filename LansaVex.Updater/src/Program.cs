/*
 * Waits for the launcher process to exit, then runs an install or repair and reopens the launcher.
 * Main expects three arguments: the install folder, the parent process id, and a mode where
 * "repair" selects repair. It holds a named mutex while UpdaterForm runs, then starts the launcher
 * executable with --defer-update. UpdaterForm starts the work when it is shown and updates its
 * label and bar from progress reports. Cancellation is allowed until a report marks the applying
 * phase.
 */
using System.Diagnostics;
using LansaVex.Launcher;

namespace LansaVex.Updater;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // The second argument must parse as an int process id; any other argument count or format
        // shows a hint and exits.
        if (args.Length != 3 || !int.TryParse(args[1], out var parentPid))
        {
            MessageBox.Show("Abrí PRIRONOR Mu Launcher para actualizar o reparar el juego.", "PRIRONOR Mu");
            return;
        }
        try
        {
            // GetProcessById throws ArgumentException when no such process runs, so a parent that
            // has already exited is accepted; a timeout or any other error is shown and ends the
            // program.
            using var parent = Process.GetProcessById(parentPid);
            // HasExited is polled because Mono's WaitForExit returns at once for a process it did
            // not start.
            if (!SpinWait.SpinUntil(() => parent.HasExited, 30_000)) throw new IOException("El launcher sigue abierto.");
        }
        catch (ArgumentException) { }
        catch (Exception e)
        {
            MessageBox.Show(e.Message, "PRIRONOR Mu");
            return;
        }

        // The mutex is requested as initially owned, so owned is false only when another holder
        // has it.
        using var mutex = new Mutex(true, "Local\\LansaVex.Launcher", out var owned);
        if (!owned)
        {
            MessageBox.Show("Cerrá el otro launcher antes de actualizar.");
            return;
        }
        using var form = new UpdaterForm(Path.GetFullPath(args[0]), args[2] == "repair");
        Application.Run(form);
        // ReleaseMutex must run on the thread that acquired the mutex, and here it runs before the
        // relaunch.
        mutex.ReleaseMutex();
        var info = new ProcessStartInfo(Path.Combine(args[0], "MT Mu Launcher.exe"))
        {
            WorkingDirectory = args[0],
            UseShellExecute = false,
        };
        info.ArgumentList.Add("--defer-update");
        try
        {
            Process.Start(info)?.Dispose();
        }
        catch (Exception e)
        {
            MessageBox.Show("No se pudo volver a abrir el launcher: " + e.Message);
        }
    }
}

internal sealed class UpdaterForm : Form
{
    private readonly string _root;
    private readonly bool _repair;
    private readonly Label _status = new() { Dock = DockStyle.Top, Height = 80, Padding = new Padding(15) };
    private readonly ProgressBar _progress = new() { Dock = DockStyle.Top, Height = 24 };
    private readonly Button _cancel = new() { Text = "Omitir / cancelar", Dock = DockStyle.Bottom, Height = 40 };
    private readonly CancellationTokenSource _cancellation = new();
    private bool _running;
    private bool _applying;

    public UpdaterForm(string root, bool repair)
    {
        _root = root;
        _repair = repair;
        Text = repair ? "PRIRONOR Mu — Reparar" : "PRIRONOR Mu — Actualizar";
        ClientSize = new Size(540, 180);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(_progress);
        Controls.Add(_status);
        Controls.Add(_cancel);
        _cancel.Click += (_, _) => _cancellation.Cancel();
        // While work runs, closing is refused; outside the apply phase it requests cancellation
        // instead, and the finally in RunAsync closes the form once the work unwinds.
        FormClosing += (_, e) =>
        {
            if (!_running) return;
            e.Cancel = true;
            if (!_applying) _cancellation.Cancel();
        };
        Shown += async (_, _) => await RunAsync();
    }

    private async Task RunAsync()
    {
        _running = true;
        try
        {
            // Only the count is needed, so the handles are disposed at once; any process named
            // Main blocks the run.
            var running = Process.GetProcessesByName("Main");
            foreach (var process in running) process.Dispose();
            if (running.Length > 0)
                throw new IOException("Cerrá el juego antes de actualizar o reparar.");
            // An infinite timeout avoids HttpClient's default 100-second limit on long downloads,
            // leaving cancellation to the token.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            {
                Timeout = Timeout.InfiniteTimeSpan,
            };
            var client = new ReleaseClient(http, new Uri("https://updates.example/patch/v2/"));
            var updater = new TransactionalUpdater(new InstallationStore(_root), client, http);
            // Progress is created on the UI thread, so ShowProgress runs there even though the
            // updater runs inside Task.Run.
            var progress = new Progress<TransferProgress>(ShowProgress);
            // An OperationCanceledException closes the form without a message.
            await Task.Run(() => updater.RunAsync(_repair, progress, _cancellation.Token));
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            MessageBox.Show(this, e.Message, "No se pudo completar la operación", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        finally
        {
            // Clearing _running first lets FormClosing accept the Close call.
            _running = false;
            Close();
        }
    }

    private void ShowProgress(TransferProgress progress)
    {
        _applying = progress.Applying;
        _cancel.Enabled = !progress.Applying;
        // For example, 52428800 of 104857600 bytes gives 50; a Total of 0 shows 0 instead of
        // dividing by zero.
        _progress.Value = progress.Total > 0
            ? (int)Math.Clamp(100d * progress.Bytes / progress.Total, 0, 100)
            : 0;
        // Sizes are divided by 1048576 to show MB, and the size and speed line appears only while
        // the speed is positive.
        _status.Text = progress.BytesPerSecond > 0
            ? $"{progress.Status}\n{progress.Bytes / 1048576d:0.0} / " +
              $"{progress.Total / 1048576d:0.0} MB · {progress.BytesPerSecond / 1048576d:0.0} MB/s"
            : progress.Status;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _cancellation.Dispose();
        base.Dispose(disposing);
    }
}
