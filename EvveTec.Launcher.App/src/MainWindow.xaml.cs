/*
 * Builds the launcher window and runs its jobs. The constructor routes state-machine and voice
 * status events to the controls, and Loaded starts StartAsync, which does the following in order:
 * loads settings and the profile, creates the identity session, starts push-to-talk and the
 * background voice reconnect loop, restores sign-in, starts news and status fetches without
 * waiting for them, then downloads the signed manifest and rests in NeedsInstall or Ready. Every
 * button and selection handler hands its work to RunAsync, so a failure is shown and logged
 * instead of escaping an async void handler. The handlers share the settings record, the manifest
 * (null until loaded), the tunnel and the closing token. OnClosing cancels that token and disposes
 * everything before it lets the window close.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvveTec.Game.Services;
using EvveTec.Launcher.Auth;
using EvveTec.Launcher.Contracts;
using EvveTec.Launcher.Core;
using EvveTec.Launcher.Diagnostics;
using EvveTec.Launcher.Infrastructure;
using EvveTec.Launcher.Update;
using EvveTec.Launcher.Voice;

namespace EvveTec.Launcher.App;

/// <summary>
/// Creates the launcher's parts and joins each job to a control; every stage move goes through the
/// state machine, and every error shown is written to the log as well.
/// </summary>
public partial class MainWindow : Window
{
    private const int GamePort = 7777;
    private readonly LauncherPaths paths = new();
    private readonly HttpClient http = AppServices.CreateHttpClient();
    private readonly LauncherStateMachine state = new();
    private readonly VoiceGatewaySession voice = new();
    /// <summary>
    /// Cancelled once, on the first close. Every network call, the reconnect loop and the game wait
    /// take its token, and RunAsync reads it to tell a shutdown from a real failure.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    private readonly SettingsStore settingsStore;
    private readonly RedactingLogger logger;
    /// <summary>
    /// The whole record is replaced on each save. The push-to-talk and reconnect lambdas read this
    /// field on every call, so they always see the latest values without being rebuilt.
    /// </summary>
    private LauncherSettings settings = new();
    private LauncherProfile? profile;
    private LauncherIdentitySession? identity;
    /// <summary>
    /// Null until StartAsync downloads it. The update and play buttons refuse to run before then,
    /// and the reconnect loop waits for it.
    /// </summary>
    private UpdateManifest? manifest;
    private PushToTalkMonitor? pushToTalk;
    private LocalGameTransport? transport;
    /// <summary>
    /// Set only after cleanup has finished, so the second pass through OnClosing lets the window
    /// close.
    /// </summary>
    private bool cleanedUp;

    public MainWindow()
    {
        InitializeComponent();
        settingsStore = new SettingsStore(paths);
        logger = new RedactingLogger(paths);
        // Dispatcher.Invoke runs the update on the window's thread and waits for it, so events
        // raised from worker threads can still touch the controls.
        state.Changed += (_, progress) => Dispatcher.Invoke(() => { StatusText.Text = progress.Message; Progress.Value = progress.Percent; });
        voice.StatusChanged += (_, status) => Dispatcher.Invoke(() => VoiceStatusText.Text = status);
        Loaded += async (_, _) => await RunAsync(StartAsync);
    }

    private async Task StartAsync()
    {
        // Settings are loaded first because the controls and the push-to-talk callbacks below read
        // them.
        settings = await settingsStore.LoadAsync();
        profile = AppServices.LoadProfile(paths);
        identity = new LauncherIdentitySession(http, profile.IdentityApiUrl, profile.LauncherVersion);
        identity.Changed += (_, _) => Dispatcher.Invoke(ShowUser);
        ClientRootBox.Text = settings.ClientRoot;
        ExistingClientBox.IsChecked = settings.ClientRootConfirmed;
        VoiceBox.IsChecked = settings.AutoConnectVoice;
        MicrophoneBox.ItemsSource = VoiceGatewaySession.GetMicrophones().Select(microphone => new { microphone.Index, microphone.Name }).ToArray();
        MicrophoneBox.SelectedValue = settings.MicrophoneDevice;
        // The microphone and gain are read when the key is pressed, not now, so a device chosen
        // later applies to the next press.
        pushToTalk = new PushToTalkMonitor(() => voice.IsConnected, () => voice.StartPushToTalkAsync(settings.MicrophoneDevice, settings.InputGain), voice.StopPushToTalk);
        pushToTalk.Start();
        // The task is not awaited and runs until the closing token is cancelled. It connects only
        // while auto-connect is on, the user is signed in, the manifest is loaded and no session
        // is open.
        _ = new VoiceReconnectLoop(
            () => settings.AutoConnectVoice && identity.IsSignedIn && manifest is not null,
            () => voice.IsSessionOpen,
            async token => await voice.ConnectAsync(manifest!.Voice, await identity.GetAccessTokenAsync(token), token)).RunAsync(closing.Token);

        // This has its own RunAsync, so a failed restore shows an error while StartAsync still
        // goes on to load the release.
        await RunAsync(() => identity.RestoreAsync(closing.Token));
        // Not awaited, so a slow or failing news feed does not hold up the release. The assignment
        // after the await runs back on the UI thread, because WPF's synchronization context is
        // kept.
        _ = RunAsync(async () => NewsList.ItemsSource = await new NewsClient(http, paths).GetLatestAsync(new Uri(profile.NewsFeedUrl), closing.Token));
        if (!string.IsNullOrWhiteSpace(profile.StatusUrl))
            _ = RunAsync(async () =>
            {
                var status = await new PublicStatusClient(http).GetAsync(new Uri(profile.StatusUrl), closing.Token);
                // A missing player count shows as "?", for example "Online, ? players". When
                // offline, the server's message is shown, or "Offline" if there is none.
                ServerText.Text = status.Online ? $"Online, {status.PlayersOnline?.ToString() ?? "?"} players" : status.Message ?? "Offline";
            });

        // An unavailable channel stops here, before any manifest exists, so the update button
        // reports that the release is not loaded.
        if (ReleaseChannelPolicy.GetUnavailableReason(profile) is { } reason)
        {
            state.MoveTo(new LauncherProgress(LauncherStage.Error, reason));
            return;
        }
        // If the download throws, the outer RunAsync sees the non-resting LoadingManifest stage
        // and moves to Error.
        state.MoveTo(new LauncherProgress(LauncherStage.LoadingManifest, "Loading the release..."));
        manifest = await new ManifestClient(http).DownloadVerifiedAsync(new Uri(profile.UpdateManifestUrl), profile.ManifestPublicKeyPem ?? "", closing.Token);
        if (!settings.ClientSetupCompleted)
        {
            state.MoveTo(new LauncherProgress(LauncherStage.NeedsInstall, "Choose a game folder, then install the game."));
            return;
        }
        state.MoveTo(new LauncherProgress(LauncherStage.Ready, "Ready to play."));
        // The automatic check runs only when setup is complete and the stage has just become
        // Ready.
        if (settings.AutoCheckUpdates) await UpdateAsync();
    }

    /// <summary>
    /// Shows and logs what a job throws; a job that fails part-way through a stage leaves the
    /// launcher in Error, from which the update button repairs, while the resting stages stay.
    /// </summary>
    private async Task RunAsync(Func<Task> job)
    {
        try
        {
            await job();
        }
        catch (Exception exception)
        {
            // Jobs cancelled by closing the window end quietly.
            if (closing.IsCancellationRequested) return;
            ErrorText.Text = exception.Message;
            // Only stages that are in the middle of work fall to Error. For example, a failed
            // download in Downloading becomes Error, so the next update click repairs. A failed
            // news fetch while the launcher is Ready leaves it Ready.
            if (state.Current.Stage is not (LauncherStage.Idle or LauncherStage.Ready or LauncherStage.NeedsInstall or LauncherStage.Running or LauncherStage.Error))
                state.MoveTo(new LauncherProgress(LauncherStage.Error, exception.Message));
            // The log is written after the message is shown, so a slow log write does not delay
            // what the user sees.
            await logger.WriteAsync("ERROR", exception.Message);
        }
    }

    private void ShowUser() =>
        UserText.Text = identity?.User is { } user ? "Signed in as " + (user.DisplayName ?? user.AccountName) : "Not signed in";

    private Task SaveSettingsAsync(LauncherSettings next)
    {
        // The field changes before the write finishes, so callers see the new value even if saving
        // then throws.
        settings = next;
        return settingsStore.SaveAsync(next);
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // The callback gets the verification address and user code and may run off the UI thread,
        // which is why it goes through the Dispatcher.
        await identity!.SignInAsync((uri, code) => Dispatcher.Invoke(() =>
        {
            SignInCodeText.Text = $"Enter the code {code} at {uri}";
            // OpenExternal allows HTTPS only; any other address stays shown for the user to open.
            try { AppServices.OpenExternal(uri.AbsoluteUri); }
            catch (InvalidOperationException) { }
        }), closing.Token);
        // The code is cleared only on success. After a failure it stays visible beside the error.
        SignInCodeText.Text = "";
    });

    private async void SignOut_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        await identity!.SignOutAsync(closing.Token);
        // Voice is disconnected after sign-out, because its session was opened with the signed-out
        // user's token.
        await voice.DisconnectAsync();
    });

    private async void ChooseFolder_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose the game folder", InitialDirectory = settings.ClientRoot };
        if (dialog.ShowDialog(this) != true) return;
        // When "existing client" is checked, the folder counts as already installed, so setup is
        // marked complete and the next start goes to Ready instead of NeedsInstall. This does not
        // change the current stage.
        var existing = ExistingClientBox.IsChecked == true;
        var root = ClientLocationPolicy.Validate(dialog.FolderName, existing);
        ClientRootBox.Text = root;
        await SaveSettingsAsync(settings with { ClientRoot = root, ClientRootConfirmed = existing, ClientSetupCompleted = existing });
    });

    private async void Update_Click(object sender, RoutedEventArgs e) => await RunAsync(UpdateAsync);

    /// <summary>Installs from NeedsInstall, repairs from Error and checks from Ready, then applies what the scan found.</summary>
    private async Task UpdateAsync()
    {
        if (manifest is null) throw new InvalidOperationException("The release is not loaded yet.");
        // The current stage picks the wording. For example, from Ready the launcher moves to
        // Checking, and from Error it moves to Repairing.
        state.MoveTo(state.Current.Stage switch
        {
            LauncherStage.NeedsInstall => new LauncherProgress(LauncherStage.Installing, "Installing the game..."),
            LauncherStage.Error => new LauncherProgress(LauncherStage.Repairing, "Repairing the game..."),
            _ => new LauncherProgress(LauncherStage.Checking, "Checking the game files..."),
        });
        var updater = new ClientUpdater(http);
        var scan = await updater.ScanAsync(settings.ClientRoot, manifest, closing.Token);
        // When the scan finds nothing, no apply runs, so no lock is taken and no receipt is
        // written.
        if (scan.ChangedFiles.Count > 0 || scan.DeleteFiles.Count > 0)
            await updater.ApplyAsync(settings.ClientRoot, manifest, scan, new ImmediateProgress<LauncherProgress>(progress => Dispatcher.Invoke(() => state.MoveTo(progress))), closing.Token);
        // Apply moves the stage to Downloading, so Completed is shown after a real change. A check
        // from Ready that found nothing stays in Checking and goes straight to Ready. An install
        // or repair that found nothing still shows Completed.
        if (state.Current.Stage != LauncherStage.Checking)
            state.MoveTo(new LauncherProgress(LauncherStage.Completed, "The game is up to date.", 100));
        // Setup counts as complete only after a scan, and an apply when needed, has succeeded.
        await SaveSettingsAsync(settings with { ClientSetupCompleted = true });
        state.MoveTo(new LauncherProgress(LauncherStage.Ready, "Ready to play."));
    }

    private async void Play_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (manifest is null) throw new InvalidOperationException("The release is not loaded yet.");
        if (ProcessSafety.IsGameRunning()) throw new InvalidOperationException("The game is already running.");
        state.MoveTo(new LauncherProgress(LauncherStage.Starting, "Starting the game..."));
        try
        {
            // Without a transport gateway no tunnel is opened, and the game is launched directly.
            if (!string.IsNullOrWhiteSpace(manifest.Game.TransportGateway))
            {
                // A lab gateway on this machine replaces the signed one, for local runs.
                var lab = Environment.GetEnvironmentVariable("L2AI_GAME_GATEWAY");
                // The flag tells the transport whether the environment override is in use.
                transport = new LocalGameTransport(new SessionTicketClient(identity!),
                    new Uri(string.IsNullOrWhiteSpace(lab) ? manifest.Game.TransportGateway : lab), !string.IsNullOrWhiteSpace(lab));
                transport.ConnectionLost += (_, _) => Dispatcher.Invoke(() => ErrorText.Text = "The connection to the game server was lost.");
                transport.Start(manifest.Game.LoginPort, GamePort);
            }
            // The using statement disposes the process object once the wait ends or throws.
            using var game = ProcessSafety.LaunchGame(settings.ClientRoot, manifest.Game);
            state.MoveTo(new LauncherProgress(LauncherStage.Running, "The game is running."));
            // Closing the window cancels the wait. RunAsync then returns quietly, because closing
            // has been requested.
            await game.WaitForExitAsync(closing.Token);
        }
        finally
        {
            // The tunnel is stopped on every way out: normal exit, a failed launch or a cancelled
            // wait.
            await StopTransportAsync();
        }
        // Reached only after a normal exit. A launch that fails in Starting falls to Error through
        // RunAsync.
        state.MoveTo(new LauncherProgress(LauncherStage.Ready, "Ready to play."));
    });

    private async void Diagnostics_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // Before the manifest loads, the game and voice settings are passed as null. The profile
        // is assumed to be loaded already.
        var checks = await new DiagnosticsRunner(http).RunAsync(settings.ClientRoot, new Uri(profile!.WebsiteUrl), manifest?.Game, manifest?.Voice, closing.Token);
        DiagnosticsList.ItemsSource = checks.Select(check => $"{(check.Passed ? "PASS" : "FAIL")}  {check.Name}: {check.Detail}").ToArray();
        var bundle = DiagnosticsRunner.CreateSupportBundle(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), paths.LogRoot, checks);
        BundleText.Text = "Support bundle: " + bundle;
    });

    /// <summary>
    /// If the selected value is not an int, for example when nothing is selected, nothing is saved.
    /// The selection StartAsync makes also lands here and saves the same device again.
    /// </summary>
    private async void Microphone_Changed(object sender, SelectionChangedEventArgs e) => await RunAsync(() =>
        MicrophoneBox.SelectedValue is int device ? SaveSettingsAsync(settings with { MicrophoneDevice = device }) : Task.CompletedTask);

    private async void Voice_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        await SaveSettingsAsync(settings with { AutoConnectVoice = VoiceBox.IsChecked == true });
        // Turning the option on does not connect here. The reconnect loop connects on its next
        // pass once its conditions hold.
        if (!settings.AutoConnectVoice) await voice.DisconnectAsync();
    });

    private async void Website_Click(object sender, RoutedEventArgs e) => await RunAsync(() => OpenAsync(profile?.WebsiteUrl));

    private async void Discord_Click(object sender, RoutedEventArgs e) => await RunAsync(() => OpenAsync(profile?.DiscordUrl));

    private async void Telegram_Click(object sender, RoutedEventArgs e) => await RunAsync(() => OpenAsync(profile?.TelegramUrl));

    private async void News_DoubleClick(object sender, MouseButtonEventArgs e) => await RunAsync(() => OpenAsync((NewsList.SelectedItem as NewsItem)?.Url));

    /// <summary>Taken from the field first, so the game's exit and the window's close dispose it once.</summary>
    private async Task StopTransportAsync()
    {
        if (transport is not { } open) return;
        // Clearing the field before the await means a call made during disposal finds nothing to
        // dispose.
        transport = null;
        await open.DisposeAsync();
    }

    private static Task OpenAsync(string? url)
    {
        // A blank or missing address does nothing. Errors thrown by OpenExternal reach the
        // caller's RunAsync.
        if (!string.IsNullOrWhiteSpace(url)) AppServices.OpenExternal(url);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The first close is held back until the voice loop is stopped and the session, the monitor
    /// and any tunnel are disposed; then the window closes for real.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        if (cleanedUp) return;
        // Close cannot wait for async cleanup, so the first close is cancelled and redone once the
        // cleanup is finished.
        e.Cancel = true;
        // Cancelling first stops the reconnect loop and any game wait before the objects they use
        // are disposed.
        closing.Cancel();
        pushToTalk?.Dispose();
        await StopTransportAsync();
        await voice.DisposeAsync();
        cleanedUp = true;
        // Close calls OnClosing again, which now returns at the first check without cancelling.
        Close();
    }
}
