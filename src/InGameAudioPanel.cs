/*
 * Two sliders set SFX and music volume live through AudioManager while the panel is open. Open
 * seeds the sliders from the current bus levels. Closing hides the panel at once and saves both
 * values to the profile settings in the background.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Calbemex;

public partial class InGameAudioPanel : Control
{
    private StyledSlider _sfxSlider = null!;
    private StyledSlider _musicSlider = null!;
    private Button _closeButton = null!;

    public override void _Ready()
    {
        _sfxSlider     = GetNode<StyledSlider>("%SfxSlider");
        _musicSlider   = GetNode<StyledSlider>("%MusicSlider");
        _closeButton   = GetNode<Button>("%CloseButton");

        _sfxSlider.ValueChanged     += OnSfxChanged;
        _musicSlider.ValueChanged   += OnMusicChanged;
        _closeButton.Pressed        += OnClosePressed;
    }

    public void Open()
    {
        // Reflect current bus state without firing the change handler
        int sfxIdx   = AudioServer.GetBusIndex("SFX");
        int musicIdx = AudioServer.GetBusIndex("Music");
        // A missing bus (index -1) reads as 0 dB, which DbToLinear turns into full volume 1.0.
        float sfxDb   = sfxIdx   >= 0 ? AudioServer.GetBusVolumeDb(sfxIdx)   : 0f;
        float musicDb = musicIdx >= 0 ? AudioServer.GetBusVolumeDb(musicIdx) : 0f;
        // A bus above 0 dB maps past 1, for example +6 dB is about 2.0, so the value is clamped
        // into the slider's 0..1 range.
        _sfxSlider.SetValueNoSignal(Mathf.Clamp(Mathf.DbToLinear(sfxDb), 0f, 1f));
        _musicSlider.SetValueNoSignal(Mathf.Clamp(Mathf.DbToLinear(musicDb), 0f, 1f));
        Visible = true;
    }

    public void Close() => Visible = false;

    private void OnSfxChanged(float value) => AudioManager.Instance.SetSfxVolumeLinear(value);

    private void OnMusicChanged(float value) => AudioManager.Instance.SetMusicVolumeLinear(value);

    private void OnClosePressed()
    {
        Close();
        // The save is not awaited, so a failure shows only as the error toast.
        _ = SaveAsync();
    }

    private async Task SaveAsync()
    {
        var userSettings = await GameManager.Instance.Profile.GetSettingsAsync();

        var payload = new Dictionary<string, object>();
        // Every existing setting is copied first, so the payload carries those keys along with the
        // two volumes.
        foreach (var kv in userSettings.Data) payload[kv.Key] = kv.Value;
        payload["SfxVolume"]   = (double)_sfxSlider.Value;
        payload["MusicVolume"] = (double)_musicSlider.Value;
        if (!await GameManager.Instance.Profile.UpdateSettingsAsync(payload))
            DialogManager.Instance.Toast("خطا در ذخیره تنظیمات", ToastType.Error);
    }
}
