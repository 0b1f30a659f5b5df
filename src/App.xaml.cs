/*
 * Runs the app from the notification area. At launch it builds a MeshService on the UI thread's
 * dispatcher queue, a main window, and a tray icon, then redraws the icon, tooltip and menu from
 * the service's Status on every PropertyChanged. The window is shown at startup only on first run
 * (no device.json in the state directory) or when "--show" is on the command line. XAML, app,
 * AppDomain and unobserved-task errors all go to LogCrash.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using H.NotifyIcon;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace QuataRa;

public partial class App : Application
{
    TaskbarIcon? tray;
    MainWindow? window;
    MeshService? mesh;
    Icon? iconOn, iconOff;
    MenuFlyoutItem? toggleItem, signInItem;

    public App()
    {
        InitializeComponent();
        // XAML resource and binding failures are logged like crashes, not just reported to a
        // debugger.
        DebugSettings.XamlResourceReferenceFailed += (_, e) => LogCrash(new Exception($"XAML resource: {e.Message}"));
        DebugSettings.BindingFailed += (_, e) => LogCrash(new Exception($"XAML binding: {e.Message}"));
        UnhandledException += (_, e) => LogCrash(new Exception(e.Message, e.Exception));
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogCrash(e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => { LogCrash(e.Exception); e.SetObserved(); };
    }

    /// <summary>
    /// Appends one line per error: a round-trip local timestamp, then the exception's full text.
    /// Any failure while writing is swallowed, so logging never throws from inside another handler.
    /// </summary>
    public static void LogCrash(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(MeshService.LogDir);
            File.AppendAllText(Path.Combine(MeshService.LogDir, "app.log"), $"{DateTime.Now:O} {ex}\n");
        }
        catch { }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Logs and then rethrows, so a failed launch is recorded but still ends the app.
        try { Launch(); }
        catch (Exception ex) { LogCrash(ex); throw; }
    }

    void Launch()
    {
        mesh = new MeshService(DispatcherQueue.GetForCurrentThread());
        window = new MainWindow(mesh, Quit);
        CreateTray();
        // Subscribed before Start, so any change that Start raises reaches the tray.
        mesh.PropertyChanged += (_, _) => UpdateTray();
        mesh.Start();

        var first = !File.Exists(Path.Combine(MeshService.StateDir, "device.json"));
        if (first || Environment.GetCommandLineArgs().Contains("--show")) window.ShowAndActivate();
    }

    void CreateTray()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "Assets");
        iconOn = new Icon(Path.Combine(dir, "TrayOn.ico"));
        iconOff = new Icon(Path.Combine(dir, "TrayOff.ico"));

        toggleItem = new MenuFlyoutItem { Text = "Connect" };
        // Chooses by IsOn: it disconnects when on and connects otherwise. With no service it does
        // nothing.
        toggleItem.Click += async (_, _) => { if (mesh?.Status?.IsOn == true) await mesh.Disconnect(); else if (mesh != null) await mesh.Connect(); };
        signInItem = new MenuFlyoutItem { Text = "Sign in…" };
        signInItem.Click += async (_, _) => { if (mesh != null) await mesh.SignIn(); };

        var open = new MenuFlyoutItem { Text = "Open ZALROVO Mesh" };
        open.Click += (_, _) => window?.ShowAndActivate();
        var dash = new MenuFlyoutItem { Text = "Open Dashboard" };
        dash.Click += (_, _) => mesh?.OpenDashboard("");
        var quit = new MenuFlyoutItem { Text = "Quit ZALROVO Mesh" };
        quit.Click += (_, _) => Quit();

        var menu = new MenuFlyout();
        menu.Items.Add(toggleItem);
        menu.Items.Add(signInItem);
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(open);
        menu.Items.Add(dash);
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(quit);

        tray = new TaskbarIcon
        {
            ToolTipText = "ZALROVO Mesh",
            Icon = iconOff,
            ContextMenuMode = ContextMenuMode.PopupMenu,
            ContextFlyout = menu,
            LeftClickCommand = new Command(() => window?.ShowAndActivate()),
            NoLeftClickDelay = true,
        };
        // Creates the icon without adding it to any XAML tree, so it appears even when no window
        // is shown.
        tray.ForceCreate(enablesEfficiencyMode: true);
        UpdateTray();
    }

    void UpdateTray()
    {
        // Does nothing until the tray and both state-dependent menu items exist.
        if (tray == null || toggleItem == null || signInItem == null) return;
        var s = mesh?.Status;
        // Only "connected" gets the on icon; "connecting", for example, keeps the off icon.
        var connected = s?.State == "connected";
        tray.Icon = connected ? iconOn : iconOff;
        // A null status or any unlisted state reads as not signed in.
        tray.ToolTipText = s?.State switch
        {
            "connected" => $"ZALROVO Mesh: connected as {s.Self?.Name}",
            "connecting" => "ZALROVO Mesh: connecting…",
            "disconnected" => "ZALROVO Mesh: disconnected",
            "signing-in" => "ZALROVO Mesh: waiting for sign-in",
            "stopping" => "ZALROVO Mesh: disconnecting…",
            _ => "ZALROVO Mesh: not signed in",
        };
        // Exactly one of the two items is visible. The toggle shows when IsSignedIn is true, and
        // sign-in shows otherwise, including when the status is null.
        toggleItem.Visibility = s?.IsSignedIn == true ? Visibility.Visible : Visibility.Collapsed;
        toggleItem.Text = s?.IsOn == true ? "Disconnect" : "Connect";
        signInItem.Visibility = s?.IsSignedIn == true ? Visibility.Collapsed : Visibility.Visible;
    }

    void Quit()
    {
        mesh?.Stop();
        tray?.Dispose();
        window?.CloseForReal();
        Exit();
    }

    /// <summary>
    /// Wraps the left-click action as an ICommand that can always execute and never raises
    /// CanExecuteChanged.
    /// </summary>
    sealed class Command(Action run) : System.Windows.Input.ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => run();
    }
}
