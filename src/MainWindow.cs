/*
 * Mirrors the state of a MeshService into the window's widgets and sends user actions back to it.
 * The constructor subscribes Refresh to every mesh PropertyChanged, and each call redraws the
 * whole UI from mesh.Status and mesh.Problem. While Refresh writes to controls it sets the
 * updating flag, so the switch's Toggled handler ignores changes the code made itself. Closing the
 * window normally only hides it, and CloseForReal sets the closing flag to let a real close
 * through. Sharing settings are not overwritten by polls while that panel is visible, and are only
 * sent to the mesh on Apply.
 */
using System.Collections.ObjectModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace QuataRa;

public sealed partial class MainWindow : Window
{
    readonly MeshService mesh;
    readonly Action quit;
    /// <summary>
    /// Bound to PeerList. Refresh replaces its contents only when the peer sequence differs, so an
    /// unchanged poll leaves the list alone.
    /// </summary>
    readonly ObservableCollection<PeerInfo> peers = [];

    /// <summary>
    /// True only while Refresh runs. OnSwitch_Toggled checks it so that setting IsOn from code does
    /// not call Connect or Disconnect.
    /// </summary>
    bool updating;
    /// <summary>
    /// Set only by CloseForReal. It stops the Closing handler from cancelling the close.
    /// </summary>
    bool closing;

    public MainWindow(MeshService mesh, Action quit)
    {
        this.mesh = mesh;
        this.quit = quit;

        InitializeComponent();

        // Custom title bar; the TitleBar grid is the drag handle.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBar);

        AppWindow.Resize(new SizeInt32(900, 640));

        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"));

        PeerList.ItemsSource = peers;

        // Closing the window hides it; the tray icon decides when the
        // process actually ends.
        AppWindow.Closing += (_, e) =>
        {
            // After CloseForReal the close is not cancelled, so the window really closes.
            if (closing) return;
            e.Cancel = true;
            AppWindow.Hide();
        };

        // Any property change triggers a full redraw, whichever property changed.
        mesh.PropertyChanged += (_, _) => Refresh();
        Refresh();
    }

    // ─── Window ────────────────────────────────────

    /// <summary>
    /// Shows the window again, restoring it first if it was minimized.
    /// </summary>
    public void ShowAndActivate()
    {
        AppWindow.Show();
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } p)
            p.Restore();
        Activate();
    }

    /// <summary>
    /// The flag must be set before Close, or the Closing handler would cancel and just hide the
    /// window.
    /// </summary>
    public void CloseForReal()
    {
        closing = true;
        Close();
    }

    /// <summary>
    /// Returns the online brush when connected, the pending brush when online but not connected,
    /// and the low-contrast brush otherwise. For example, (false, true) gives PendingBrush.
    /// </summary>
    public static Brush DotBrush(bool connected, bool online) => Application.Current.Resources[
        connected ? "OnlineBrush"
        : online ? "PendingBrush"
        : "SystemControlForegroundBaseLowBrush"] as Brush;

    // ─── State → widgets ───────────────────────────

    void Refresh()
    {
        updating = true;
        try
        {
            var s = mesh.Status;

            // Problem banner: GUI trouble wins over engine trouble.
            ProblemBar.IsOpen = mesh.Problem != null || s?.Error != null;
            // Precedence is mesh.Problem, then the status error, then an empty string.
            ProblemBar.Message = mesh.Problem ?? s?.Error ?? "";

            // A null State means no status has arrived yet: "Starting…" unless the mesh reports a
            // problem. Every unlisted state, including "signed-out", shows "Not signed in".
            StateText.Text = s?.State switch
            {
                "connected" => "Connected",
                "connecting" => "Connecting…",
                "disconnected" => "Disconnected",
                "signing-in" => "Waiting for sign-in",
                "stopping" => "Disconnecting…",
                null => mesh.Problem == null ? "Starting…" : "Not running",
                _ => "Not signed in"
            };
            StateDot.Fill = Application.Current.Resources[
                s?.State == "connected" ? "OnlineBrush"
                : s?.State is "connecting" or "signing-in" ? "PendingBrush"
                : "SystemControlForegroundBaseLowBrush"] as Brush;

            OnSwitch.Visibility = s?.IsSignedIn == true ? Visibility.Visible : Visibility.Collapsed;
            // This is safe to set because updating is true, so the Toggled handler returns early.
            OnSwitch.IsOn = s?.IsOn ?? false;

            OnSwitch.IsEnabled = !mesh.Busy;

            SignInButton.IsEnabled = !mesh.Busy;
            SignedOutCard.Visibility = s?.State == "signed-out" ? Visibility.Visible : Visibility.Collapsed;
            SigningInCard.Visibility = s?.State == "signing-in" ? Visibility.Visible : Visibility.Collapsed;
            SignedInPanel.Visibility = s?.IsSignedIn == true ? Visibility.Visible : Visibility.Collapsed;
            CodeText.Text = s?.Login?.Code ?? "";

            var self = s?.Self;
            // With no self info, the previous name and address texts stay on screen.
            if (self != null)
            {
                SelfName.Text = self.Name;
                SelfAddress.Text = self.Addresses?.FirstOrDefault() ?? "";
                AcctName.Text = self.Name;
                // The first address fills the v4 field and the second the v6 field. A missing
                // entry shows a dash.
                AcctV4.Text = self.Addresses?.ElementAtOrDefault(0) ?? "–";
                AcctV6.Text = self.Addresses?.ElementAtOrDefault(1) ?? "–";
                AcctId.Text = self.Id;
            }

            AcctVersion.Text = s?.AppVersion ?? "–";
            SignOutButton.IsEnabled = s?.IsSignedIn ?? false;

            var on = s?.IsOn ?? false;
            OffText.Visibility = s?.IsSignedIn == true && !on ? Visibility.Visible : Visibility.Collapsed;
            // on can only be true when s is non-null, so s.Peers is only read when a status
            // exists.
            NoPeersText.Visibility = on && s.Peers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            DevicesHeader.Visibility = on && s.Peers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Swap the list only when the content actually changed.
            var fresh = on ? s.Peers : [];
            // Compares element by element using PeerInfo's equality, so the list is rebuilt only
            // when something differs.
            if (!fresh.SequenceEqual(peers))
            {
                peers.Clear();
                foreach (var p in fresh) peers.Add(p);
            }

            // While the Sharing panel is open, a poll must not undo an edit.
            if (SharingPanel.Visibility == Visibility.Collapsed)
                LoadPrefs(s?.Prefs);
        }
        finally
        {
            updating = false;
        }
    }

    /// <summary>
    /// A null prefs object leaves the controls untouched. An empty Socks string means the proxy is
    /// off, and the box is then prefilled with the default address.
    /// </summary>
    void LoadPrefs(Prefs p)
    {
        if (p == null) return;
        ProxySwitch.IsOn = p.Socks != "";
        ProxyBox.Text = p.Socks == "" ? "127.0.0.1:1055" : p.Socks;
        AutoConnectSwitch.IsOn = p.ConnectOnStart;
    }

    // ─── Navigation ────────────────────────────────

    void Nav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // Only the "devices", "sharing" and "account" tags show a panel. Any other tag hides all
        // three.
        var tag = (args.SelectedItem as NavigationViewItem)?.Tag as string;
        DevicesPanel.Visibility = tag == "devices" ? Visibility.Visible : Visibility.Collapsed;
        SharingPanel.Visibility = tag == "sharing" ? Visibility.Visible : Visibility.Collapsed;
        AccountPanel.Visibility = tag == "account" ? Visibility.Visible : Visibility.Collapsed;

        // Arriving on the tab should show the settings as they are now, not
        // wherever the last poll left them.
        if (tag == "sharing") LoadPrefs(mesh.Status?.Prefs);
    }

    // The Dashboard item opens the web console each time it's picked.
    void Nav_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        if ((args.InvokedItemContainer as NavigationViewItem)?.Tag as string == "dashboard")
            mesh.OpenDashboard("");
    }

    // ─── Status ────────────────────────────────────

    async void OnSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (updating) return;
        if (OnSwitch.IsOn) await mesh.Connect();
        else await mesh.Disconnect();
    }

    async void SignIn_Click(object sender, RoutedEventArgs e) => await mesh.SignIn();
    async void CancelSignIn_Click(object sender, RoutedEventArgs e) => await mesh.CancelSignIn();
    void OpenLogin_Click(object sender, RoutedEventArgs e)
    {
        if (mesh.Status?.Login is { } l) MeshService.OpenUrl(l.Url);
    }

    void CopySelf_Click(object sender, RoutedEventArgs e) => Copy(mesh.Status?.Self?.Addresses?.FirstOrDefault());
    /// <summary>
    /// Each peer's copy button carries the text to copy in its Tag. A missing or non-string Tag
    /// gives null, which Copy ignores.
    /// </summary>
    void CopyPeer_Click(object sender, RoutedEventArgs e) => Copy((sender as Button)?.Tag as string);
    void AddDevice_Click(object sender, RoutedEventArgs e) => mesh.OpenDashboard("/devices/add");
    void ManageDevices_Click(object sender, RoutedEventArgs e) => mesh.OpenDashboard("/devices");

    static void Copy(string text)
    {
        // Null or empty text leaves the clipboard unchanged.
        if (string.IsNullOrEmpty(text)) return;
        var p = new DataPackage();
        p.SetText(text);
        Clipboard.SetContent(p);
    }

    // ─── Sharing ───────────────────────────────────

    async void Apply_Click(object sender, RoutedEventArgs e)
    {
        var p = new Prefs
        {
            ConnectOnStart = AutoConnectSwitch.IsOn,
            Socks = ProxySwitch.IsOn
                ? string.IsNullOrWhiteSpace(ProxyBox.Text) ? "127.0.0.1:1055" : ProxyBox.Text.Trim()
                : ""
        };
        await mesh.SavePrefs(p);
    }

    // ─── Account ───────────────────────────────────

    async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // The dialog needs the window's XamlRoot to be shown. Cancel is the default button, so
        // pressing Enter does not sign out.
        var d = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Remove this PC from your mesh?",
            Content = "Your other devices will no longer be able to reach it. You can sign in again at any time.",
            PrimaryButtonText = "Sign out",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        // Only the primary button signs out. Cancel or any other dismissal does nothing.
        if (await d.ShowAsync() == ContentDialogResult.Primary) await mesh.SignOut();
    }
}
