using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;

namespace Calbemex;

/// <summary>
/// SFX + music. Two round-robin pools (UI click / SFX) and one music player
/// route through the SFX/Music buses, so each channel's volume can be set
/// separately. Clips are .ogg. TryLoad keeps a missing asset a warning
/// instead of a load crash.
/// </summary>
public partial class AudioManager : Node
{
    public static AudioManager Instance { get; private set; }

    private const string UiClickPath = "res://assets/audio/ui_click.ogg";
    private const string CoinShinyPath = "res://assets/audio/coin_shiny.ogg";
    private const int PoolSize = 3;

    // Bus volumes applied on _Ready.
    public const float DefaultMusicVolumeLinear = 0.4f;
    public const float DefaultSfxVolumeLinear = 1.0f;

    // Quieter music for quick game mode (DevFlags.Phase == 2).
    public const float QuickGameMusicVolumeLinear = 0.1f;

    private readonly AudioStreamPlayer[] _uiPool = new AudioStreamPlayer[PoolSize];
    private readonly AudioStreamPlayer[] _sfxPool = new AudioStreamPlayer[PoolSize];
    private int _uiNext;
    private int _sfxNext;

    // Streams load once per path and are reused every play after that,
    // so a fast burst of coins or rapid UI clicks doesn't thrash the file system.
    private readonly Dictionary<string, AudioStream> _streamCache = new();

    // Resolved once on _Ready, not per-play.
    private AudioStream _uiClick;
    private AudioStream _coinShiny;

    private AudioStreamPlayer _musicPlayer;
    private string _currentMusicPath;
    private int _sfxBusIndex;
    private int _musicBusIndex;

    public override void _Ready()
    {
        // Set first so the static accessor points at the node before any bus or player setup.
        Instance = this;
        // Must run before the volume setters below, which use the cached bus indices.
        EnsureBuses();

        for (int i = 0; i < PoolSize; i++)
        {
            _uiPool[i] = new AudioStreamPlayer { Bus = "SFX" };
            _sfxPool[i] = new AudioStreamPlayer { Bus = "SFX" };
            AddChild(_uiPool[i]);
            AddChild(_sfxPool[i]);
        }

        _musicPlayer = new AudioStreamPlayer { Bus = "Music" };
        AddChild(_musicPlayer);
        _musicPlayer.Finished += OnMusicFinished;
        _uiClick = TryLoadCached(UiClickPath);
        _coinShiny = TryLoadCached(CoinShinyPath);

        SetSfxVolumeLinear(DefaultSfxVolumeLinear);
        SetMusicVolumeLinear(DefaultMusicVolumeLinear);

        // Quick game mode overrides the default music volume set above.
        if (DevFlags.IsActive && DevFlags.Phase == 2)
        {
            SetMusicVolumeLinear(QuickGameMusicVolumeLinear);
        }

        // The volumes saved from Settings apply from each login on, not only once Settings opens.
        GameManager.Instance.Auth.LoggedIn += _ => ApplySavedVolumesAsync();
    }

    /// <summary>
    /// Reads the player's saved settings (user data "UserSettings"); a volume never saved keeps
    /// the current level.
    /// </summary>
    private async Task ApplySavedVolumesAsync()
    {
        var data = (await GameManager.Instance.Profile.GetSettingsAsync()).Data;
        if (data.TryGetValue("SfxVolume", out var sfx) && sfx.ValueKind == JsonValueKind.Number)
            SetSfxVolumeLinear(sfx.GetSingle());
        if (data.TryGetValue("MusicVolume", out var music) && music.ValueKind == JsonValueKind.Number)
            SetMusicVolumeLinear(music.GetSingle());
    }

    /// <summary>
    /// Creates the SFX and Music buses, each sending to Master, if the
    /// project doesn't define them yet, and caches their indices.
    /// </summary>
    private void EnsureBuses()
    {
        if (AudioServer.GetBusIndex("SFX") == -1)
        {
            AudioServer.AddBus();
            // A new bus is appended last, so its index is the count minus one.
            int busIndex = AudioServer.BusCount - 1;
            AudioServer.SetBusName(busIndex, "SFX");
            AudioServer.SetBusSend(busIndex, "Master");
        }

        if (AudioServer.GetBusIndex("Music") == -1)
        {
            AudioServer.AddBus();
            int busIndex = AudioServer.BusCount - 1;
            AudioServer.SetBusName(busIndex, "Music");
            AudioServer.SetBusSend(busIndex, "Master");
        }

        _sfxBusIndex = AudioServer.GetBusIndex("SFX");
        _musicBusIndex = AudioServer.GetBusIndex("Music");
    }

    public void SetSfxVolumeLinear(float linear)
    {
        AudioServer.SetBusVolumeDb(_sfxBusIndex, LinearToDb(linear));
    }

    public void SetMusicVolumeLinear(float linear)
    {
        AudioServer.SetBusVolumeDb(_musicBusIndex, LinearToDb(linear));
    }

    private static float LinearToDb(float linear)
    {
        // Zero or negative input maps to -80 dB as an effectively silent floor instead of passing
        // zero to the dB conversion; 0.4 gives about -8 dB.
        return linear <= 0 ? -80f : Mathf.LinearToDb(linear);
    }

    public void PlayUiClick()
    {
        if (_uiClick == null) return;
        var player = _uiPool[_uiNext];
        // Round robin over three players: a fourth rapid click reuses the first and cuts it off,
        // so at most three overlap.
        _uiNext = (_uiNext + 1) % PoolSize;
        player.Stream = _uiClick;
        player.Play();
    }

    public void PlayCoinShiny()
    {
        if (_coinShiny == null) return;
        // Coins share the SFX pool and index with PlaySfx, so a burst of either can cut off the
        // other.
        var player = _sfxPool[_sfxNext];
        _sfxNext = (_sfxNext + 1) % PoolSize;
        player.Stream = _coinShiny;
        player.Play();
    }

    public void PlaySfx(string path)
    {
        // A path that failed to load is not cached, so each call for it repeats the existence
        // check and warning.
        var stream = TryLoadCached(path);
        if (stream == null) return;
        var player = _sfxPool[_sfxNext];
        _sfxNext = (_sfxNext + 1) % PoolSize;
        player.Stream = stream;
        player.Play();
    }

    public void PlayMusic(string path)
    {
        // Same track already playing is left running instead of restarting; a stopped or finished
        // same track does restart.
        if (_currentMusicPath == path && _musicPlayer.Playing) return;
        var stream = TryLoadCached(path);
        if (stream == null) return;
        // Path is recorded only after a successful load, so a missing file leaves the current
        // music state unchanged.
        _currentMusicPath = path;
        _musicPlayer.Stream = stream;
        _musicPlayer.Play();
    }

    public void StopMusic()
    {
        _currentMusicPath = null;
        _musicPlayer.Stop();
    }

    private void OnMusicFinished()
    {
        // Loop only while we still want music; StopMusic clears _currentMusicPath.
        if (_currentMusicPath != null)
        {
            // Replays the same stream from the start, giving a loop even for clips not imported as
            // looping.
            _musicPlayer.Play();
        }
    }

    private AudioStream TryLoadCached(string path)
    {
        if (_streamCache.TryGetValue(path, out var cached)) return cached;
        var stream = TryLoad(path);
        if (stream != null) _streamCache[path] = stream;
        return stream;
    }

    // Resource existence check so that a missing file becomes a
    // readable warning instead of a load error.
    private static AudioStream TryLoad(string path)
    {
        if (ResourceLoader.Exists(path))
            return GD.Load<AudioStream>(path);
        GD.PushWarning($"AudioManager: missing {path} — this SFX will be silent until the file is added.");
        return null;
    }
}
