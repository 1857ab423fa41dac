/*
 * Builds the notification-area icon and its dark-themed context menu, and turns clicks into events
 * for the owner. Media items send the command strings "toggle", "next" and "prev". Other items
 * request restoring the window, toggling Discord activity, checking for updates and exiting.
 * Clicks only raise events, so the play/pause label and Discord checkmark change only when the
 * owner calls UpdateTrack or SetDiscordState. Dispose hides the icon before disposing it and the
 * menu, and frees the bold font made for the restore item.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Callevia.Desktop.Tray;

public sealed class TrayIconManager : IDisposable
{
    private readonly NotifyIcon _notifyIcon;
    private readonly ContextMenuStrip _contextMenu;
    private readonly ToolStripMenuItem _itemTrackInfo;
    private readonly ToolStripMenuItem _itemPlayPause;
    private readonly ToolStripMenuItem _itemNext;
    private readonly ToolStripMenuItem _itemPrev;
    private readonly ToolStripMenuItem _itemShow;
    private readonly ToolStripMenuItem _itemDiscord;
    private readonly ToolStripMenuItem _itemCheckUpdate;
    private readonly ToolStripMenuItem _itemExit;

    private bool _isPlaying;
    private bool _isDisposed;

    public event Action<string>? MediaCommandRequested;
    public event Action? RestoreWindowRequested;
    public event Action? ToggleDiscordRequested;
    public event Action? CheckUpdateRequested;
    public event Action? ExitRequested;

    public TrayIconManager(Icon appIcon)
    {
        _contextMenu = new ContextMenuStrip
        {
            Renderer = new ToolStripProfessionalRenderer(new DarkColorTable()),
            ShowImageMargin = false,
            ForeColor = Color.FromArgb(230, 230, 235)
        };

        // Disabled so it acts as a track label rather than a clickable command.
        _itemTrackInfo = new ToolStripMenuItem("Callevia")
        {
            Enabled = false,
            ForeColor = Color.FromArgb(170, 170, 175)
        };

        // Sends "toggle" instead of play or pause, so the owner picks the action from its own
        // playback state.
        _itemPlayPause = new ToolStripMenuItem("▶  Воспроизведение", null, (_, _) => MediaCommandRequested?.Invoke("toggle"));
        _itemNext      = new ToolStripMenuItem("⏭  Следующий трек",   null, (_, _) => MediaCommandRequested?.Invoke("next"));
        _itemPrev      = new ToolStripMenuItem("⏮  Предыдущий трек", null, (_, _) => MediaCommandRequested?.Invoke("prev"));

        _itemDiscord = new ToolStripMenuItem("✓  Активность в Discord",   null, (_, _) => ToggleDiscordRequested?.Invoke());
        _itemCheckUpdate = new ToolStripMenuItem("Проверить обновления",   null, (_, _) => CheckUpdateRequested?.Invoke());

        // This font is created here and owned by this class; Dispose frees it.
        _itemShow = new ToolStripMenuItem("Развернуть Callevia", null, (_, _) => RestoreWindowRequested?.Invoke())
        {
            Font = new Font(_contextMenu.Font, FontStyle.Bold)
        };

        _itemExit = new ToolStripMenuItem("Выход", null, (_, _) => ExitRequested?.Invoke());

        _contextMenu.Items.Add(_itemTrackInfo);
        _contextMenu.Items.Add(new ToolStripSeparator());
        _contextMenu.Items.Add(_itemPlayPause);
        _contextMenu.Items.Add(_itemNext);
        _contextMenu.Items.Add(_itemPrev);
        _contextMenu.Items.Add(new ToolStripSeparator());
        _contextMenu.Items.Add(_itemDiscord);
        _contextMenu.Items.Add(_itemCheckUpdate);
        _contextMenu.Items.Add(new ToolStripSeparator());
        _contextMenu.Items.Add(_itemShow);
        _contextMenu.Items.Add(new ToolStripSeparator());
        _contextMenu.Items.Add(_itemExit);

        _notifyIcon = new NotifyIcon
        {
            Icon = appIcon,
            Text = "Callevia",
            ContextMenuStrip = _contextMenu,
            Visible = true
        };

        // Double clicks and single left clicks both raise the restore request; right clicks are
        // left to open the context menu.
        _notifyIcon.DoubleClick += (_, _) => RestoreWindowRequested?.Invoke();
        _notifyIcon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                RestoreWindowRequested?.Invoke();
            }
        };
    }

    public void SetDiscordState(bool enabled)
    {
        // The disabled text keeps leading spaces in place of the checkmark so both labels line up.
        _itemDiscord.Text = enabled ? "✓  Активность в Discord" : "    Активность в Discord";
    }

    public void UpdateTrack(string title, string artist, bool isPlaying)
    {
        _isPlaying = isPlaying;
        _itemPlayPause.Text = isPlaying ? "⏸  Пауза" : "▶  Воспроизведение";

        // With no artist the title stands alone, falling back to "Callevia" when both are blank; a
        // blank title with an artist still gives "artist — ".
        string cleanTitle = string.IsNullOrWhiteSpace(artist) ? (string.IsNullOrWhiteSpace(title) ? "Callevia" : title) : $"{artist} — {title}";
        // Menu text is capped at 40 characters, e.g. a 50-character string becomes its first 37
        // characters plus "..." (40).
        _itemTrackInfo.Text = cleanTitle.Length > 40 ? cleanTitle[..37] + "..." : cleanTitle;

        string tooltipText = $"Callevia: {cleanTitle}";
        // "Callevia: " adds 10 characters, so a track string of 54 or more gives 64 or more. That
        // is cut to 60 plus "...", 63 characters, which keeps the tooltip text under 64.
        if (tooltipText.Length >= 64) tooltipText = tooltipText[..60] + "...";
        _notifyIcon.Text = tooltipText;
    }

    public void SetAppIcon(Icon icon)
    {
        _notifyIcon.Icon = icon;
    }

    public void ShowBalloon(string title, string message, ToolTipIcon icon = ToolTipIcon.Info)
    {
        try
        {
            // The balloon is requested for 3000 ms; any exception from showing it is swallowed.
            _notifyIcon.ShowBalloonTip(3000, title, message, icon);
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        // Hiding before disposing takes the icon out of the notification area right away.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _contextMenu.Dispose();
        // The menu item does not own this bold font, so it is freed separately here.
        _itemShow.Font.Dispose();
    }

    /// <summary>
    /// Supplies dark colours for the menu border, background, hover and pressed states, and
    /// separators. The image-margin colours match the background.
    /// </summary>
    private sealed class DarkColorTable : ProfessionalColorTable
    {
        public override Color MenuBorder                  => Color.FromArgb(40, 40, 48);
        public override Color ToolStripDropDownBackground => Color.FromArgb(20, 20, 24);
        public override Color MenuItemSelected            => Color.FromArgb(45, 45, 55);
        public override Color MenuItemBorder              => Color.Transparent;
        public override Color MenuItemSelectedGradientBegin => Color.FromArgb(45, 45, 55);
        public override Color MenuItemSelectedGradientEnd   => Color.FromArgb(45, 45, 55);
        public override Color MenuItemPressedGradientBegin  => Color.FromArgb(35, 35, 42);
        public override Color MenuItemPressedGradientEnd    => Color.FromArgb(35, 35, 42);
        public override Color SeparatorDark               => Color.FromArgb(40, 40, 48);
        public override Color SeparatorLight              => Color.FromArgb(25, 25, 30);
        public override Color ImageMarginGradientBegin    => Color.FromArgb(20, 20, 24);
        public override Color ImageMarginGradientMiddle   => Color.FromArgb(20, 20, 24);
        public override Color ImageMarginGradientEnd      => Color.FromArgb(20, 20, 24);
    }
}
