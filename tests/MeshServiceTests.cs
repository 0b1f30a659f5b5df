using System.Text.Json;
using Microsoft.UI.Dispatching;
using Xunit;

namespace QuataRa.Tests;

// Each job of MeshService, through the stand-in engine (stubs/meshd) that it starts from beside the tests.
// Every test has its own LocalApplicationData, so no user's state is touched; the tests of this class run
// one at a time, since that folder is set for the whole process.
public sealed class MeshServiceTests : IDisposable
{
    readonly string home = Directory.CreateTempSubdirectory("mesh-test-").FullName;
    readonly MeshService mesh = new(new DispatcherQueue());

    /// <summary>
    /// StateDir is computed again on each read, so setting the variable here takes effect for every
    /// later Start and every StateDir lookup in the test.
    /// </summary>
    public MeshServiceTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);

    public void Dispose()
    {
        // The engine is killed and waited for first because it keeps its state files in this
        // folder; the recursive delete then removes them too.
        mesh.Stop();
        Directory.Delete(home, true);
    }

    static void WaitFor(Func<bool> done)
    {
        // The condition is checked every 50 ms for up to 20 seconds; a condition that is already
        // true returns before any sleep.
        for (var until = DateTime.UtcNow.AddSeconds(20); !done(); Thread.Sleep(50))
            Assert.True(DateTime.UtcNow < until, "timed out");
    }

    void Start()
    {
        mesh.Start();
        // Start returns before the first poll, and the engine may need a few one-second rounds
        // before it answers, so Status stays null until then.
        WaitFor(() => mesh.Status != null);
    }

    // Signs in as the user's browser does: a GET of the login url.
    async Task SignIn()
    {
        // Send stores the snapshot from the POST's answer before the await ends, so the state can
        // be checked at once.
        await mesh.SignIn();
        Assert.Equal("signing-in", mesh.Status!.State);
        Assert.NotEmpty(mesh.Status.Login!.Url);
        Assert.NotEmpty(mesh.Status.Login.Code!);

        using var browser = new HttpClient();
        (await browser.GetAsync(mesh.Status.Login.Url)).EnsureSuccessStatusCode();
        WaitFor(() => mesh.Status?.State == "connected");
    }

    [Fact]
    public void Start_NewStateDir_ComesUpSignedOut()
    {
        Start();
        Assert.Equal("signed-out", mesh.Status!.State);
        Assert.Null(mesh.Status.Peers);
        Assert.Null(mesh.Problem);
    }

    [Fact]
    public async Task SignIn_BrowserGetOfTheUrl_ConnectsWithSelfAndPeers()
    {
        // The state folder does not exist before the engine first runs, so it is made here to hold
        // peers.json ahead of Start.
        Directory.CreateDirectory(MeshService.StateDir);
        List<PeerInfo> peers = [new("p1", "laptop", "darwin/arm64", ["100.64.0.2"], true, true, "192.0.2.7:41641")];
        File.WriteAllText(Path.Combine(MeshService.StateDir, "peers.json"), JsonSerializer.Serialize(peers));
        Start();
        await SignIn();
        Assert.NotNull(mesh.Status!.Self);
        Assert.Equal(["laptop"], mesh.Status.Peers!.Select(p => p.Name));
        Assert.True(File.Exists(Path.Combine(MeshService.StateDir, "device.json")));
    }

    [Fact]
    public async Task CancelSignIn_GoesBackToSignedOut()
    {
        Start();
        await mesh.SignIn();
        await mesh.CancelSignIn();
        Assert.Equal("signed-out", mesh.Status!.State);
        Assert.Null(mesh.Status.Login);
    }

    [Fact]
    public async Task DisconnectAndConnect()
    {
        Start();
        await SignIn();
        await mesh.Disconnect();
        Assert.Equal("disconnected", mesh.Status!.State);
        await mesh.Connect();
        Assert.Equal("connected", mesh.Status!.State);
    }

    [Fact]
    public async Task Connect_WhileSignedOut_ShowsTheEnginesReason_UntilACommandSucceeds()
    {
        Start();
        // The engine refuses with a non-success answer; Send puts its trimmed text into Problem
        // and leaves Status as it was.
        await mesh.Connect();
        Assert.Equal("not signed in", mesh.Problem);
        Assert.False(mesh.Busy);
        Assert.Equal("signed-out", mesh.Status!.State);

        // A successful command sets Problem back to null.
        await mesh.SignIn();
        Assert.Null(mesh.Problem);
    }

    [Fact]
    public async Task SavePrefs_ShowsInStatus_AndConnectOnStartFalseComesUpDisconnected()
    {
        Start();
        await SignIn();
        await mesh.SavePrefs(new Prefs { ConnectOnStart = false, Socks = "127.0.0.1:1080" });
        Assert.False(mesh.Status!.Prefs.ConnectOnStart);
        Assert.Equal("127.0.0.1:1080", mesh.Status.Prefs.Socks);

        // The dashboard url is taken now because Stop sets Status to null.
        var dashboard = mesh.Status.Dashboard!;
        mesh.Stop();
        Assert.Null(mesh.Status);
        using var browser = new HttpClient();
        // With the engine killed, nothing listens on its port, so the connection fails.
        await Assert.ThrowsAsync<HttpRequestException>(() => browser.GetAsync(dashboard));
        // The new engine reads device.json and prefs.json again; with ConnectOnStart false, a
        // signed-in device comes up disconnected. Start also picks a fresh port.
        Start();
        Assert.Equal("disconnected", mesh.Status!.State);
        Assert.Equal("127.0.0.1:1080", mesh.Status.Prefs.Socks);
    }

    [Fact]
    public void EngineThatEndsByItself_LeavesNoStatusAndAProblem()
    {
        // A state dir under a file can't be made, so the engine ends as soon as it starts.
        var file = Path.Combine(home, "file");
        File.WriteAllText(file, "");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", file);
        mesh.Start();
        // No snapshot ever arrives; Poll sees the exited process while it is still the current
        // engine, so it sets the problem with the exit code.
        WaitFor(() => mesh.Problem != null);
        Assert.StartsWith("The mesh engine stopped", mesh.Problem);
        Assert.Null(mesh.Status);
    }

    [Fact]
    public async Task SignOut_ForgetsTheDevice()
    {
        Start();
        await SignIn();
        await mesh.SignOut();
        Assert.Equal("signed-out", mesh.Status!.State);
        Assert.False(File.Exists(Path.Combine(MeshService.StateDir, "device.json")));
    }

    [Fact]
    public async Task OpenDashboard_OpensThePathUnderTheDashboard()
    {
        var opened = Path.Combine(home, "opened.txt");
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("XDG_OPEN_LOG", opened);
        // Four levels up from the test binaries is the folder that holds stubs; putting it first
        // on PATH makes the opener that .NET runs for UseShellExecute on Linux come from there.
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs")) + ":" + path);
        try
        {
            Start();
            await SignIn();
            mesh.OpenDashboard("/devices");
            // The opener runs as a separate process, so the log file may appear only after
            // OpenDashboard returns.
            WaitFor(() => File.Exists(opened));
            Assert.Equal([mesh.Status!.Dashboard + "/devices"], File.ReadAllLines(opened));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
