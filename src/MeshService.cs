using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.UI.Dispatching;

namespace QuataRa;

/// <summary>
/// Runs the mesh engine (meshd, beside the app), polls its status snapshot and sends it the user's
/// commands. Every change of Status, Problem and Busy is raised on the UI thread, through the
/// DispatcherQueue that it was given.
/// </summary>
public sealed class MeshService(DispatcherQueue dispatcher) : INotifyPropertyChanged
{
    static string Home => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALROVO Mesh");
    public static string StateDir => Path.Combine(Home, "State");
    public static string LogDir => Path.Combine(Home, "Logs");

    readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(10) };
    Uri? api;
    Process? engine;
    CancellationTokenSource? polling;
    MeshStatus? status;
    string? problem;
    bool busy;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The engine's last snapshot; null until the first one, and once the engine has stopped.</summary>
    public MeshStatus? Status { get => status; private set => Set(ref status, value); }

    /// <summary>The app's own trouble, in a sentence; a command that succeeds clears it.</summary>
    public string? Problem { get => problem; private set => Set(ref problem, value); }

    /// <summary>True while a command is under way.</summary>
    public bool Busy { get => busy; private set => Set(ref busy, value); }

    void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        dispatcher.TryEnqueue(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)));
    }

    public void Start()
    {
        var port = FreePort();
        api = new Uri($"http://127.0.0.1:{port}/");
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "meshd.exe" : "meshd"))
        {
            ArgumentList = { "--state-dir", StateDir, "--api", $"127.0.0.1:{port}" },
            CreateNoWindow = true,
            UseShellExecute = false,
        };
        try { engine = Process.Start(start); }
        catch (Exception ex) { Problem = $"The mesh engine couldn't be started: {ex.Message}"; }
        if (engine == null) return;
        polling = new CancellationTokenSource();
        _ = Poll(engine, polling.Token);
    }

    public void Stop()
    {
        var proc = engine;
        engine = null;
        polling?.Cancel();
        if (proc != null)
        {
            proc.Kill();
            proc.WaitForExit();
            proc.Dispose();
        }
        Status = null;
    }

    async Task Poll(Process proc, CancellationToken stop)
    {
        while (true)
        {
            if (proc.HasExited)
            {
                // Stop clears engine before it ends the process, so only an engine that ended by itself gets here.
                if (engine == proc)
                {
                    Status = null;
                    Problem = $"The mesh engine stopped (exit code {proc.ExitCode}).";
                }
                return;
            }
            try
            {
                var s = await http.GetFromJsonAsync<MeshStatus>(new Uri(api!, "status"), stop);
                // The version goes up on every change, so an equal one is the snapshot already shown.
                if (s != null && engine == proc && s.Version != Status?.Version) Status = s;
            }
            catch { } // not answering yet, or going down: the next round tells
            try { await Task.Delay(1000, stop); }
            catch (OperationCanceledException) { return; }
        }
    }

    static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    public Task Connect() => Send("connect");
    public Task Disconnect() => Send("disconnect");
    public Task SignIn() => Send("login");
    public Task CancelSignIn() => Send("login/cancel");
    public Task SignOut() => Send("logout");
    public Task SavePrefs(Prefs prefs) => Send("prefs", JsonSerializer.Serialize(prefs));

    async Task Send(string command, string body = "")
    {
        Busy = true;
        try
        {
            using var answer = await http.PostAsync(new Uri(api!, command), new StringContent(body, Encoding.UTF8, "application/json"));
            if (answer.IsSuccessStatusCode)
            {
                Status = await answer.Content.ReadFromJsonAsync<MeshStatus>();
                Problem = null;
            }
            else Problem = (await answer.Content.ReadAsStringAsync()).Trim();
        }
        catch (Exception ex)
        {
            Problem = $"The mesh engine couldn't be reached: {ex.Message}";
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>Opens the dashboard followed by path, when the snapshot has a dashboard.</summary>
    public void OpenDashboard(string path)
    {
        if (Status?.Dashboard is { Length: > 0 } dashboard) OpenUrl(dashboard + path);
    }

    /// <summary>Hands the URL to the system's browser.</summary>
    public static void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
}
