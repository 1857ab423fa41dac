/*
 * Drives MainForm and its tray through the real menu items and the media-control handler, reaching
 * private fields by name through reflection. The expected titles follow the order of
 * player-queue.json: the first track is Северное сияние, the second Летний дождь and the last
 * Ночной город. Parallel runs are turned off for the whole assembly, so no two tests hold forms,
 * tray icons or the named wake event at the same time.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Callevia.Desktop.Smtc;
using Callevia.Desktop.Tray;
using Callevia.Desktop.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Callevia.Desktop.Tests;

/// <summary>
/// Drives the window as Program.cs starts it, through the real tray menu.
/// </summary>
public class MainFormTests
{
    /// <summary>
    /// A wrong field name makes GetField return null, so the test fails with a
    /// NullReferenceException rather than an assertion message.
    /// </summary>
    private static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    private static ToolStripMenuItem Item(MainForm form, string name) => Field<ToolStripMenuItem>(Field<TrayIconManager>(form, "_tray"), name);

    [Fact]
    public void TrayPlayAndNext_ReachPlayerAndFollowItsState()
    {
        using var form = new MainForm("callevia://track/42");
        // Show runs OnLoad, which creates the media controls and pushes the first track to the
        // tray, so the checks below see that state.
        form.Show();
        var player = Field<PlayerView>(form, "_player");
        Assert.Contains("callevia://track/42", player.Text);
        Assert.Equal("Полярный экспресс — Северное сияние", Item(form, "_itemTrackInfo").Text);
        // The items take their text colour from the menu, light on its dark background.
        Assert.True(Item(form, "_itemPlayPause").Owner.ForeColor.GetBrightness() > 0.5f);

        Item(form, "_itemPlayPause").PerformClick();
        Assert.True(player.IsPlaying);
        Assert.Equal("⏸  Пауза", Item(form, "_itemPlayPause").Text);

        Item(form, "_itemNext").PerformClick();
        Assert.Equal("Летний дождь", player.Current.Title);
        Assert.Equal("Лёгкий бриз — Летний дождь", Item(form, "_itemTrackInfo").Text);

        Item(form, "_itemPrev").PerformClick();
        // Two steps back from the second track wrap past the first: with n tracks, (0 + n - 1) % n
        // gives the last index.
        Item(form, "_itemPrev").PerformClick();
        Assert.Equal("Ночной город", player.Current.Title);
        Item(form, "_itemPlayPause").PerformClick();
        Assert.Equal("▶  Воспроизведение", Item(form, "_itemPlayPause").Text);
    }

    [Fact]
    public void MediaControlButtons_ReachPlayer()
    {
        using var form = new MainForm(null);
        form.Show();
        var smtc = Field<SmtcManager>(form, "_smtc");
        var player = Field<PlayerView>(form, "_player");
        // Without the Windows Runtime the controls are unavailable; their buttons are raised by hand.
        Assert.False(smtc.IsAvailable);
        // A field-like event keeps its delegate in a private field of the same name, so this reads
        // MainForm's handler, which BeginInvokes each command onto the UI thread.
        var buttons = Field<Action<string>>(smtc, "MediaCommandReceived");

        foreach (string command in new[] { "play", "next", "pause", "play" })
            buttons(command);
        // The queued commands run only when messages are pumped; play, next, pause, play leaves
        // the second track playing.
        Application.DoEvents();
        Assert.Equal(("Летний дождь", true), (player.Current.Title, player.IsPlaying));

        buttons("stop");
        Application.DoEvents();
        Assert.False(player.IsPlaying);
    }

    [Fact]
    public void TrayDiscordItem_FlipsItsTick()
    {
        using var form = new MainForm(null);
        form.Show();

        Item(form, "_itemDiscord").PerformClick();
        Assert.Equal("    Активность в Discord", Item(form, "_itemDiscord").Text);
        Item(form, "_itemDiscord").PerformClick();
        Assert.Equal("✓  Активность в Discord", Item(form, "_itemDiscord").Text);
    }

    [Fact]
    public void CloseHidesToTray_RestoreShows_ExitDisposesTray()
    {
        var form = new MainForm(null);
        form.Show();
        var tray = Field<TrayIconManager>(form, "_tray");

        // Close called from code still reports UserClosing, so the close is cancelled and the form
        // is only hidden.
        form.Close();
        Assert.False(form.Visible);
        Assert.False(form.IsDisposed);

        Item(form, "_itemShow").PerformClick();
        Assert.True(form.Visible);

        Item(form, "_itemExit").PerformClick();
        Assert.True(form.IsDisposed);
        Assert.True(Field<bool>(tray, "_isDisposed"));
    }

    [Fact]
    public void WakeDuringStart_LaterWakeStillRestoresWindow()
    {
        // Signalled before the first copy has its window, as a second launch racing its start.
        using var wake = new EventWaitHandle(true, EventResetMode.AutoReset, "CalleviaDesktop_WakeUp_Event");
        var main = typeof(MainForm).Assembly.GetType("Callevia.Desktop.Program")!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Windows Forms needs a single-threaded apartment, so Main runs on its own STA thread
        // while this thread polls.
        var firstCopy = new Thread(() => main.Invoke(null, new object[] { new string[0] }));
        firstCopy.SetApartmentState(ApartmentState.STA);
        firstCopy.Start();
        MainForm? form = null;
        for (int i = 0; i < 100 && !(form?.Visible ?? false); i++, Thread.Sleep(50))
            form = Application.OpenForms.OfType<MainForm>().FirstOrDefault();

        // Close and the later Exit click go through Invoke because the form belongs to the first
        // copy's thread.
        form!.Invoke(new Action(form.Close));
        wake.Set();
        for (int i = 0; i < 100 && !form.Visible; i++) Thread.Sleep(50);
        // The result is kept here and asserted only after Exit and Join, so the first copy's
        // message loop ends even when the check fails.
        bool restored = form.Visible;
        form.Invoke(new Action(() => Item(form, "_itemExit").PerformClick()));
        firstCopy.Join();
        Assert.True(restored);
    }

    [Fact]
    public void UpdateTrack_CapsMenuLineAndTooltip()
    {
        using var tray = new TrayIconManager(SystemIcons.Application);
        var trackInfo = Field<ToolStripMenuItem>(tray, "_itemTrackInfo");
        var notifyIcon = Field<NotifyIcon>(tray, "_notifyIcon");

        tray.UpdateTrack(new string('t', 60), "Artist", true);
        // "Artist — " is 9 characters, so the menu line is held to 40: 9 + 28 title characters + 3
        // dots.
        Assert.Equal(("Artist — " + new string('t', 28) + "...").Length, trackInfo.Text.Length);
        Assert.EndsWith("...", trackInfo.Text);
        Assert.Equal(63, notifyIcon.Text.Length);
        Assert.EndsWith("...", notifyIcon.Text);

        // A blank title with no artist falls back to the product name, and the tooltip puts its
        // "Callevia: " prefix before it.
        tray.UpdateTrack(" ", "", false);
        Assert.Equal("Callevia", trackInfo.Text);
        Assert.Equal("Callevia: Callevia", notifyIcon.Text);

        tray.UpdateTrack("", "Artist", false);
        Assert.Equal("Artist — ", trackInfo.Text);
    }
}
