// Stands in for the Callevia web player that the main window shows in the product. It plays, with
// no sound, the queue in player-queue.json beside the program, takes the command strings that the
// tray and the media controls send, and raises StateChanged when its track or play state changes.

using System.Text.Json;

namespace Callevia.Desktop.UI;

public sealed record PlayerTrack(string Title, string Artist, string Album, string ArtworkUrl, double Duration);

public sealed class PlayerView : Label
{
    private readonly PlayerTrack[] _queue;
    private readonly string? _deepLink;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private int _index;

    public event Action? StateChanged;

    public PlayerView(string? deepLink)
    {
        _deepLink = deepLink;
        string json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "player-queue.json"));
        _queue = JsonSerializer.Deserialize<PlayerTrack[]>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        TextAlign = ContentAlignment.MiddleCenter;
        BackColor = Color.FromArgb(20, 20, 24);
        ForeColor = Color.White;
        _timer.Tick += (_, _) =>
        {
            // The end of a track goes on to the next one, still playing.
            if (++Position >= Current.Duration) HandleCommand("next");
            else ShowState();
        };
        ShowState();
    }

    public PlayerTrack Current => _queue[_index];
    public double Position { get; private set; }
    public bool IsPlaying { get; private set; }

    public void HandleCommand(string command)
    {
        switch (command)
        {
            case "toggle": IsPlaying = !IsPlaying; break;
            case "play": IsPlaying = true; break;
            case "pause": IsPlaying = false; break;
            case "stop": IsPlaying = false; Position = 0; break;
            case "next": _index = (_index + 1) % _queue.Length; Position = 0; break;
            case "prev": _index = (_index + _queue.Length - 1) % _queue.Length; Position = 0; break;
            default: return;
        }
        _timer.Enabled = IsPlaying;
        ShowState();
        StateChanged?.Invoke();
    }

    private void ShowState()
    {
        Text = $"{Current.Artist} — {Current.Title}\n{Current.Album}\n\n" +
               $"{(IsPlaying ? "Воспроизведение" : "Пауза")}  {TimeSpan.FromSeconds(Position):m\\:ss} / {TimeSpan.FromSeconds(Current.Duration):m\\:ss}\n\n" +
               $"Ссылка: {_deepLink ?? "—"}";
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
