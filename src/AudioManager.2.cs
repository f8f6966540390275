using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;


/// <summary>
/// This class is responsible for loading sounds and playing music, and for applying the audio settings
/// </summary>
class AudioManager : GameComponent
{
    #region enums
    // The value is cast as a short to find the matching music entry
    public enum AudioTracks : short
    {
        None = 1,

        // Non-gameplay
        Credits = 900,
        Intro = 920,
        Menu = 940,

        //World1
        MossCaverns = 1000,
        FungusDelvings = 1100,
        LostCityOfUr = 1200,

        //World2
        CrystalHoard = 1300,
        WintersDungeon = 1400,
        SkeletonsKeep = 1500,

        //World3
        InfernosPlayground = 1600,
        ShimmeringCaverns = 1700,
        TheShadowlands = 1800,

        //World 4
        MeltdownMetropolis = 1900,
        AstroWorld = 2000,
        ReefWorld = 2100
    }
    #endregion
    #region private fields
    private AssetLoader _assetLoader;
    private Dictionary<int, SoundEffectInstance> _soundInstances;
    private Dictionary<int, bool> _playOnceSounds; //Dummy items to track "loop once"
    //Play-once events to perform when sfx complete
    private Dictionary<int, System.Action> _completionCallbacks;
    private IEnumerable<TextEntry> _musicEntries;
    private StreamingSoundPlayer _musicPlayer;
    private bool _midiFallbackUsed;
    private bool _loopMusic;
    private bool _hasMusic;
    private float _sfxVolume = 1.0f;
    private AudioTracks _currentTrack = AudioTracks.None;
    #endregion
    #region accessors/modifiers
    public bool HasMusic { 
        get { return _hasMusic; } 
        private set { _hasMusic = value; }
    }
    public AudioTracks CurrentTrack { 
        get { return _currentTrack; }
        private set { _currentTrack = value; }
    }
    #endregion
    public AudioManager(Game mainGame) : base(mainGame) 
    {
        // Registered as a service so other components can look up this manager by type.
        mainGame.Services.AddService(typeof(AudioManager), this);
    }
    #region inherted publics
    /// <summary>
    /// Initialize things here, for the main reason of getting more control over them
    /// </summary>
    public override void Initialize()
    {
        _assetLoader = (AssetLoader)Game.Services.GetService(typeof(AssetLoader));
        _musicEntries = _assetLoader.GetEntries<StreamingSoundPlayer>();
        // Music is considered present only when there is a first entry, it has a non-empty Note
        // and the loader accepts it.
        if (!string.IsNullOrEmpty(_musicEntries.FirstOrDefault().Note))
            HasMusic = _assetLoader.IsAvailable(_musicEntries.ElementAt(0));
        _soundInstances = new Dictionary<int, SoundEffectInstance>();
        _playOnceSounds = new Dictionary<int, bool>();
        _completionCallbacks = new Dictionary<int, System.Action>();
        // Runs after the dictionaries exist because SetSfxVolume walks _soundInstances.
        ApplyVolumeSettings();
        //Initialize - MUST be last statement in this method
        base.Initialize();
    }
    /// <summary>
    /// Releases the play-once sounds and fires the completion
    /// events of the sounds that have stopped
    /// </summary>
    /// <param name="gameTime"></param>
    public override void Update(GameTime gameTime)
    {
        // Loop backwards to avoid issues with removal
        for (int i = _playOnceSounds.Count - 1; i >= 0; i--)
        {
            // Keys are read by position on each pass; counting down keeps the positions still to
            // be visited valid after a removal.
            int soundId = _playOnceSounds.Keys.ElementAt(i);
            if (_soundInstances.ContainsKey(soundId))
            {
                // A play-once sound is handed to the loader, dropped from all three maps, and its
                // callback is discarded without being invoked.
                _assetLoader.Unload(_soundInstances[soundId]);
                _soundInstances.Remove(soundId);
                _playOnceSounds.Remove(soundId);
                _completionCallbacks.Remove(soundId);
            }
        }

        // Sound complete, trigger its event
        for (int j = _completionCallbacks.Count - 1; j >= 0; j--)
        {
            int soundId = _completionCallbacks.Keys.ElementAt(j);

            // Play-once sounds are skipped, so only their release in the first loop ever removes
            // their callback.
            if (!_playOnceSounds.ContainsKey(soundId))
            {
                // The callback runs only once the instance reports Stopped; a paused sound keeps
                // its callback waiting.
                if (_soundInstances[soundId].State == SoundState.Stopped)
                {
                    // Removed after invoking so it fires once; a null callback is removed without
                    // a call.
                    _completionCallbacks[soundId]?.Invoke();

                    _completionCallbacks.Remove(soundId);
                }
            }
        }
    }
    protected override void Dispose(bool disposing)
    {
        // Try to dispose anything sound effect related here
        try
        {
            if (disposing)
            {
                if (_soundInstances != null)
                {
                    foreach (var instance in _soundInstances.Values)
                    {
                        if (instance != null && !instance.IsDisposed)
                        {
                            instance.Dispose();
                        }
                    }
                }
                if (_completionCallbacks != null)
                {
                    _completionCallbacks.Clear();
                }
                if (_playOnceSounds != null)
                {
                    _playOnceSounds.Clear();
                }
                if (_soundInstances != null)
                {
                    _soundInstances.Clear();
                }
                // The player is only disposed when music was found at startup.
                if (HasMusic)
                {
                    StopMusic();
                    if (_musicPlayer != null) _musicPlayer.Dispose();
                }
            }
        }
        finally
        {
            // Still need to call this no matter what
            base.Dispose(disposing);
        }
    }
    #endregion
    #region controller methods
    /// <summary>
    /// Play an effect
    /// </summary>
    /// <param name="soundId">Id of effect to play</param>
    public void PlaySound(int soundId)
    {
        PlaySound(soundId, false, 1.0f);
    }
    /// <summary>
    /// Play an effect at a specified volume
    /// </summary>
    /// <param name="soundId"></param>
    /// <param name="volume"></param>
    public void PlaySound(int soundId, float volume = 1.0f)
    {
        PlaySound(soundId, false, volume);
    }
    /// <summary>
    /// Play an effect at a specified volume
    /// When looping, an instance that is already playing is left as it is
    /// </summary>
    /// <param name="soundId"></param>
    /// <param name="loop"></param>
    /// <param name="volume"></param>
    public void PlaySound(int soundId, bool loop = false, float volume = 1.0f)
    {
        if (loop)
        {
            // If an instance of the sfx is already playing, do not loop again
            if (GetSoundState(soundId) == SoundState.Playing)
                return;
        }

        // Do not allow multiple instances of the same sound
        if (!IsTracked(soundId)) {
            try
            {
                var effect = _assetLoader.Load<SoundEffect>(soundId, null);
                _soundInstances.Add(soundId, effect.CreateInstance());
            }
            catch (System.Exception) {
                // If the effect cannot be loaded, the call ends quietly and nothing is added for
                // that id.
                return;
            }
        }

        // Do not allow same sound to repeatedly start if it is still playing
        if (_soundInstances[soundId].State == SoundState.Playing)
            _soundInstances[soundId].Stop();

        // The per-call volume is scaled by the stored sfx volume, e.g. 0.5 with an sfx volume of
        // 0.8 gives 0.4.
        _soundInstances[soundId].Volume = volume * _sfxVolume;

        // With sfx turned off, the instance is still created and its volume set, but it is not
        // started.
        if (!SettingsStore.CurrentSettings.PlaySfx) return;

        _soundInstances[soundId].Play();
    }
    /// <summary>
    /// Return whether a sound is playing
    /// If the sound does not exist in the collection, return false
    /// </summary>
    /// <param name="soundId"></param>
    /// <returns></returns>
    public bool IsPlaying(int soundId)
    {
        return GetSoundState(soundId) == SoundState.Playing;
    }
    /// <summary>
    /// Pause all playing sounds except the ones given by their indexes
    /// </summary>
    /// <param name="exceptIds"></param>
    public void PauseSoundsExcept(params int[] exceptIds)
    {
        foreach (var entry in _soundInstances)
        {
            // Leave the play-once effects (dummy sfx for loop control) alone
            if (!_playOnceSounds.ContainsKey(entry.Key))
            {
                // Sounds listed in exceptIds and persistent sounds keep playing.
                if (!exceptIds.Contains(entry.Key) && !IsPersistentSound(entry.Key))
                {
                    if (GetSoundState(entry.Key) == SoundState.Playing)
                    {
                        entry.Value.Pause();
                    }
                }
            }
        }
    }
    /// <summary>
    /// Resume multiple sounds
    /// </summary>
    public void ResumeSounds()
    {
        foreach (var entry in _soundInstances)
        {
            // Do not resume dummy sfx used for play-once or the play-once event will not trigger
            if (!_playOnceSounds.ContainsKey(entry.Key))
            {
                if (GetSoundState(entry.Key) == SoundState.Paused)
                {
                    entry.Value.Resume();
                }
            }
        }
    }
    /// <summary>
    /// Stop a sound
    /// </summary>
    /// <param name="soundId"></param>
    public void StopSound(int soundId)
    {
        if (IsTracked(soundId))
        {
            _soundInstances[soundId].Stop();
        }
    }
    /// <summary>
    /// Stop all sounds
    /// </summary>
    public void StopAllSounds()
    {
        foreach (var entry in _soundInstances)
        {
            // Do not stop dummy sfx for loop control
            if (!_playOnceSounds.ContainsKey(entry.Key))
            {
                if (!IsPersistentSound(entry.Key))
                {
                    entry.Value.Stop();
                }
            }
        }
    }
    /// <summary>
    /// Set the volume for ALL sfx
    /// </summary>
    /// <param name="value"></param>
    public void SetSfxVolume(float value)
    {
        // Early exit to avoid unnecessary set of every sound
        if (this._sfxVolume == value) return;

        float previousVolume = _sfxVolume;
        _sfxVolume = MathHelper.Clamp(value, 0.0f, 1.0f);
        foreach (var instance in _soundInstances.Values)
        {
            // Stopped instances are left alone; their volume is set again when PlaySound runs.
            // Playing ones trade the old sfx volume for the new one, keeping their own part.
            if (instance.State != SoundState.Stopped)
            {
                instance.Volume = previousVolume > 0 ? MathHelper.Clamp(instance.Volume / previousVolume * _sfxVolume, 0.0f, 1.0f) : _sfxVolume;
            }
        }
    }
    /// <summary>
    /// Run an action when the sfx is complete
    /// </summary>
    /// <param name="soundId"></param>
    /// <param name="callback"></param>
    public void AddCompletionCallback(int soundId, System.Action callback)
    {
        if (IsTracked(soundId))
        {
            // Only the first callback for a sound is kept; later ones for the same id are ignored
            // until it fires or is released.
            if (!_completionCallbacks.ContainsKey(soundId))
                _completionCallbacks.Add(soundId, callback); 
        }
    }
    /// <summary>
    /// Mark the sfx as play-once so it is released on the next update
    /// </summary>
    /// <param name="soundId"></param>
    public void PauseSound(int soundId)
    {
        if (IsTracked(soundId))
        {
            // Add throws if the id is already marked, but IsTracked is false for marked ids, so
            // this runs at most once before Update releases the sound.
            _playOnceSounds.Add(soundId, true); // Use key with no value
        }
    }
    #endregion
    #region private helpers
    /// <summary>
    /// Check whether a particular sfx is queued by the manager
    /// </summary>
    /// <param name="soundId"></param>
    /// <returns></returns>
    private bool IsTracked(int soundId)
    {
        // A sound marked play-once counts as untracked from the moment it is marked until Update
        // releases it.
        return _soundInstances.ContainsKey(soundId) && !_playOnceSounds.ContainsKey(soundId);
    }
    /// <summary>
    /// Return the state of a sound in the manager
    /// </summary>
    /// <param name="soundId"></param>
    /// <returns></returns>
    private SoundState GetSoundState(int soundId)
    {
        // Untracked or marked sounds report Stopped, so callers treat them like finished sounds.
        return IsTracked(soundId)
          ? _soundInstances[soundId].State
          : SoundState.Stopped;
    }
    #endregion
    #region music controller methods
    /// <summary>
    /// Play a music track
    /// </summary>
    /// <param name="track"></param>
    /// <param name="loop"></param>
    public void PlayMusic(AudioTracks track, bool loop = false)
    {
        // Music is only started when both the setting allows it and Initialize found music.
        if (!SettingsStore.CurrentSettings.PlayMusic) return;

        if (!HasMusic) return;

        if (track == AudioTracks.None)
        {
            StopMusic();
            return;
        }

        // Do not start the current track again
        if (track == CurrentTrack) return;

        int musicIndex;
        if (!TryGetMusicIndex(track, out musicIndex)) return;

        _loopMusic = loop;

        // Clear previous music, playing, paused or finished
        if (_musicPlayer != null)
        {
            _musicPlayer.Stop();
            _musicPlayer.Dispose();
        }

        _musicPlayer = _assetLoader.Load<StreamingSoundPlayer>(musicIndex, null);
        // The handler restarts the track when looping, or clears CurrentTrack when it ends.
        _musicPlayer.PlaybackCompleted += OnMusicCompleted;
        _musicPlayer.Volume = SettingsStore.CurrentSettings.MusicVolume;

        // CurrentTrack is set only after playback starts, so a failing load leaves the previous
        // track recorded.
        _musicPlayer.Restart();

        CurrentTrack = track;
    }
    
    /// <summary>
    /// Callback event when the song is finish. 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnMusicCompleted(object sender, EventArgs e)
    {
        // _loopMusic belongs to the latest PlayMusic call.
        if (_loopMusic)
            _musicPlayer.Restart();
        else
            CurrentTrack = AudioTracks.None;
    }
    /// <summary>
    /// Check if music is playing.
    /// </summary>
    /// <returns></returns>
    public bool IsMusicPlaying()
    {
        return _musicPlayer != null && _musicPlayer.State == SoundState.Playing;
    }

    /// <summary>
    /// Indicate whether the midi stream following the track was chosen
    /// </summary>
    /// <returns></returns>
    public bool IsMidiFallbackUsed()
    {
        return _midiFallbackUsed;
    }

    /// <summary>
    /// Pause the music player.
    /// </summary>
    public void PauseMusic()
    {
        _musicPlayer?.Pause();
    }
    public void ResumeMusic()
    {
        // Paused music stays paused while music is turned off in the settings.
        if (!SettingsStore.CurrentSettings.PlayMusic)
            return;

        if (_musicPlayer == null) return;

        _musicPlayer.Resume();
    }

    public void StopMusic()
    {
        _musicPlayer?.Stop();
        // Cleared even when there is no player, so the next PlayMusic for any track is not skipped
        // as already current.
        CurrentTrack = AudioTracks.None;
    }
    public void SetMusicVolume(float value) {
        if (!HasMusic)
            return;

        if (_musicPlayer != null)
            _musicPlayer.Volume = MathHelper.Clamp(value, 0.0f, 1.0f);
    }
    private bool TryGetMusicIndex(AudioTracks track, out int musicIndex)
    {
        // Reset on every lookup, so the flag describes only the most recent track request, even
        // one that found no entry.
        _midiFallbackUsed = false;

        // The enum value is the music entry's Flag, e.g. MossCaverns looks up the entry whose Flag
        // is 1000.
        musicIndex = (short)track;

        if (SettingsStore.CurrentSettings.PlayMidi)
        {
            // Use the midi stream that follows the track when there is one
            if (HasMusicEntry(musicIndex + 1))
            {
                // With PlayMidi on, the entry one above the track is used when present, e.g.
                // MossCaverns plays entry 1001 if it exists, else 1000.
                musicIndex += 1;
                _midiFallbackUsed = true;
            }
        }

        // False leaves the current music and CurrentTrack untouched, since PlayMusic returns
        // before stopping anything.
        return HasMusicEntry(musicIndex);
    }
    private bool HasMusicEntry(int musicIndex)
    {
        bool found = false;

        if (HasMusic)
        {
            using (var enumerator = _musicEntries.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    if (enumerator.Current.Flag == musicIndex)
                    {
                        found = true;
                        break;
                    }
                }
            }
        }

        return found;
    }
    #endregion
    #region other controller methods
    /// <summary>
    /// Reload the volumes from the settings
    /// Does not set play/pause status on music or sound
    /// </summary>
    public void ApplyVolumeSettings()
    {
        SetSfxVolume(SettingsStore.CurrentSettings.SfxVolume);
        SetMusicVolume(SettingsStore.CurrentSettings.MusicVolume);
    }
    /// <summary>
    /// Pause all sound and music
    /// </summary>
    public void PauseAll()
    {
        // Pause all sound
        PauseSoundsExcept(new int[0]);

        // Pause the music
        PauseMusic();
    }
    /// <summary>
    /// Resume all sound and music
    /// </summary>
    public void ResumeAll()
    {
        ResumeSounds();
        ResumeMusic();
    }
    /// <summary>
    /// Sounds that are neither paused nor stopped with the others
    /// </summary>
    private bool IsPersistentSound(int soundId)
    {
        // Id 6007 and every id of 7000 or above are skipped by PauseSoundsExcept and
        // StopAllSounds.
        return soundId == 6007 || soundId >= 7000;
    }
    #endregion
}
