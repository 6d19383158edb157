/*
 * Runs the main window of a desktop file-transfer app that sends files and clipboard text to
 * nearby devices over Wi-Fi/LAN and moves files through an Internet relay, including a handoff
 * where a device found over Bluetooth is reached through the relay. Discovery, server and client
 * services raise events that are marshalled onto the UI thread and merged into bound collections
 * of nearby devices, recent devices, relay files and history. Three dispatcher timers drive the
 * background work: pruning stale peers and re-announcing presence, refreshing the relay file list
 * and expiry label, and polling for Bluetooth handoff offers addressed to this device. The _busy
 * flag and a single cancellation source serialize user-started transfers. In-window overlays stand
 * in for modal dialogs and are awaited through TaskCompletionSource fields. Closing the window
 * hides it to the tray, and only the tray's Exit path really closes and disposes the services.
 */
using Microsoft.Win32;
using QRCoder;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;

namespace Transferly;

public partial class MainWindow : Window
{
    /// <summary>
    /// Persistent identity of this device; its Fingerprint is used for the relay origin tag, the
    /// short label in the header and the 16-character prefix published for Bluetooth presence.
    /// </summary>
    private readonly DeviceIdentity _identity;
    private readonly RecentPeerStore _recentStore;
    private readonly TransferHistoryStore _historyStore;
    private readonly DiscoveryService _discovery;
    private readonly BluetoothDiscoveryService _bluetoothDiscovery;
    private readonly NearbyTransferServer _nearbyServer;
    private readonly NearbyTransferClient _nearbyClient;
    /// <summary>
    /// Single relay client shared by every Internet path (create, join, upload, list, download,
    /// Bluetooth offers); it is disposed only in MainWindow_Closed, after any owned session has
    /// been ended.
    /// </summary>
    private readonly RelayClient _relay = new();
    /// <summary>
    /// Files queued for sending, kept as full paths with no case-insensitive duplicates;
    /// UpdateSelectedFiles drops entries whose file no longer exists, and the on-screen list is
    /// rebuilt in the same order so its SelectedIndex maps back into this list.
    /// </summary>
    private readonly List<string> _selectedFiles = new();
    /// <summary>
    /// Every 5 seconds: removes peers not seen for 30 seconds and re-announces this device over
    /// Wi-Fi, Bluetooth and, at most every 30 seconds, relay presence.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _pruneTimer =
        new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Every 4 seconds: updates the relay expiry label and reloads the relay file list when a
    /// session exists.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _relayTimer =
        new() { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Every 3 seconds: asks the relay whether a sender found over Bluetooth has offered files to
    /// this device.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _bluetoothOfferTimer =
        new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// One of "all", "sent" or "received"; any other value shows the whole history in
    /// RefreshHistory.
    /// </summary>
    private string _historyFilter = "all";
    /// <summary>
    /// Starts at MinValue so the first PruneNearby tick after startup already counts as due;
    /// PublishBluetoothPresenceAsync resets it on every attempt.
    /// </summary>
    private DateTimeOffset _lastBluetoothPresencePublish = DateTimeOffset.MinValue;
    private Forms.NotifyIcon? _tray;
    /// <summary>
    /// Current relay session shown on the Internet page, or null when none is active.
    /// </summary>
    private RelaySession? _relaySession;
    /// <summary>
    /// True only for sessions this app created; joined sessions belong to the other device and are
    /// never ended from here.
    /// </summary>
    private bool _relayOwnsSession;
    /// <summary>
    /// Tag sent with every upload so RefreshRelayFilesAsync can hide files this device uploaded and
    /// list only incoming ones.
    /// </summary>
    private readonly string _relayOrigin;
    private bool _allowExit;
    /// <summary>
    /// Guard flag for user-started transfers; handlers that set it return early when it is already
    /// true, and PollBluetoothOfferAsync skips its tick while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// At most one incoming request waits for approval; further ones are declined in HandleIncoming
    /// until this is cleared.
    /// </summary>
    private IncomingTransferRequest? _pendingIncomingRequest;
    /// <summary>
    /// Token source for the transfer in progress; BeginActiveTransfer replaces it,
    /// EndActiveTransfer disposes it and sets it to null, and null means no outgoing transfer is
    /// running.
    /// </summary>
    private CancellationTokenSource? _activeTransferCts;
    /// <summary>
    /// Pending result of the in-window app dialog; showing a new dialog resolves an older pending
    /// one as false.
    /// </summary>
    private TaskCompletionSource<bool>? _dialogCompletion;
    /// <summary>
    /// Pending result of the route dialog; null as the result means the user cancelled.
    /// </summary>
    private TaskCompletionSource<TransferRouteChoice?>? _routeDialogCompletion;
    /// <summary>
    /// When false, Escape does not close the app dialog, which is how a required update leaves only
    /// the primary button.
    /// </summary>
    private bool _dialogCanCancel = true;
    /// <summary>
    /// Re-entrancy flag for PollBluetoothOfferAsync, needed because the timer keeps ticking while
    /// an earlier poll is still awaiting.
    /// </summary>
    private bool _bluetoothOfferPollBusy;
    /// <summary>
    /// Id of the offer currently being handled; while it is set, later ticks do not poll, so the
    /// same offer is not shown twice.
    /// </summary>
    private string? _pendingBluetoothOfferId;

    public ObservableCollection<NearbyPeer> NearbyDevices { get; } = new();
    public ObservableCollection<RecentPeer> RecentDevices { get; } = new();
    public ObservableCollection<RelayFile> RelayFiles { get; } = new();
    public ObservableCollection<TransferHistoryEntry> TransferHistory { get; } = new();

    /// <summary>
    /// Builds the services in dependency order (identity, then stores, then the services that take
    /// them), wires every event before Loaded starts anything, and fills the initial UI state.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        DataContext = this;

        _identity = DeviceIdentityStore.LoadOrCreate();
        _recentStore = new RecentPeerStore();
        _historyStore = new TransferHistoryStore();
        _discovery = new DiscoveryService(_identity, _recentStore);
        _bluetoothDiscovery = new BluetoothDiscoveryService(_identity);
        _nearbyServer = new NearbyTransferServer(_identity, _recentStore);
        _nearbyClient = new NearbyTransferClient(_identity, _recentStore);
        // Origin tag: "windows-" followed by up to the first 18 characters of the fingerprint in
        // lowercase; a fingerprint shorter than 18 characters is used whole.
        _relayOrigin = "windows-" + _identity.Fingerprint[..Math.Min(18, _identity.Fingerprint.Length)].ToLowerInvariant();

        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
        Closed += MainWindow_Closed;
        // The timers are wired here but only started in MainWindow_Loaded after the services are
        // running.
        _pruneTimer.Tick += (_, _) => PruneNearby();
        _relayTimer.Tick += async (_, _) =>
        {
            UpdateRelayExpiry();
            await RefreshRelayFilesAsync();
        };
        _bluetoothOfferTimer.Tick += async (_, _) => await PollBluetoothOfferAsync();

        // Service events are wrapped in Dispatcher.Invoke so the handlers touch controls and bound
        // collections on the UI thread, whatever thread raises the event.
        _discovery.PeerFound += peer => Dispatcher.Invoke(() => UpsertPeer(peer));
        _discovery.Error += message => Dispatcher.Invoke(() => SetStatus($"Nearby: {message}"));
        _bluetoothDiscovery.PeerFound += peer =>
        {
            Dispatcher.Invoke(() => UpsertPeer(peer));
            // The presence lookup is started without awaiting; it may later replace this entry
            // with a better alias and platform through UpsertPeer.
            _ = ResolveBluetoothPeerAsync(peer);
        };
        _bluetoothDiscovery.Error += message => Dispatcher.Invoke(() => SetStatus(message));
        _nearbyServer.Incoming += request => Dispatcher.Invoke(() => HandleIncoming(request));
        _nearbyServer.Progress += progress => Dispatcher.Invoke(() => UpdateProgress(progress));
        // Received text goes straight to the clipboard; whether the user approved it is decided
        // earlier, through the incoming request.
        _nearbyServer.TextReceived += (peer, text) => Dispatcher.Invoke(() =>
        {
            System.Windows.Clipboard.SetText(text);
            SetStatus($"Text from {peer.Alias} copied to clipboard");
        });
        _nearbyServer.FilesReceived += (peer, files) => Dispatcher.Invoke(() =>
        {
            foreach (var file in files)
                RecordHistory("Received", file.Name, peer.Alias, file.Size, file.LocalPath, "Nearby");
            RefreshHistory();
            // An outgoing transfer that is still running keeps its token and Cancel button.
            if (_activeTransferCts is null) EndActiveTransfer();
        });
        _nearbyServer.Status += message => Dispatcher.Invoke(() =>
        {
            SetStatus(message);
            // A cancellation reported by the server clears the progress UI only when no outgoing
            // transfer owns the token, matching the rule above.
            if (message.Contains("cancelled", StringComparison.OrdinalIgnoreCase) && _activeTransferCts is null) EndActiveTransfer();
            RefreshRecent();
        });
        _nearbyServer.Error += message => Dispatcher.Invoke(() => SetStatus(message));
        _nearbyClient.Progress += progress => Dispatcher.Invoke(() => UpdateProgress(progress));

        // Initial fill of lists and labels; ThisDeviceFingerprint shows the same 18-character
        // slice as the origin tag, with an ellipsis.
        RefreshRecent();
        RefreshHistory();
        UpdateSelectedFiles();
        ThisDeviceName.Text = Environment.MachineName;
        ThisDeviceVersion.Text = "Windows - Transferly " + ReleaseUpdateChecker.CurrentVersion;
        ThisDeviceFingerprint.Text = _identity.Fingerprint[..Math.Min(18, _identity.Fingerprint.Length)] + "…";
        UpdateStatusText.Text = ReleaseUpdateChecker.LastCheckedLabel();
        SetSection("send");
        SetupTray();
    }

    /// <summary>
    /// Starts services in a fixed order; if any step throws, the rest are skipped (the timers
    /// included) and only the status line shows the failure, while the update check below still
    /// runs.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await _nearbyServer.StartAsync();
            await _discovery.StartAsync();
            _bluetoothDiscovery.Start(true, true);
            // Presence is published once right away; later publishes come from PruneNearby every
            // 30 seconds or more.
            await PublishBluetoothPresenceAsync();
            _pruneTimer.Start();
            _relayTimer.Start();
            _bluetoothOfferTimer.Start();
            await _discovery.ScanAsync();
            SetStatus("Ready for Nearby - Wi-Fi / Bluetooth - " + Environment.MachineName);
        }
        catch (Exception ex)
        {
            SetStatus("Nearby startup failed: " + ex.Message);
        }

        // Fire-and-forget automatic update check; it shows no dialog when up to date or when the
        // check fails.
        _ = CheckForUpdatesAsync(manual: false);
    }

    private void ShowSend_Click(object sender, RoutedEventArgs e) => SetSection("send");
    private void ShowTransfers_Click(object sender, RoutedEventArgs e) => SetSection("transfers");
    private void ShowInternet_Click(object sender, RoutedEventArgs e) => SetSection("internet");
    private void ShowDevices_Click(object sender, RoutedEventArgs e) => SetSection("devices");

    /// <summary>
    /// Shows exactly one of the four panels and highlights its nav button; an unknown section name
    /// collapses every panel but still gets the "Send files" titles from the default switch arm.
    /// </summary>
    private void SetSection(string section)
    {
        SendPanel.Visibility = section == "send" ? Visibility.Visible : Visibility.Collapsed;
        TransfersPanel.Visibility = section == "transfers" ? Visibility.Visible : Visibility.Collapsed;
        InternetPanel.Visibility = section == "internet" ? Visibility.Visible : Visibility.Collapsed;
        DevicesPanel.Visibility = section == "devices" ? Visibility.Visible : Visibility.Collapsed;
        var navActive = (Brush)FindResource("NavActive");
        SendNavButton.Background = section == "send" ? navActive : Brushes.Transparent;
        TransfersNavButton.Background = section == "transfers" ? navActive : Brushes.Transparent;
        InternetNavButton.Background = section == "internet" ? navActive : Brushes.Transparent;
        DevicesNavButton.Background = section == "devices" ? navActive : Brushes.Transparent;
        // The refresh button only fits pages that list nearby devices.
        PageRefreshButton.Visibility = (section == "send" || section == "devices") ? Visibility.Visible : Visibility.Collapsed;
        (PageTitle.Text, PageSubtitle.Text) = section switch
        {
            "transfers" => ("Transfers", "Review sent and received files on this PC."),
            "internet" => ("Internet transfer", "Start a transfer or join one with a Transfer ID and access code."),
            "devices" => ("Devices", "Nearby, recent and trusted Transferly devices."),
            _ => ("Send files", "Drop files, then choose a nearby device or use an Internet transfer."),
        };
        // History is reloaded on entry so entries written while another page was shown appear.
        if (section == "transfers") RefreshHistory();
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
        => await CheckForUpdatesAsync(manual: true);

    /// <summary>
    /// The button's IsEnabled doubles as a re-entrancy guard, so a manual and an automatic check
    /// never run at once; any exception from the checker becomes a Failed result.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool manual)
    {
        if (!CheckUpdatesButton.IsEnabled) return;
        CheckUpdatesButton.IsEnabled = false;
        if (manual) UpdateStatusText.Text = "Checking for updates…";

        UpdateCheckResult result;
        try
        {
            result = await ReleaseUpdateChecker.CheckAsync(manual: manual);
        }
        catch
        {
            result = new UpdateCheckResult(UpdateCheckStatus.Failed, null, "Update check failed");
        }
        finally
        {
            CheckUpdatesButton.IsEnabled = true;
        }

        switch (result.Status)
        {
            case UpdateCheckStatus.Available when result.Info is not null:
                // The label is updated even when the dialog below is suppressed, so an automatic
                // check still reports the new version.
                UpdateStatusText.Text = result.Info.Version + " available · " + result.Info.UpdateType.ToUpperInvariant();
                // An automatic check does not cover an incoming request, app dialog or route
                // dialog that is already open; a manual check always shows the dialog.
                if (!manual && (IncomingOverlay.Visibility == Visibility.Visible
                    || AppDialogOverlay.Visibility == Visibility.Visible
                    || RouteDialogOverlay.Visibility == Visibility.Visible)) return;
                await ShowUpdateAvailableAsync(result.Info);
                break;
            case UpdateCheckStatus.UpToDate:
                UpdateStatusText.Text = manual ? "You're up to date · " + ReleaseUpdateChecker.CurrentVersion : ReleaseUpdateChecker.LastCheckedLabel();
                if (manual)
                    await ShowAppDialogAsync("You're up to date", "Transferly " + ReleaseUpdateChecker.CurrentVersion + " is the latest Windows release.",
                        "Close", null, destructive: false, note: null, allowCancel: true);
                break;
            case UpdateCheckStatus.Skipped:
                UpdateStatusText.Text = ReleaseUpdateChecker.LastCheckedLabel();
                break;
            // Automatic failures are silent and leave the last label in place; only manual checks
            // report them.
            case UpdateCheckStatus.Failed:
                if (manual)
                {
                    UpdateStatusText.Text = "Could not check for updates";
                    await ShowAppDialogAsync("Update check unavailable", "Transferly couldn't reach the release feed right now. The app will keep working normally and you can try again later.",
                        "Close", null, destructive: false, note: null, allowCancel: true);
                }
                break;
        }
    }

    /// <summary>
    /// Builds the dialog from the release info; a required update hides the "Later" button and
    /// blocks Escape, so the only way to dismiss it is the primary button.
    /// </summary>
    private async Task ShowUpdateAvailableAsync(ReleaseUpdateInfo update)
    {
        // A required update always gets "Update required", whatever its severity.
        var title = update.Required ? "Update required"
            : update.Severity switch
            {
                UpdateSeverity.Breaking => "Compatibility update",
                UpdateSeverity.Important => "Important update available",
                UpdateSeverity.Major => "Major update available",
                _ => "Update available",
            };
        // Note line, e.g. UpdateType "minor" and Importance "high" with a release date give "MINOR
        // · HIGH · " followed by the date; an importance of "normal" is left out.
        var details = new List<string> { update.UpdateType.ToUpperInvariant() };
        if (!string.Equals(update.Importance, "normal", StringComparison.OrdinalIgnoreCase)) details.Add(update.Importance.ToUpperInvariant());
        if (!string.IsNullOrWhiteSpace(update.ReleasedAt)) details.Add(update.ReleasedAt);
        var note = string.Join(" · ", details);
        if (update.Required)
            note += string.IsNullOrWhiteSpace(update.MinSupportedVersion)
                ? "\nThis update is required to keep Transferly compatible."
                : "\nTransferly " + update.MinSupportedVersion + " or newer is required.";
        var accepted = await ShowAppDialogAsync(title,
            "Transferly " + update.Version + " is available.\n\n" + update.Summary,
            update.Required ? "Update now" : "Update", update.Required ? null : "Later",
            destructive: false, note: note, allowCancel: !update.Required);
        if (!accepted) return;
        try
        {
            // UseShellExecute lets the shell open the URL in the default browser.
            Process.Start(new ProcessStartInfo { FileName = update.Url, UseShellExecute = true });
        }
        catch
        {
            UpdateStatusText.Text = "Update available · open transferly.example/download/";
        }
    }

    /// <summary>
    /// Routes an incoming request: auto-accepted requests only update the status, a second request
    /// while one is pending is declined at once, and otherwise the approval overlay is filled and a
    /// 60-second expiry is started.
    /// </summary>
    private void HandleIncoming(IncomingTransferRequest request)
    {
        RefreshRecent();
        if (request.AutoAccepted)
        {
            SetStatus($"Trusted device {request.Sender.Alias} is sending…");
            return;
        }
        if (_pendingIncomingRequest is not null)
        {
            request.Decline();
            SetStatus("Another incoming transfer is already waiting for approval.");
            return;
        }

        _pendingIncomingRequest = request;
        // Kind "text" gets the text layout; any other kind is treated as files.
        IncomingTitle.Text = request.Kind == "text" ? "Incoming text" : "Incoming files";
        IncomingFrom.Text = $"From {request.Sender.Alias} - {request.Sender.Platform}";
        IncomingFingerprint.Text = "Fingerprint - " + request.Sender.ShortFingerprint;
        if (request.Kind == "text")
        {
            var text = request.Text ?? "";
            IncomingSummary.Text = "Text / clipboard";
            // The preview is capped at 700 characters, so a 1,000-character text shows its first
            // 700 followed by an ellipsis.
            IncomingPreview.Text = text.Length > 700 ? text[..700] + "…" : text;
            IncomingAcceptButton.Content = "Accept & copy";
        }
        else
        {
            IncomingSummary.Text = $"{request.Files.Count} file(s) - {HumanBytes(request.TotalBytes)}";
            // Up to six file lines are listed; with 9 files a "+ 3 more" line follows.
            IncomingPreview.Text = string.Join("\n", request.Files.Take(6).Select(x => $"{x.Name}  -  {HumanBytes(x.Size)}"));
            if (request.Files.Count > 6) IncomingPreview.Text += $"\n+ {request.Files.Count - 6} more";
            IncomingAcceptButton.Content = "Accept transfer";
        }
        IncomingOverlay.Visibility = Visibility.Visible;

        // A hidden or minimized window is not forced to the front; a tray balloon is shown
        // instead, and clicking it calls ShowFromTray.
        if ((!IsVisible || WindowState == WindowState.Minimized) && _tray is not null)
        {
            var summary = request.Kind == "text" ? "clipboard text" : $"{request.Files.Count} file(s) - {HumanBytes(request.TotalBytes)}";
            _tray.ShowBalloonTip(
                6000,
                request.Kind == "text" ? "Incoming text" : "Incoming transfer",
                $"{request.Sender.Alias} wants to send {summary}. Click to review.",
                Forms.ToolTipIcon.Info);
        }
        else
        {
            Activate();
        }
        _ = ExpireIncomingAsync(request);
    }

    /// <summary>
    /// Runs on the UI thread, since it is started from a handler there; after 60 seconds it
    /// declines only if this exact request is still the pending one.
    /// </summary>
    private async Task ExpireIncomingAsync(IncomingTransferRequest request)
    {
        await Task.Delay(TimeSpan.FromSeconds(60));
        // Accept or Decline clears the field first, and a newer request replaces it, so a request
        // the user has already answered is never declined here.
        if (!ReferenceEquals(_pendingIncomingRequest, request)) return;
        _pendingIncomingRequest = null;
        IncomingOverlay.Visibility = Visibility.Collapsed;
        request.Decline();
        SetStatus("Incoming transfer expired");
    }

    private void AcceptIncoming_Click(object sender, RoutedEventArgs e)
    {
        var request = _pendingIncomingRequest;
        // The field is cleared before Accept so ExpireIncomingAsync and HandleIncoming no longer
        // see a pending request.
        _pendingIncomingRequest = null;
        IncomingOverlay.Visibility = Visibility.Collapsed;
        request?.Accept();
    }

    private void DeclineIncoming_Click(object sender, RoutedEventArgs e)
    {
        var request = _pendingIncomingRequest;
        _pendingIncomingRequest = null;
        IncomingOverlay.Visibility = Visibility.Collapsed;
        request?.Decline();
    }

    /// <summary>
    /// Restarts the Bluetooth watcher if needed and triggers a Wi-Fi scan; peers that are found
    /// arrive through the PeerFound events, not from this method.
    /// </summary>
    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SetStatus("Scanning nearby devices over Wi-Fi and Bluetooth…");
            _bluetoothDiscovery.EnsureRunning(true, true);
            await _discovery.ScanAsync();
        }
        catch (Exception ex)
        {
            SetStatus("Scan failed: " + ex.Message);
        }
    }

    private void ChooseFiles_Click(object sender, RoutedEventArgs e) => ChooseFiles();

    /// <summary>
    /// Returns true only when at least one existing file is selected after adding; AddPaths drops
    /// missing paths, so choosing only vanished files still returns false.
    /// </summary>
    private bool ChooseFiles()
    {
        var dialog = new OpenFileDialog { Multiselect = true, Title = "Choose files to send" };
        if (dialog.ShowDialog(this) != true) return false;
        AddPaths(dialog.FileNames);
        return _selectedFiles.Count > 0;
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, and shown as a copy; other data shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) AddPaths(paths);
    }

    /// <summary>
    /// Adds expanded paths, skipping case-insensitive duplicates, and stops as soon as the list
    /// holds 500 or more entries after an add; with 499 selected and a folder of 10 files, one more
    /// is added. Because ExpandPaths is lazy, the rest of a large folder is not enumerated.
    /// </summary>
    private void AddPaths(IEnumerable<string> paths)
    {
        foreach (var path in ExpandPaths(paths))
        {
            if (!_selectedFiles.Contains(path, StringComparer.OrdinalIgnoreCase))
                _selectedFiles.Add(path);
            if (_selectedFiles.Count >= 500) break;
        }
        UpdateSelectedFiles();
    }

    /// <summary>
    /// Files are yielded with full paths, and folders are expanded recursively. Missing paths are
    /// skipped, and so are folders and subfolders that cannot be enumerated.
    /// </summary>
    private static IEnumerable<string> ExpandPaths(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            if (File.Exists(path))
            {
                yield return Path.GetFullPath(path);
                continue;
            }
            if (!Directory.Exists(path)) continue;
            IEnumerable<string> enumerated;
            // AttributesToSkip = 0 overrides the default that skips hidden and system files, so
            // those are included; the try only covers creating the enumerable, and
            // IgnoreInaccessible handles folders met during iteration.
            try { enumerated = Directory.EnumerateFiles(path, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }); }
            catch { continue; }
            foreach (var file in enumerated) yield return file;
        }
    }

    private void ClearFiles_Click(object sender, RoutedEventArgs e)
    {
        _selectedFiles.Clear();
        UpdateSelectedFiles();
    }

    /// <summary>
    /// Asks the user only when both routes exist; with one route it completes at once, and with
    /// none it reports the peer unreachable and yields null, which callers treat as cancel.
    /// </summary>
    private Task<TransferRouteChoice?> ChooseTransferRouteAsync(NearbyPeer peer)
    {
        if (peer.HasDirectWifi && peer.HasInternetRendezvous)
        {
            // A route dialog already waiting is resolved as cancelled before the new one replaces
            // it.
            _routeDialogCompletion?.TrySetResult(null);
            // RunContinuationsAsynchronously keeps the awaiting send from running inline inside
            // the button's click handler when the result is set.
            _routeDialogCompletion = new TaskCompletionSource<TransferRouteChoice?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            RouteDialogTitle.Text = $"Send to {peer.Alias}";
            RouteDialogOverlay.Visibility = Visibility.Visible;
            RouteDirectButton.Focus();
            return _routeDialogCompletion.Task;
        }
        if (peer.HasDirectWifi) return Task.FromResult<TransferRouteChoice?>(TransferRouteChoice.DirectWifi);
        if (peer.HasInternetRendezvous) return Task.FromResult<TransferRouteChoice?>(TransferRouteChoice.Internet);
        SetStatus($"{peer.Alias} is no longer reachable - scan again");
        return Task.FromResult<TransferRouteChoice?>(null);
    }

    private void RouteDirect_Click(object sender, RoutedEventArgs e)
        => CompleteRouteDialog(TransferRouteChoice.DirectWifi);

    private void RouteInternet_Click(object sender, RoutedEventArgs e)
        => CompleteRouteDialog(TransferRouteChoice.Internet);

    private void RouteCancel_Click(object sender, RoutedEventArgs e)
        => CompleteRouteDialog(null);

    private void RouteDialogOverlay_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Escape) return;
        e.Handled = true;
        CompleteRouteDialog(null);
    }

    /// <summary>
    /// Hides the overlay and clears the field before setting the result, so a continuation that
    /// opens a new route dialog does not find the old one.
    /// </summary>
    private void CompleteRouteDialog(TransferRouteChoice? result)
    {
        RouteDialogOverlay.Visibility = Visibility.Collapsed;
        var completion = _routeDialogCompletion;
        _routeDialogCompletion = null;
        completion?.TrySetResult(result);
    }

    private async void SendFiles_Click(object sender, RoutedEventArgs e)
    {
        // The peer comes from the Tag of the clicked element in the device template; clicks from
        // elements without a peer Tag are ignored.
        if (sender is not FrameworkElement { Tag: NearbyPeer peer }) return;
        // With nothing selected, the file picker opens first, and cancelling it cancels the send.
        if (_selectedFiles.Count == 0 && !ChooseFiles()) return;
        await SendFilesWithRouteChoiceAsync(peer);
    }

    private async Task SendFilesWithRouteChoiceAsync(NearbyPeer peer)
    {
        var route = await ChooseTransferRouteAsync(peer);
        if (!route.HasValue) return;
        // The Internet route always goes through the Bluetooth handoff path, which needs the
        // peer's rendezvous token.
        if (route == TransferRouteChoice.Internet)
        {
            await SendFilesViaBluetoothRelayAsync(peer);
            return;
        }
        await SendFilesToPeerAsync(peer);
    }

    /// <summary>
    /// Direct LAN send of the whole selection; history is written only after SendFilesAsync
    /// returns, and a failure that looks like a lost connection offers to continue through a new
    /// relay session.
    /// </summary>
    private async Task SendFilesToPeerAsync(NearbyPeer peer)
    {
        if (!peer.HasDirectWifi)
        {
            SetStatus($"Direct Wi-Fi is no longer available for {peer.Alias} - scan again");
            return;
        }
        if (_busy) return;
        _busy = true;
        var token = BeginActiveTransfer();
        try
        {
            SetStatus($"Waiting for {peer.Alias}…");
            await _nearbyClient.SendFilesAsync(peer, _selectedFiles, token);
            foreach (var file in _selectedFiles)
            {
                // A file removed during the send is recorded with size 0 instead of throwing.
                var size = File.Exists(file) ? new FileInfo(file).Length : 0;
                RecordHistory("Sent", Path.GetFileName(file), peer.Alias, size, file, "Nearby");
            }
            RefreshHistory();
            SetStatus($"Sent {_selectedFiles.Count} file(s) to {peer.Alias} - verified");
            RefreshRecent();
        }
        catch (Exception ex)
        {
            var message = FriendlyTransferError(ex, "Direct transfer");
            SetStatus(message);
            if (ShouldOfferRelayFallback(ex))
            {
                var useRelay = await ShowAppDialogAsync(
                    "Direct transfer unavailable",
                    $"The connection to {peer.Alias} was lost.\n\nYou can continue with Transferly's temporary Internet Relay instead.",
                    "Use Internet", "Not now");
                // CreateInternetTransferAsync begins its own active transfer, replacing the token
                // source created for this send.
                if (useRelay) await CreateInternetTransferAsync();
            }
        }
        finally
        {
            EndActiveTransfer();
            _busy = false;
        }
    }

    /// <summary>
    /// Sender side of the Bluetooth-to-relay handoff: creates a relay session, posts an offer to
    /// the peer's rendezvous token, polls until the receiver accepts, authorizes and joins, then
    /// uploads every file into the session.
    /// </summary>
    private async Task SendFilesViaBluetoothRelayAsync(NearbyPeer peer)
    {
        if (_busy) return;
        if (_selectedFiles.Count == 0 && !ChooseFiles()) return;
        if (!await ValidateRelaySelectionAsync()) return;
        if (string.IsNullOrWhiteSpace(peer.RendezvousToken))
        {
            SetStatus("Bluetooth device is no longer available - scan again");
            return;
        }

        // A copy is taken so later edits to the selection do not change the files being uploaded
        // or counted.
        var files = _selectedFiles.ToList();
        _busy = true;
        var token = BeginActiveTransfer();
        RelaySession? createdSession = null;
        try
        {
            // Only one relay session is kept; an owned previous one is ended before the new one is
            // created.
            if (_relaySession is not null && _relayOwnsSession)
            {
                try { await _relay.EndAsync(_relaySession, token); } catch { /* Old session expires on its own. */ }
            }

            SetStatus($"Connecting to {peer.Alias} via Internet Relay…");
            await _relay.RequireBluetoothRendezvousAsync(token);
            var session = await _relay.CreateAsync(token);
            createdSession = session;
            // Files missing at this point count as 0 bytes toward the offer's total size.
            var size = files.Sum(path => File.Exists(path) ? new FileInfo(path).Length : 0);
            var offer = await _relay.CreateBluetoothOfferAsync(
                session, peer.RendezvousToken, Environment.MachineName, "Windows",
                files.Count, size, token);

            SetStatus($"Waiting for {peer.Alias} to accept the nearby Internet handoff…");
            var receiverVerified = false;
            var receiverJoined = false;
            // Polls every 700 ms until the offer's expiry. Status "accepted" means the receiver
            // answered and needs authorizing, "authorized" means that is done, and "joined" means
            // the receiver is in the session; the receiver is verified against the peer for each
            // of these before the loop can finish.
            while (DateTimeOffset.UtcNow < offer.ExpiresAt)
            {
                token.ThrowIfCancellationRequested();
                var remote = await _relay.GetBluetoothOfferStatusAsync(offer, token);
                // Statuses outside these cases leave the loop waiting for the next poll.
                switch (remote.Status.ToLowerInvariant())
                {
                    case "accepted":
                    case "authorized":
                    case "joined":
                        RelayClient.VerifyBluetoothReceiver(peer, offer, remote);
                        receiverVerified = true;
                        if (remote.Status.Equals("accepted", StringComparison.OrdinalIgnoreCase))
                        {
                            await _relay.AuthorizeBluetoothOfferAsync(offer, token);
                            SetStatus($"Securing connection to {peer.Alias}…");
                        }
                        if (remote.Status.Equals("joined", StringComparison.OrdinalIgnoreCase))
                            receiverJoined = true;
                        break;
                    case "declined":
                        throw new InvalidOperationException($"{peer.Alias} declined the transfer");
                    case "expired":
                        throw new TimeoutException("Nearby Internet handoff expired");
                }
                if (receiverJoined) break;
                await Task.Delay(700, token);
            }
            // Reaching expiry without both verification and a join is reported as an expired
            // handoff.
            if (!receiverVerified || !receiverJoined)
                throw new TimeoutException("Nearby Internet handoff expired");

            for (var index = 0; index < files.Count; index++)
            {
                token.ThrowIfCancellationRequested();
                var path = files[index];
                SetStatus($"Sending {index + 1}/{files.Count} to {peer.Alias} - {Path.GetFileName(path)}");
                await _relay.UploadAsync(session, path, _relayOrigin, token);
                RecordHistory("Sent", Path.GetFileName(path), peer.Alias, new FileInfo(path).Length, path, "Internet Relay");
            }
            _relaySession = session;
            _relayOwnsSession = true;
            ApplyRelaySession(session);
            RefreshHistory();
            SetStatus($"Sent {files.Count} file(s) to {peer.Alias} - Internet Relay - verified");
            // Cleared only after the session has been adopted as the current one, so a failure
            // anywhere earlier ends the session this method created.
            createdSession = null;
        }
        catch (Exception ex)
        {
            // A session that was created but never adopted is ended without the token, since the
            // token may already be cancelled.
            if (createdSession is not null)
            {
                try { await _relay.EndAsync(createdSession); } catch { /* Expiry cleans it up server-side. */ }
            }
            SetStatus(IsInternetConnectivityFailure(ex)
                ? $"{peer.Alias} was found nearby, but Internet Relay needs an Internet connection."
                : FriendlyTransferError(ex, "Internet transfer"));
        }
        finally
        {
            EndActiveTransfer();
            _busy = false;
        }
    }

    /// <summary>
    /// Receiver side of the Bluetooth handoff: polls the relay for an offer aimed at this device's
    /// token, asks the user within the offer's remaining time, and on acceptance waits for the
    /// sender's authorization, joins the session by its QR URL and switches to the Internet page.
    /// </summary>
    private async Task PollBluetoothOfferAsync()
    {
        // Skipped while a poll or offer is in progress, while a transfer runs, or while another
        // dialog is open, so the offer prompt never replaces a dialog the user is answering.
        if (_bluetoothOfferPollBusy || _pendingBluetoothOfferId is not null || _busy
            || AppDialogOverlay.Visibility == Visibility.Visible
            || RouteDialogOverlay.Visibility == Visibility.Visible) return;
        _bluetoothOfferPollBusy = true;
        try
        {
            var offer = await _relay.PollBluetoothOfferAsync(_bluetoothDiscovery.OwnToken, "");
            if (offer is null || string.IsNullOrWhiteSpace(offer.Id)) return;
            _pendingBluetoothOfferId = offer.Id;
            if (!IsVisible)
            {
                _tray?.ShowBalloonTip(5000, "Transferly",
                    $"{offer.SenderAlias} wants to send {offer.FileCount} file(s) nearby.", Forms.ToolTipIcon.Info);
            }
            var remaining = offer.ExpiresAt - DateTimeOffset.UtcNow;
            // An offer that is already past its expiry is dropped without a reply; the finally
            // block clears the pending id.
            if (remaining <= TimeSpan.Zero) return;
            var decisionTask = ShowAppDialogAsync(
                $"{offer.SenderAlias} wants to send",
                $"{offer.FileCount} file(s) - {HumanBytes(offer.TotalBytes)}\n\nFound nearby over Bluetooth. This route uses Transferly's temporary Internet Relay for the file transfer.",
                "Accept", "Decline");
            // The dialog races the offer's expiry; on timeout the dialog is closed as declined,
            // and a decline is sent with any error ignored.
            var completed = await Task.WhenAny(decisionTask, Task.Delay(remaining));
            if (completed != decisionTask)
            {
                CompleteAppDialog(false);
                try { await _relay.ReplyBluetoothOfferAsync(offer, false); } catch { }
                SetStatus("Nearby Internet handoff expired");
                return;
            }
            var accepted = await decisionTask;
            if (!accepted)
            {
                await _relay.ReplyBluetoothOfferAsync(offer, false);
                SetStatus($"Declined transfer from {offer.SenderAlias}");
                return;
            }

            _busy = true;
            try
            {
                SetStatus($"Verifying with {offer.SenderAlias}…");
                // Acceptance carries this device's identity, which the sender checks in
                // VerifyBluetoothReceiver before authorizing.
                await _relay.ReplyBluetoothOfferAsync(offer, true, _identity);
                BluetoothRelayOffer? authorizedOffer = null;
                // Polls every 500 ms until the sender has authorized and the offer carries the QR
                // URL needed to join; null from the relay, "declined" or "expired" end the wait.
                while (DateTimeOffset.UtcNow < offer.ExpiresAt)
                {
                    var latest = await _relay.PollBluetoothOfferAsync(offer.TargetToken, offer.Id);
                    if (latest is null) throw new TimeoutException("Nearby Internet handoff expired");
                    if (latest.Status.Equals("authorized", StringComparison.OrdinalIgnoreCase)
                        || latest.Status.Equals("joined", StringComparison.OrdinalIgnoreCase))
                    {
                        if (string.IsNullOrWhiteSpace(latest.QrUrl))
                            throw new InvalidDataException("Nearby Internet handoff authorization is incomplete");
                        authorizedOffer = latest;
                        break;
                    }
                    if (latest.Status.Equals("declined", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Nearby Internet transfer was declined");
                    if (latest.Status.Equals("expired", StringComparison.OrdinalIgnoreCase))
                        throw new TimeoutException("Nearby Internet handoff expired");
                    await Task.Delay(500);
                }

                var readyOffer = authorizedOffer
                    ?? throw new TimeoutException("Nearby Internet handoff expired");
                var session = await _relay.JoinByQrAsync(readyOffer.QrUrl);
                // The relay is told this device joined, which is the "joined" status that ends the
                // sender's wait loop.
                await _relay.MarkBluetoothOfferJoinedAsync(readyOffer);
                if (_relaySession is not null && _relayOwnsSession)
                {
                    try { await _relay.EndAsync(_relaySession); } catch { }
                }
                _relaySession = session;
                // The joined session belongs to the sender, so it is not ended from here when
                // replaced or when the app closes.
                _relayOwnsSession = false;
                ApplyRelaySession(session);
                await RefreshRelayFilesAsync();
                SetSection("internet");
                SetStatus($"Connected to {offer.SenderAlias} - Internet Relay");
            }
            catch (Exception ex)
            {
                SetStatus(IsInternetConnectivityFailure(ex)
                    ? $"Found {offer.SenderAlias} nearby over Bluetooth, but Internet access is required when the devices are not on the same Wi-Fi."
                    : FriendlyTransferError(ex, "Internet transfer"));
            }
            finally
            {
                _busy = false;
            }
        }
        catch (Exception ex)
        {
            if (!ex.Message.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase))
                SetStatus("Bluetooth Nearby: " + ex.Message);
        }
        finally
        {
            _pendingBluetoothOfferId = null;
            _bluetoothOfferPollBusy = false;
        }
    }

    /// <summary>
    /// Clipboard text needs a direct Wi-Fi route; a Bluetooth-only peer gets an explanatory dialog
    /// instead of a relay fallback.
    /// </summary>
    private async void SendClipboard_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: NearbyPeer peer }) return;
        if (!peer.HasDirectWifi)
        {
            await ShowAppDialogAsync("Direct Wi-Fi unavailable",
                "Clipboard transfer currently needs the same Wi-Fi/LAN. File transfers can still use Internet Relay when a device was found over Bluetooth.",
                "Close");
            return;
        }
        if (!System.Windows.Clipboard.ContainsText())
        {
            await ShowAppDialogAsync("Nothing to send", "Your clipboard does not contain text.", "Close");
            return;
        }
        if (_busy) return;
        _busy = true;
        try
        {
            await _nearbyClient.SendTextAsync(peer, System.Windows.Clipboard.GetText());
            SetStatus($"Clipboard sent to {peer.Alias}");
            RefreshRecent();
        }
        catch (Exception ex) { SetStatus(FriendlyTransferError(ex, "Clipboard transfer")); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Flips the trust flag in the store and reloads the list so the change shows.
    /// </summary>
    private void ToggleTrust_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: RecentPeer recent }) return;
        var trusted = !recent.Trusted;
        _recentStore.SetTrusted(recent.Fingerprint, trusted);
        RefreshRecent();
        SetStatus(trusted ? $"{recent.Alias} is now trusted" : $"Trust removed for {recent.Alias}");
    }

    private async void Forget_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: RecentPeer recent }) return;
        // Destructive style; the note tells the user that files and history stay.
        var forget = await ShowAppDialogAsync($"Forget {recent.Alias}?", "This removes the saved device and its trust setting from this PC.", "Forget device", "Cancel", destructive: true, note: "Transferred files and transfer history will not be deleted.");
        if (!forget) return;
        _recentStore.Forget(recent.Fingerprint);
        RefreshRecent();
        SetStatus($"Forgot {recent.Alias}");
    }

    private async void RecentDevicesInfo_Click(object sender, RoutedEventArgs e)
        => await ShowAppDialogAsync("Recent devices", "Devices you have transferred with are remembered here so you can reconnect quickly.", "Got it", null, false, "Trusted devices can be accepted automatically when Always accept is enabled. Only trust devices you own or recognize.");

    /// <summary>
    /// A live nearby entry is preferred because it carries the current address and rendezvous
    /// token; otherwise the saved record is turned into a peer, and the route chooser reports it
    /// unreachable when it has neither route.
    /// </summary>
    private async void SendRecentFiles_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: RecentPeer recent }) return;
        if (_selectedFiles.Count == 0 && !ChooseFiles()) return;
        var peer = NearbyDevices.FirstOrDefault(x => x.Fingerprint.Equals(recent.Fingerprint, StringComparison.OrdinalIgnoreCase))
            ?? recent.AsNearby();
        await SendFilesWithRouteChoiceAsync(peer);
    }

    /// <summary>
    /// Same as SendClipboard_Click but for a saved device, without the direct Wi-Fi check; the text
    /// client decides whether the peer can be reached.
    /// </summary>
    private async void SendRecentClipboard_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: RecentPeer recent }) return;
        var peer = NearbyDevices.FirstOrDefault(x => x.Fingerprint.Equals(recent.Fingerprint, StringComparison.OrdinalIgnoreCase))
            ?? recent.AsNearby();
        if (!System.Windows.Clipboard.ContainsText())
        {
            await ShowAppDialogAsync("Nothing to send", "Your clipboard does not contain text.", "Close");
            return;
        }
        if (_busy) return;
        _busy = true;
        try
        {
            await _nearbyClient.SendTextAsync(peer, System.Windows.Clipboard.GetText());
            SetStatus($"Clipboard sent to {peer.Alias}");
            RefreshRecent();
        }
        catch (Exception ex) { SetStatus(FriendlyTransferError(ex, "Clipboard transfer")); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Always switches to the Internet page, even when a transfer is already running and nothing
    /// else happens.
    /// </summary>
    private async void InternetTransfer_Click(object sender, RoutedEventArgs e)
    {
        SetSection("internet");
        if (_busy) return;
        _busy = true;
        try { await CreateInternetTransferAsync(); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Replaces any current session with a new owned one and uploads the whole selection into it;
    /// with no files selected it makes a receive-only session that still shows its code, access
    /// code and QR.
    /// </summary>
    private async Task CreateInternetTransferAsync()
    {
        if (!await ValidateRelaySelectionAsync()) return;
        var token = BeginActiveTransfer();
        try
        {
            RelayResult.Visibility = Visibility.Collapsed;
            RelayQrImage.Source = null;
            // Any current session is replaced. Only a session this app created is ended; a joined
            // one belongs to the other device. An end that fails is ignored.
            if (_relaySession is not null)
            {
                try { if (_relayOwnsSession) await _relay.EndAsync(_relaySession, token); }
                catch { /* Best-effort cleanup. */ }
                _relaySession = null;
            }

            SetStatus("Creating temporary Internet transfer…");
            // The new session is adopted before uploads, so a failed upload leaves a usable
            // session whose info is not yet shown, because ApplyRelaySession is reached only after
            // every upload succeeds.
            var session = await _relay.CreateAsync(token);
            _relaySession = session;
            _relayOwnsSession = true;
            for (var index = 0; index < _selectedFiles.Count; index++)
            {
                token.ThrowIfCancellationRequested();
                SetStatus($"Uploading {index + 1}/{_selectedFiles.Count} - {Path.GetFileName(_selectedFiles[index])}");
                await _relay.UploadAsync(session, _selectedFiles[index], _relayOrigin, token);
                var uploadedPath = _selectedFiles[index];
                RecordHistory("Sent", Path.GetFileName(uploadedPath), "Internet Relay", new FileInfo(uploadedPath).Length, uploadedPath, "Internet Relay");
            }
            RefreshHistory();
            ApplyRelaySession(session);
            await RefreshRelayFilesAsync();
            SetStatus(_selectedFiles.Count == 0
                ? "Internet receive session is ready"
                : $"Internet transfer ready - {_selectedFiles.Count} verified file(s)");
        }
        catch (Exception ex) { SetStatus(FriendlyTransferError(ex, "Internet transfer")); }
        finally { EndActiveTransfer(); }
    }

    /// <summary>
    /// Joins by the typed code and access code, ends a previously owned session only after the join
    /// succeeded, so a failed join keeps the old one, then uploads any selected files into the
    /// joined session.
    /// </summary>
    private async void JoinRelay_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!await ValidateRelaySelectionAsync()) return;
        _busy = true;
        var token = BeginActiveTransfer();
        try
        {
            var session = await _relay.JoinAsync(JoinCode.Text, JoinPin.Password, token);
            if (_relaySession is not null && _relayOwnsSession)
            {
                try { await _relay.EndAsync(_relaySession, token); }
                catch { /* Starting/joining a session is authoritative. */ }
            }
            _relaySession = session;
            _relayOwnsSession = false;
            ApplyRelaySession(session);
            if (_selectedFiles.Count > 0)
            {
                for (var index = 0; index < _selectedFiles.Count; index++)
                {
                    token.ThrowIfCancellationRequested();
                    SetStatus($"Uploading {index + 1}/{_selectedFiles.Count} - {Path.GetFileName(_selectedFiles[index])}");
                    await _relay.UploadAsync(session, _selectedFiles[index], _relayOrigin, token);
                    var uploadedPath = _selectedFiles[index];
                    RecordHistory("Sent", Path.GetFileName(uploadedPath), "Internet Relay", new FileInfo(uploadedPath).Length, uploadedPath, "Internet Relay");
                }
                RefreshHistory();
            }
            await RefreshRelayFilesAsync();
            // Uses the expiry label that ApplyRelaySession just refreshed, in lowercase.
            SetStatus($"Connected to {session.Code} - {RelayExpiry.Text.ToLowerInvariant()}");
        }
        catch (Exception ex) { SetStatus(FriendlyTransferError(ex, "Join transfer")); }
        finally { EndActiveTransfer(); _busy = false; }
    }

    /// <summary>
    /// Reloads incoming files for the current session, leaving out those tagged with this device's
    /// origin; an error message containing "expired" marks the session expired, and any other error
    /// leaves the list unchanged until the next 4-second tick.
    /// </summary>
    private async Task RefreshRelayFilesAsync()
    {
        if (_relaySession is null) return;
        UpdateRelayExpiry();
        try
        {
            var files = (await _relay.ListAsync(_relaySession))
                .Where(file => !file.Origin.Equals(_relayOrigin, StringComparison.OrdinalIgnoreCase))
                .ToList();
            RelayFiles.Clear();
            foreach (var file in files) RelayFiles.Add(file);
            RelayFilesEmpty.Visibility = RelayFiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex) when (ex.Message.Contains("expired", StringComparison.OrdinalIgnoreCase))
        {
            RelayFiles.Clear();
            RelayFilesEmpty.Visibility = Visibility.Visible;
            RelayFilesEmpty.Text = "This temporary transfer has expired.";
            SetStatus("Session expired");
        }
        catch { /* Transient network error. */ }
    }

    private async void RefreshRelay_Click(object sender, RoutedEventArgs e)
        => await RefreshRelayFilesAsync();

    private async void DownloadRelayFile_Click(object sender, RoutedEventArgs e)
    {
        // The file comes from the clicked row's Tag; the click is ignored when there is no session
        // or a transfer is running.
        if (sender is not FrameworkElement { Tag: RelayFile file } || _relaySession is null || _busy) return;
        _busy = true;
        var token = BeginActiveTransfer();
        try
        {
            SetStatus($"Downloading {file.Name}…");
            var destination = await _relay.DownloadAsync(_relaySession, file, token);
            RecordHistory("Received", file.Name, "Internet Relay", file.Size, destination, "Internet Relay");
            RefreshHistory();
            SetStatus($"Downloaded and verified {file.Name}");
        }
        catch (Exception ex) { SetStatus(FriendlyTransferError(ex, "Download")); }
        finally { EndActiveTransfer(); _busy = false; }
    }

    /// <summary>
    /// Downloads every listed file in order, stopping at the first failure; files already done stay
    /// recorded in history, though the list is only reloaded on success.
    /// </summary>
    private async void DownloadAllRelay_Click(object sender, RoutedEventArgs e)
    {
        if (_relaySession is null || RelayFiles.Count == 0 || _busy) return;
        _busy = true;
        var token = BeginActiveTransfer();
        var downloaded = 0;
        try
        {
            // A snapshot is iterated because the relay timer can clear and refill RelayFiles
            // during the awaits.
            foreach (var file in RelayFiles.ToList())
            {
                token.ThrowIfCancellationRequested();
                SetStatus($"Downloading {file.Name}…");
                var destination = await _relay.DownloadAsync(_relaySession, file, token);
                RecordHistory("Received", file.Name, "Internet Relay", file.Size, destination, "Internet Relay");
                downloaded++;
            }
            RefreshHistory();
            SetStatus($"Downloaded and verified {downloaded} file(s) to Downloads\\Transferly");
        }
        catch (Exception ex) { SetStatus(FriendlyTransferError(ex, "Download")); }
        finally { EndActiveTransfer(); _busy = false; }
    }

    /// <summary>
    /// Invite text is the share URL, plus an "Access code:" line only when the session has one.
    /// </summary>
    private void CopyRelay_Click(object sender, RoutedEventArgs e)
    {
        if (_relaySession is null) return;
        var invite = string.IsNullOrWhiteSpace(_relaySession.Pin)
            ? "Transferly: " + _relaySession.ShareUrl
            : "Transferly: " + _relaySession.ShareUrl + "\nAccess code: " + _relaySession.Pin;
        System.Windows.Clipboard.SetText(invite);
        SetStatus("Transfer invite copied");
    }

    private void OpenRelay_Click(object sender, RoutedEventArgs e)
    {
        if (_relaySession is null || string.IsNullOrWhiteSpace(_relaySession.ShareUrl)) return;
        try { Process.Start(new ProcessStartInfo { FileName = _relaySession.ShareUrl, UseShellExecute = true }); }
        catch (Exception ex) { SetStatus("Could not open transfer link: " + ex.Message); }
    }

    /// <summary>
    /// Clears the field and the UI before awaiting the end request, so relay timer ticks during the
    /// await see no session; a joined session is only forgotten locally.
    /// </summary>
    private async void EndRelay_Click(object sender, RoutedEventArgs e)
    {
        var current = _relaySession;
        var ownedSession = _relayOwnsSession;
        _relaySession = null;
        _relayOwnsSession = false;
        RelayResult.Visibility = Visibility.Collapsed;
        RelayQrImage.Source = null;
        RelayCode.Text = "------";
        RelayPin.Text = "--- ---";
        RelayUrl.Text = "";
        RelayFiles.Clear();
        RelayExpiry.Text = "Expires in --";
        if (current is not null && ownedSession)
        {
            try { await _relay.EndAsync(current); }
            catch { /* Expiry will clean up. */ }
        }
        SetStatus("Internet transfer ended");
    }

    /// <summary>
    /// Encodes the value with error correction level Q at 8 pixels per module, quiet zone included;
    /// an empty value throws, which callers report through their own catch blocks.
    /// </summary>
    private static BitmapImage CreateQrImage(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidDataException("Relay returned no QR URL");
        using var generator = new QRCodeGenerator();
        using var qrData = generator.CreateQrCode(value, QRCodeGenerator.ECCLevel.Q);
        var pngQrCode = new PngByteQRCode(qrData);
        var pngBytes = pngQrCode.GetGraphic(8, drawQuietZones: true);
        using var stream = new MemoryStream(pngBytes);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the stream can be disposed when the
        // method returns; Freeze makes the bitmap read-only and usable from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Publishes this device's Bluetooth rendezvous token with the first 16 fingerprint characters
    /// in lowercase, so a peer that sees the token can look up its name; failures are ignored.
    /// </summary>
    private async Task PublishBluetoothPresenceAsync()
    {
        try
        {
            // Stamped before the call, so a failed publish also waits the full 30 seconds before
            // PruneNearby retries.
            _lastBluetoothPresencePublish = DateTimeOffset.UtcNow;
            var prefix = _identity.Fingerprint.Length >= 16
                ? _identity.Fingerprint[..16].ToLowerInvariant()
                : _identity.Fingerprint.ToLowerInvariant();
            await _relay.PublishBluetoothPresenceAsync(
                _bluetoothDiscovery.OwnToken,
                prefix,
                Environment.MachineName,
                "Windows",
                ReleaseUpdateChecker.CurrentVersion);
        }
        catch { /* Internet is optional; local discovery still works. */ }
    }

    /// <summary>
    /// Runs off the discovery event without awaiting; for a peer with a rendezvous token and
    /// identity prefix it asks the relay for published presence and upserts a copy whose alias and
    /// platform come from presence when non-blank.
    /// </summary>
    private async Task ResolveBluetoothPeerAsync(NearbyPeer peer)
    {
        if (!peer.HasInternetRendezvous || string.IsNullOrWhiteSpace(peer.IdentityPrefix)) return;
        try
        {
            var presence = await _relay.LookupBluetoothPresenceAsync(peer);
            if (presence is null) return;
            var resolved = new NearbyPeer
            {
                DeviceId = peer.DeviceId,
                Alias = string.IsNullOrWhiteSpace(presence.Alias) ? peer.Alias : presence.Alias,
                Platform = string.IsNullOrWhiteSpace(presence.Platform) ? peer.Platform : presence.Platform,
                AppVersion = presence.AppVersion,
                ProtocolVersion = peer.ProtocolVersion,
                Ip = peer.Ip,
                Port = peer.Port,
                Fingerprint = peer.Fingerprint,
                PublicKeyBase64 = peer.PublicKeyBase64,
                LastSeen = DateTimeOffset.UtcNow,
                Transport = peer.Transport,
                RendezvousToken = peer.RendezvousToken,
                BluetoothAddress = peer.BluetoothAddress,
                IdentityPrefix = peer.IdentityPrefix,
            };
            // InvokeAsync brings the upsert back onto the UI thread, since this method continues
            // off it after the lookup.
            await Dispatcher.InvokeAsync(() => UpsertPeer(resolved));
        }
        catch { /* A nearby offer is still valid if presence lookup is temporarily unavailable. */ }
    }

    /// <summary>
    /// Inserts or updates a peer so each physical device appears once: it merges with an entry that
    /// has the same identity or Key, then folds in any other entries the merged result now matches,
    /// re-sorts by alias and reloads recent devices once a fingerprint is known.
    /// </summary>
    private void UpsertPeer(NearbyPeer peer)
    {
        // Picks a display name: non-blank beats blank, a name not ending in " device" beats a
        // generic one, and otherwise the longer name wins; "Android device" versus "Office laptop"
        // gives "Office laptop".
        static string BetterAlias(string current, string incoming)
        {
            var currentText = current.Trim();
            var incomingText = incoming.Trim();
            if (currentText.Length == 0) return incomingText;
            if (incomingText.Length == 0) return currentText;

            var currentIsGeneric = currentText.EndsWith(" device", StringComparison.OrdinalIgnoreCase);
            var incomingIsGeneric = incomingText.EndsWith(" device", StringComparison.OrdinalIgnoreCase);
            if (currentIsGeneric && !incomingIsGeneric) return incomingText;
            if (incomingIsGeneric && !currentIsGeneric) return currentText;
            return incomingText.Length > currentText.Length ? incomingText : currentText;
        }

        // Field-wise merge where non-blank incoming values win; the IP and port come together from
        // whichever side has direct Wi-Fi, preferring incoming, ProtocolVersion and LastSeen take
        // the larger value, and BluetoothAddress 0 counts as absent.
        static NearbyPeer Merge(NearbyPeer current, NearbyPeer incoming)
        {
            var ipPeer = incoming.HasDirectWifi ? incoming : current.HasDirectWifi ? current : null;
            var fingerprint = !string.IsNullOrWhiteSpace(incoming.Fingerprint) ? incoming.Fingerprint : current.Fingerprint;
            var publicKey = !string.IsNullOrWhiteSpace(incoming.PublicKeyBase64) ? incoming.PublicKeyBase64 : current.PublicKeyBase64;
            var token = !string.IsNullOrWhiteSpace(incoming.RendezvousToken) ? incoming.RendezvousToken : current.RendezvousToken;
            // Falls back to the lowercase first 16 fingerprint characters, the same form
            // PublishBluetoothPresenceAsync publishes, so a Bluetooth entry and a Wi-Fi entry of
            // one device can be matched.
            var prefix = !string.IsNullOrWhiteSpace(incoming.IdentityPrefix) ? incoming.IdentityPrefix
                : !string.IsNullOrWhiteSpace(current.IdentityPrefix) ? current.IdentityPrefix
                : fingerprint.Length >= 16 ? fingerprint[..16].ToLowerInvariant() : "";
            return new NearbyPeer
            {
                DeviceId = !string.IsNullOrWhiteSpace(fingerprint)
                    ? (!string.IsNullOrWhiteSpace(incoming.Fingerprint) ? incoming.DeviceId : current.DeviceId)
                    : !string.IsNullOrWhiteSpace(token) ? "bt:" + token : incoming.DeviceId,
                Alias = BetterAlias(current.Alias, incoming.Alias),
                Platform = !string.IsNullOrWhiteSpace(incoming.Platform) ? incoming.Platform : current.Platform,
                AppVersion = !string.IsNullOrWhiteSpace(incoming.AppVersion) ? incoming.AppVersion : current.AppVersion,
                ProtocolVersion = Math.Max(current.ProtocolVersion, incoming.ProtocolVersion),
                Ip = ipPeer?.Ip ?? "",
                Port = ipPeer?.Port ?? 0,
                Fingerprint = fingerprint,
                PublicKeyBase64 = publicKey,
                LastSeen = current.LastSeen > incoming.LastSeen ? current.LastSeen : incoming.LastSeen,
                Transport = ipPeer is not null ? "Wi-Fi" : !string.IsNullOrWhiteSpace(token) ? "Bluetooth" : incoming.Transport,
                RendezvousToken = token,
                BluetoothAddress = incoming.BluetoothAddress != 0 ? incoming.BluetoothAddress : current.BluetoothAddress,
                IdentityPrefix = prefix,
            };
        }

        var match = NearbyDevices.FirstOrDefault(other =>
            SameDeviceIdentity(other, peer) || other.Key.Equals(peer.Key, StringComparison.OrdinalIgnoreCase));
        var merged = match is null ? peer : Merge(match, peer);
        if (match is not null) NearbyDevices.Remove(match);
        // A second sweep is needed because merging can link entries that did not match the
        // incoming peer alone, e.g. a fingerprint from Wi-Fi that now matches a Bluetooth entry
        // known only by its prefix.
        foreach (var duplicate in NearbyDevices
            .Where(other => SameDeviceIdentity(other, merged) || other.Key.Equals(merged.Key, StringComparison.OrdinalIgnoreCase))
            .ToList())
        {
            NearbyDevices.Remove(duplicate);
            merged = Merge(merged, duplicate);
        }
        NearbyDevices.Add(merged);
        SortNearby();
        NoDevicesCard.Visibility = NearbyDevices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (!string.IsNullOrWhiteSpace(merged.Fingerprint)) RefreshRecent();
    }

    /// <summary>
    /// Treats two peers as the same device only if their platforms match. Beyond that, it accepts
    /// equal fingerprints, a fingerprint that starts with the other side's prefix, or equal
    /// prefixes. As a last resort, when one side has neither fingerprint nor prefix, it compares
    /// aliases.
    /// </summary>
    internal static bool SameDeviceIdentity(NearbyPeer first, NearbyPeer second)
    {
        if (!first.Platform.Equals(second.Platform, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.IsNullOrWhiteSpace(first.Fingerprint) && !string.IsNullOrWhiteSpace(second.Fingerprint)
            && first.Fingerprint.Equals(second.Fingerprint, StringComparison.OrdinalIgnoreCase)) return true;
        if (!string.IsNullOrWhiteSpace(first.Fingerprint) && !string.IsNullOrWhiteSpace(second.IdentityPrefix)
            && first.Fingerprint.StartsWith(second.IdentityPrefix, StringComparison.OrdinalIgnoreCase)) return true;
        if (!string.IsNullOrWhiteSpace(second.Fingerprint) && !string.IsNullOrWhiteSpace(first.IdentityPrefix)
            && second.Fingerprint.StartsWith(first.IdentityPrefix, StringComparison.OrdinalIgnoreCase)) return true;
        if (!string.IsNullOrWhiteSpace(first.IdentityPrefix) && !string.IsNullOrWhiteSpace(second.IdentityPrefix)
            && first.IdentityPrefix.Equals(second.IdentityPrefix, StringComparison.OrdinalIgnoreCase)) return true;
        // Both sides carry an identity that was compared above and differs, so they are two devices.
        if ((!string.IsNullOrWhiteSpace(first.Fingerprint) || !string.IsNullOrWhiteSpace(first.IdentityPrefix))
            && (!string.IsNullOrWhiteSpace(second.Fingerprint) || !string.IsNullOrWhiteSpace(second.IdentityPrefix))) return false;

        var firstAlias = first.Alias.Trim();
        var secondAlias = second.Alias.Trim();
        if (firstAlias.Length == 0 || secondAlias.Length == 0) return false;
        return firstAlias.Equals(secondAlias, StringComparison.OrdinalIgnoreCase)
            || Math.Min(firstAlias.Length, secondAlias.Length) >= 4
                && (firstAlias.StartsWith(secondAlias, StringComparison.OrdinalIgnoreCase)
                    || secondAlias.StartsWith(firstAlias, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// ObservableCollection has no sort of its own, so the list is rebuilt in alias order using the
    /// current culture, ignoring case.
    /// </summary>
    private void SortNearby()
    {
        var sorted = NearbyDevices.OrderBy(x => x.Alias, StringComparer.CurrentCultureIgnoreCase).ToList();
        NearbyDevices.Clear();
        foreach (var peer in sorted) NearbyDevices.Add(peer);
    }

    /// <summary>
    /// Drops peers not seen for 30 seconds, then re-announces over Wi-Fi, restarts the Bluetooth
    /// watcher if needed and republishes relay presence once 30 seconds have passed since the last
    /// attempt.
    /// </summary>
    private void PruneNearby()
    {
        var cutoff = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(30);
        foreach (var stale in NearbyDevices.Where(x => x.LastSeen < cutoff).ToList()) NearbyDevices.Remove(stale);
        NoDevicesCard.Visibility = NearbyDevices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _ = _discovery.AnnounceAsync();
        _bluetoothDiscovery.EnsureRunning(true, true);
        if (DateTimeOffset.UtcNow - _lastBluetoothPresencePublish >= TimeSpan.FromSeconds(30))
            _ = PublishBluetoothPresenceAsync();
    }

    private void RefreshRecent()
    {
        RecentDevices.Clear();
        foreach (var recent in _recentStore.Load()) RecentDevices.Add(recent);
    }

    /// <summary>
    /// Reloads from the store on each call and applies the Sent/Received filter by case-insensitive
    /// direction match.
    /// </summary>
    private void RefreshHistory()
    {
        var all = _historyStore.Load();
        var filtered = _historyFilter switch
        {
            "sent" => all.Where(item => item.Direction.Equals("Sent", StringComparison.OrdinalIgnoreCase)),
            "received" => all.Where(item => item.Direction.Equals("Received", StringComparison.OrdinalIgnoreCase)),
            _ => all,
        };
        TransferHistory.Clear();
        foreach (var item in filtered) TransferHistory.Add(item);
        if (HistoryEmpty is not null)
            HistoryEmpty.Visibility = TransferHistory.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateHistoryFilterButtons();
    }

    /// <summary>
    /// Writes one entry per file, timestamped in UTC; the callers then call RefreshHistory to show
    /// it.
    /// </summary>
    private void RecordHistory(string direction, string name, string peer, long size, string localPath, string route)
    {
        _historyStore.Add(new TransferHistoryEntry
        {
            Timestamp = DateTimeOffset.UtcNow,
            Name = name,
            Direction = direction,
            Peer = peer,
            Size = size,
            LocalPath = localPath,
            Route = route
        });
    }

    private void HistoryAll_Click(object sender, RoutedEventArgs e) => SetHistoryFilter("all");
    private void HistoryReceived_Click(object sender, RoutedEventArgs e) => SetHistoryFilter("received");
    private void HistorySent_Click(object sender, RoutedEventArgs e) => SetHistoryFilter("sent");

    private void SetHistoryFilter(string filter)
    {
        _historyFilter = filter;
        RefreshHistory();
    }

    /// <summary>
    /// The Accent brush marks the active filter and Surface2 the others.
    /// </summary>
    private void UpdateHistoryFilterButtons()
    {
        if (HistoryAllButton is null) return;
        var active = (Brush)FindResource("Accent");
        var inactive = (Brush)FindResource("Surface2");
        HistoryAllButton.Background = _historyFilter == "all" ? active : inactive;
        HistoryReceivedButton.Background = _historyFilter == "received" ? active : inactive;
        HistorySentButton.Background = _historyFilter == "sent" ? active : inactive;
    }

    private async void ClearHistory_Click(object sender, RoutedEventArgs e)
    {
        // An empty history returns without asking.
        if (_historyStore.Load().Count == 0) return;
        var clear = await ShowAppDialogAsync("Clear transfer history?", "This removes the transfer history from this PC.", "Clear history", "Cancel", destructive: true, note: "Your transferred files will not be deleted.");
        if (!clear) return;
        _historyStore.Clear();
        RefreshHistory();
        SetStatus("Transfer history cleared");
    }

    private void OpenHistoryFile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: TransferHistoryEntry item }) return;
        // Entries whose file was moved or deleted only report that on the status line.
        if (string.IsNullOrWhiteSpace(item.LocalPath) || !File.Exists(item.LocalPath))
        {
            SetStatus("The local file is no longer available");
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo { FileName = item.LocalPath, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            SetStatus("Could not open file: " + ex.Message);
        }
    }

    /// <summary>
    /// Clicks on the status bar open the Transfers page, except when any ancestor of the clicked
    /// element is a button, so its Cancel button does not also switch pages.
    /// </summary>
    private void StatusBar_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        for (DependencyObject? source = e.OriginalSource as DependencyObject; source is not null;
             source = System.Windows.Media.VisualTreeHelper.GetParent(source))
        {
            if (source is System.Windows.Controls.Button) return;
        }

        SetSection("transfers");
    }

    /// <summary>
    /// Checks the selection against the relay's per-file and per-session byte limits defined in
    /// RelayClient, showing a dialog and returning false at the first breach; files missing on disk
    /// are skipped.
    /// </summary>
    private async Task<bool> ValidateRelaySelectionAsync()
    {
        long total = 0;
        foreach (var file in _selectedFiles)
        {
            if (!File.Exists(file)) continue;
            var size = new FileInfo(file).Length;
            if (size > RelayClient.MaxFileBytes)
            {
                await ShowAppDialogAsync("Internet transfer limit", $"{Path.GetFileName(file)} is larger than the 500 MB per-file Internet Relay limit.\n\nUse Nearby on the same Wi-Fi/LAN for larger local transfers.", "Close");
                return false;
            }
            total += size;
        }
        if (total > RelayClient.MaxSessionBytes)
        {
            await ShowAppDialogAsync("Internet transfer limit", "This selection is larger than the 2 GB Internet Relay session limit.\n\nUse Nearby on the same Wi-Fi/LAN for larger local transfers.", "Close");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Shows the single in-window dialog and returns a task that becomes true for the primary
    /// button and false for the secondary button, Escape, or being replaced by a newer dialog.
    /// </summary>
    private Task<bool> ShowAppDialogAsync(string title, string message, string primaryText,
        string? secondaryText = null, bool destructive = false, string? note = null, bool allowCancel = true)
    {
        _dialogCompletion?.TrySetResult(false);
        _dialogCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        AppDialogTitle.Text = title;
        AppDialogMessage.Text = message;
        AppDialogNote.Text = note ?? "";
        AppDialogNote.Visibility = string.IsNullOrWhiteSpace(note) ? Visibility.Collapsed : Visibility.Visible;
        AppDialogPrimaryButton.Content = primaryText;
        AppDialogPrimaryButton.Style = (Style)FindResource(destructive ? "DangerButton" : "PrimaryButton");
        _dialogCanCancel = allowCancel;

        // Without a secondary button the primary one spans all three columns at a fixed 180 width,
        // right-aligned; with one, it goes back to the third column and stretches.
        if (string.IsNullOrWhiteSpace(secondaryText))
        {
            AppDialogSecondaryButton.Visibility = Visibility.Collapsed;
            Grid.SetColumn(AppDialogPrimaryButton, 0);
            Grid.SetColumnSpan(AppDialogPrimaryButton, 3);
            AppDialogPrimaryButton.Width = 180;
            AppDialogPrimaryButton.HorizontalAlignment = HorizontalAlignment.Right;
        }
        else
        {
            AppDialogSecondaryButton.Content = secondaryText;
            AppDialogSecondaryButton.Visibility = Visibility.Visible;
            Grid.SetColumn(AppDialogPrimaryButton, 2);
            Grid.SetColumnSpan(AppDialogPrimaryButton, 1);
            AppDialogPrimaryButton.Width = double.NaN;
            AppDialogPrimaryButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        }

        AppDialogOverlay.Visibility = Visibility.Visible;
        AppDialogPrimaryButton.Focus();
        return _dialogCompletion.Task;
    }

    private void AppDialogPrimary_Click(object sender, RoutedEventArgs e) => CompleteAppDialog(true);
    private void AppDialogSecondary_Click(object sender, RoutedEventArgs e) => CompleteAppDialog(false);

    private void AppDialogOverlay_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Escape || !_dialogCanCancel) return;
        e.Handled = true;
        CompleteAppDialog(false);
    }

    /// <summary>
    /// Hides the overlay, clears the field and resets the Escape rule before setting the result, so
    /// a continuation that opens a new dialog starts from a clean state.
    /// </summary>
    private void CompleteAppDialog(bool result)
    {
        AppDialogOverlay.Visibility = Visibility.Collapsed;
        var completion = _dialogCompletion;
        _dialogCompletion = null;
        _dialogCanCancel = true;
        completion?.TrySetResult(result);
    }

    /// <summary>
    /// The first progress report switches the bar from indeterminate to the reported fraction; it
    /// is also used for incoming transfers, which is why the Cancel button is shown here.
    /// </summary>
    private void UpdateProgress(TransferProgress progress)
    {
        TransferProgressBar.IsIndeterminate = false;
        TransferProgressBar.Value = progress.Fraction;
        TransferProgressBar.Visibility = Visibility.Visible;
        CancelTransferButton.Visibility = Visibility.Visible;
        SetStatus($"{progress.Direction} {progress.FileIndex}/{progress.FileCount} - {progress.CurrentName} - {HumanBytes(progress.TransferredBytes)} / {HumanBytes(progress.TotalBytes)}");
    }

    /// <summary>
    /// Starting a transfer cancels and disposes any earlier token source, so only one transfer
    /// holds a live token; the bar stays indeterminate until progress arrives.
    /// </summary>
    private CancellationToken BeginActiveTransfer()
    {
        _activeTransferCts?.Cancel();
        _activeTransferCts?.Dispose();
        _activeTransferCts = new CancellationTokenSource();
        CancelTransferButton.Visibility = Visibility.Visible;
        TransferProgressBar.Value = 0;
        TransferProgressBar.IsIndeterminate = true;
        TransferProgressBar.Visibility = Visibility.Visible;
        return _activeTransferCts.Token;
    }

    /// <summary>
    /// Disposes without cancelling, because the transfer has already finished or failed.
    /// </summary>
    private void EndActiveTransfer()
    {
        _activeTransferCts?.Dispose();
        _activeTransferCts = null;
        CancelTransferButton.Visibility = Visibility.Collapsed;
        TransferProgressBar.Value = 0;
        TransferProgressBar.IsIndeterminate = false;
        TransferProgressBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Cancels both the outgoing token and any transfers the server is receiving; Handled keeps the
    /// click from reaching StatusBar_Click.
    /// </summary>
    private void CancelTransfer_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        _activeTransferCts?.Cancel();
        _nearbyServer.CancelActiveTransfers();
        SetStatus("Cancelling transfer…");
    }

    /// <summary>
    /// Fills the session panel; an empty QR URL makes CreateQrImage throw, which the caller's catch
    /// turns into a status message.
    /// </summary>
    private void ApplyRelaySession(RelaySession session)
    {
        RelayCode.Text = string.IsNullOrWhiteSpace(session.Code) ? "------" : session.Code.ToUpperInvariant();
        RelayPin.Text = string.IsNullOrWhiteSpace(session.Pin) ? "No access code" : ChunkPin(session.Pin);
        RelayUrl.Text = session.ShareUrl;
        RelayQrImage.Source = CreateQrImage(session.QrUrl);
        RelayResult.Visibility = Visibility.Visible;
        RelayFilesEmpty.Text = "No incoming Internet files yet.";
        UpdateRelayExpiry();
    }

    /// <summary>
    /// Rounds remaining time up: 90 seconds reads "2 min", 30 seconds reads "30 sec", and the floor
    /// of 1 keeps 0.4 seconds from showing as 0.
    /// </summary>
    private void UpdateRelayExpiry()
    {
        if (_relaySession is null)
        {
            RelayExpiry.Text = "Expires in --";
            return;
        }
        var remaining = _relaySession.ExpiresAt - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            RelayExpiry.Text = "Expired";
            return;
        }
        RelayExpiry.Text = remaining.TotalMinutes >= 1
            ? $"Expires in {Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes))} min"
            : $"Expires in {Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds))} sec";
    }

    /// <summary>
    /// Decides whether a relay failure is a missing Internet connection; messages about expiry,
    /// decline or cancellation are excluded first, so an HttpRequestException whose message says
    /// "expired" returns false.
    /// </summary>
    private static bool IsInternetConnectivityFailure(Exception error)
    {
        var text = error.Message ?? "";
        if (text.Contains("expired", StringComparison.OrdinalIgnoreCase)
            || text.Contains("declined", StringComparison.OrdinalIgnoreCase)
            || text.Contains("cancel", StringComparison.OrdinalIgnoreCase)) return false;
        if (error is HttpRequestException || error is SocketException) return true;
        if (error is IOException && (text.Contains("network", StringComparison.OrdinalIgnoreCase)
            || text.Contains("connect", StringComparison.OrdinalIgnoreCase))) return true;
        return text.Contains("name or service", StringComparison.OrdinalIgnoreCase)
            || text.Contains("resolve", StringComparison.OrdinalIgnoreCase)
            || text.Contains("network is unreachable", StringComparison.OrdinalIgnoreCase)
            || text.Contains("connection refused", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps errors to status text, with the order of checks deciding which wins: a TimeoutException
    /// with "Nearby Internet handoff expired" becomes the session-expired text, because the expiry
    /// check comes before the generic connection-lost branch.
    /// </summary>
    private static string FriendlyTransferError(Exception error, string action)
    {
        var text = error.Message ?? "";
        if (error is OperationCanceledException || text.Contains("cancel", StringComparison.OrdinalIgnoreCase))
            return "Transfer cancelled";
        if (text.Contains("declined", StringComparison.OrdinalIgnoreCase)) return text;
        if (text.Contains("expired", StringComparison.OrdinalIgnoreCase))
            return "Session expired - create or join a new transfer";
        if (error is BluetoothRelayUnavailableException || text.Contains("Bluetooth Nearby relay support", StringComparison.OrdinalIgnoreCase))
            return "Bluetooth Nearby is working, but the Transferly Relay server needs the current Bluetooth rendezvous update";
        if (text.Contains("integrity", StringComparison.OrdinalIgnoreCase)
            || text.Contains("checksum", StringComparison.OrdinalIgnoreCase))
            return "Integrity check failed - the file was not saved";
        if (text.Contains("too large", StringComparison.OrdinalIgnoreCase)
            || text.Contains("500 MB", StringComparison.OrdinalIgnoreCase)
            || text.Contains("2 GB", StringComparison.OrdinalIgnoreCase))
            return "File or selection is too large for Internet Relay";
        if (error is IOException || error is SocketException || error is TimeoutException
            || text.Contains("unreachable", StringComparison.OrdinalIgnoreCase)
            || text.Contains("connect", StringComparison.OrdinalIgnoreCase))
            return $"{action} connection was lost";
        // Fallback keeps the raw message, e.g. "Download failed: " followed by it.
        return $"{action} failed: {text}";
    }

    /// <summary>
    /// Offers the relay only for errors that look like a lost connection; cancellation, a decline
    /// or an integrity failure never do.
    /// </summary>
    private static bool ShouldOfferRelayFallback(Exception error)
    {
        var text = error.Message ?? "";
        if (error is OperationCanceledException) return false;
        if (text.Contains("declined", StringComparison.OrdinalIgnoreCase)
            || text.Contains("cancel", StringComparison.OrdinalIgnoreCase)
            || text.Contains("integrity", StringComparison.OrdinalIgnoreCase)) return false;
        return error is IOException || error is SocketException || error is TimeoutException
            || text.Contains("unreachable", StringComparison.OrdinalIgnoreCase)
            || text.Contains("connect", StringComparison.OrdinalIgnoreCase);
    }

    private void SelectedFilesList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => OpenSelectedFile();

    private void SelectedFilesList_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        e.Handled = true;
        OpenSelectedFile();
    }

    /// <summary>
    /// The selected index is used directly as an index into _selectedFiles, which works because the
    /// list control shows the items in the same order; for a missing file the containing folder
    /// opens instead.
    /// </summary>
    private void OpenSelectedFile()
    {
        var index = SelectedFilesList.SelectedIndex;
        if (index < 0 || index >= _selectedFiles.Count) return;
        var path = _selectedFiles[index];
        try
        {
            if (File.Exists(path))
            {
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                SetStatus("Opened " + Path.GetFileName(path));
                return;
            }

            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            {
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
                SetStatus("The file is no longer available - opened its folder instead");
                return;
            }
            SetStatus("The selected file is no longer available");
        }
        catch (Exception ex)
        {
            SetStatus("Could not open selected file: " + ex.Message);
        }
    }

    /// <summary>
    /// Drops paths that no longer exist before rebuilding the list and both summaries; a file that
    /// disappears between the check and the size read counts as 0 bytes.
    /// </summary>
    private void UpdateSelectedFiles()
    {
        _selectedFiles.RemoveAll(path => !File.Exists(path));
        SelectedFilesList.ItemsSource = _selectedFiles
            .Select(path => new { Name = Path.GetFileName(path), Path = path })
            .ToList();
        var total = _selectedFiles.Sum(path =>
        {
            try { return new FileInfo(path).Length; }
            catch { return 0L; }
        });
        SelectedSummary.Text = _selectedFiles.Count == 0
            ? "No files selected"
            : $"{_selectedFiles.Count} file(s) - {HumanBytes(total)}";
        InternetSelectedSummary.Text = _selectedFiles.Count == 0
            ? "No files selected - receive-only session"
            : $"{_selectedFiles.Count} file(s) - {HumanBytes(total)} ready for relay";
    }

    private void SetStatus(string text) => StatusText.Text = text;

    /// <summary>
    /// Creates the tray icon and its menu; any failure leaves _tray null, and every use of it is
    /// null-conditional.
    /// </summary>
    private void SetupTray()
    {
        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "transferly.ico");
            _tray = new Forms.NotifyIcon
            {
                Text = "Transferly - Ready to receive",
                Visible = true,
                Icon = File.Exists(iconPath) ? new System.Drawing.Icon(iconPath) : System.Drawing.SystemIcons.Application
            };
            _tray.DoubleClick += (_, _) => ShowFromTray();
            // Balloon clicks and menu actions are Windows Forms events, so they are marshalled
            // onto the WPF dispatcher.
            _tray.BalloonTipClicked += (_, _) => Dispatcher.Invoke(ShowFromTray);

            var menu = new Forms.ContextMenuStrip();
            System.Drawing.Image? actionIcon = null;
            if (File.Exists(iconPath))
            {
                // A 16×16 bitmap of the app icon decorates only the "Open" menu item; the Icon is
                // disposed once converted.
                using var icon = new System.Drawing.Icon(iconPath, 16, 16);
                actionIcon = icon.ToBitmap();
            }
            menu.Items.Add(new Forms.ToolStripMenuItem("Send files…", null, (_, _) => Dispatcher.Invoke(() =>
            {
                ShowFromTray();
                SetSection("send");
                ChooseFiles();
            })));
            menu.Items.Add(new Forms.ToolStripMenuItem("Receive status", null, (_, _) => Dispatcher.Invoke(() =>
            {
                ShowFromTray();
                SetSection("devices");
            })));
            menu.Items.Add(new Forms.ToolStripMenuItem("Transfers", null, (_, _) => Dispatcher.Invoke(() =>
            {
                ShowFromTray();
                SetSection("transfers");
            })));
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add(new Forms.ToolStripMenuItem("Open Transferly", actionIcon, (_, _) => Dispatcher.Invoke(ShowFromTray)));
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add("Exit Transferly", null, (_, _) => Dispatcher.Invoke(ExitApp));
            _tray.ContextMenuStrip = menu;
        }
        catch { /* A missing tray is not fatal; the window remains usable. */ }
    }

    private void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Closing the window hides it to the tray so receiving continues; only ExitApp sets _allowExit
    /// and lets the close go through.
    /// </summary>
    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_allowExit) return;
        e.Cancel = true;
        Hide();
        _tray?.ShowBalloonTip(1500, "Transferly", "Still ready to receive nearby transfers.", Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Declines a pending request first so its sender is not left waiting, then allows and performs
    /// the real close.
    /// </summary>
    private void ExitApp()
    {
        _pendingIncomingRequest?.Decline();
        _pendingIncomingRequest = null;
        _allowExit = true;
        Close();
    }

    /// <summary>
    /// Stops the timers first so no tick uses services being disposed, cancels any transfer, ends
    /// an owned relay session before the relay client is disposed, then disposes the discovery and
    /// server services.
    /// </summary>
    private async void MainWindow_Closed(object? sender, EventArgs e)
    {
        _pruneTimer.Stop();
        _relayTimer.Stop();
        _bluetoothOfferTimer.Stop();
        _activeTransferCts?.Cancel();
        _activeTransferCts?.Dispose();
        _tray?.Dispose();
        if (_relaySession is not null && _relayOwnsSession)
        {
            try { await _relay.EndAsync(_relaySession); }
            catch { /* Expiry will remove it anyway. */ }
        }
        _relay.Dispose();
        _bluetoothDiscovery.Dispose();
        await _discovery.DisposeAsync();
        await _nearbyServer.DisposeAsync();
    }

    /// <summary>
    /// Splits a 6-character code into two groups of three, e.g. "123456" becomes "123 456"; other
    /// lengths are returned unchanged.
    /// </summary>
    private static string ChunkPin(string pin) => pin.Length == 6 ? $"{pin[..3]} {pin[3..]}" : pin;

    /// <summary>
    /// Binary units with one decimal (two for GB) in the current culture's format: 1536 gives "1.5
    /// KB", and 5,368,709,120 gives "5.00 GB".
    /// </summary>
    private static string HumanBytes(long value)
    {
        if (value < 1024) return value + " B";
        var kb = value / 1024.0;
        if (kb < 1024) return kb.ToString("0.0") + " KB";
        var mb = kb / 1024.0;
        if (mb < 1024) return mb.ToString("0.0") + " MB";
        return (mb / 1024.0).ToString("0.00") + " GB";
    }

    /// <summary>
    /// Route picked in the route dialog; a null TransferRouteChoice stands for cancel.
    /// </summary>
    private enum TransferRouteChoice
    {
        DirectWifi,
        Internet,
    }
}
