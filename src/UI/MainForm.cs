using System.Diagnostics;
using Callevia.Desktop.Smtc;
using Callevia.Desktop.Tray;
using Callevia.Desktop.Updater;
using DiscordRPC;

namespace Callevia.Desktop.UI;

/// <summary>
/// The main window: shows the player and joins the tray icon, the system media controls, the
/// updater and Discord activity to it. Closing the window only hides it to the tray; the tray's
/// Exit ends the program.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// A placeholder for the product's own Discord application id.
    /// </summary>
    private const string DiscordApplicationId = "000000000000000000";

    private readonly PlayerView _player;
    private readonly TrayIconManager _tray;
    private readonly AppUpdater _updater;
    private readonly DiscordRpcClient _discord;
    private SmtcManager? _smtc;

    private bool _discordEnabled = true;
    private bool _updateRunning;
    private bool _exiting;

    public MainForm(string? deepLink)
    {
        Text = "Callevia";
        ClientSize = new Size(720, 420);
        Icon = SystemIcons.Application;

        _player = new PlayerView(deepLink) { Dock = DockStyle.Fill };
        _player.StateChanged += OnPlayerStateChanged;
        Controls.Add(_player);

        _tray = new TrayIconManager(Icon);
        _tray.MediaCommandRequested += _player.HandleCommand;
        _tray.RestoreWindowRequested += RestoreWindow;
        _tray.ToggleDiscordRequested += ToggleDiscord;
        _tray.CheckUpdateRequested += async () => await CheckForUpdatesAsync();
        _tray.ExitRequested += ExitApplication;

        string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Callevia");
        _updater = new AppUpdater(appDataDir, Application.ProductVersion);

        _discord = new DiscordRpcClient(DiscordApplicationId);
        _discord.Initialize();
        _tray.SetDiscordState(_discordEnabled);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        _smtc = new SmtcManager(Handle);
        // The media controls raise their buttons off the UI thread.
        _smtc.MediaCommandReceived += command => BeginInvoke(new Action(() => _player.HandleCommand(command)));
        OnPlayerStateChanged();
    }

    private void OnPlayerStateChanged()
    {
        PlayerTrack track = _player.Current;
        _tray.UpdateTrack(track.Title, track.Artist, _player.IsPlaying);
        _smtc?.UpdateMetadata(track.Title, track.Artist, track.Album, track.ArtworkUrl);
        _smtc?.UpdatePlaybackStatus(_player.IsPlaying);
        _smtc?.UpdateTimeline(track.Duration, _player.Position);
        if (_discordEnabled)
            _discord.SetPresence(new RichPresence { Details = track.Title, State = track.Artist });
    }

    private void RestoreWindow()
    {
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        Show();
        Activate();
        BringToFront();
    }

    private void ToggleDiscord()
    {
        _discordEnabled = !_discordEnabled;
        if (_discordEnabled) OnPlayerStateChanged();
        else _discord.ClearPresence();
        _tray.SetDiscordState(_discordEnabled);
    }

    private async Task CheckForUpdatesAsync()
    {
        // A click while a check or download runs does nothing.
        if (_updateRunning) return;
        _updateRunning = true;
        try
        {
            UpdateInfo? info = await _updater.CheckForUpdatesAsync();
            if (info is null)
            {
                _tray.ShowBalloon("Callevia", "У вас установлена последняя версия.");
                return;
            }

            var answer = MessageBox.Show(
                $"Доступна версия {info.Version}.\n\n{info.Changelog}\n\nЗагрузить и установить?",
                "Обновление Callevia", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (answer != DialogResult.Yes) return;

            // The download's continuations come back to the UI thread, so the title is set directly.
            string msiPath = await _updater.DownloadUpdateAsync(info, progress => Text = progress.Text ?? Text);
            AppUpdater.LaunchMsiUpgradeDetached(msiPath, Process.GetCurrentProcess().Id);
            ExitApplication();
        }
        catch (Exception ex)
        {
            _tray.ShowBalloon("Ошибка обновления", ex.Message, ToolTipIcon.Error);
        }
        finally
        {
            _updateRunning = false;
        }
    }

    private void ExitApplication()
    {
        _exiting = true;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The user's close hides the window to the tray; the process stays resident.
        if (!_exiting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tray.Dispose();
            _smtc?.Dispose();
            _updater.Dispose();
            _discord.Dispose();
        }
        base.Dispose(disposing);
    }
}
