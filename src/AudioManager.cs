/*
 * Plays sound effects and streamed music for the game, and registers itself as a game service so
 * other components can fetch it. Each sound effect is loaded by integer id on first play and
 * cached as one instance per id. Release requests and completion callbacks are queued and only
 * processed in Update, so they take effect on the next frame. Music goes through a single stream
 * player that is replaced on each track change, and an alternate asset id is used when MIDI
 * playback is enabled. Initialize must run before any play call, because it fetches the content
 * loader and creates the dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

internal class AudioManager : GameComponent {
    private IEnumerable<AssetReference> _musicAssets;
    private AdpcmStreamPlayer _musicPlayer;
    private ContentLoader2 _content;
    private bool _usingMidi;
    private bool _loopMusic;
    /// <summary>
    /// One cached instance per sound id; an entry stays until Update processes a release request
    /// for it.
    /// </summary>
    private Dictionary<int, SoundEffectInstance> _sounds;
    private bool _audioReady;
    /// <summary>
    /// Ids queued for release; only the keys are read. While an id is here, IsActive treats it as
    /// inactive, so play, stop and state calls ignore it.
    /// </summary>
    private Dictionary<int, bool> _releaseRequests;
    private Dictionary<int, Action> _completionCallbacks;
    private float _sfxVolume = 1f;
    /// <summary>
    /// Last per-call volume for each id, kept so SetSfxVolume can rescale instances that are
    /// already sounding.
    /// </summary>
    private Dictionary<int, float> _baseVolumes = new Dictionary<int, float>();
    private AudioTracks _currentTrack = AudioTracks.None;

    /// <summary>
    /// Values are music asset ids. TryGetTrackId may add 1, or 2 on OSX, for the MIDI variant: Menu
    /// 940 becomes 941, or 942 on OSX.
    /// </summary>
    public enum AudioTracks : short {
        None = 1,
        Credits = 900,
        Intro = 920,
        Menu = 940,
        MossCaverns = 1000,
        FungusDelvings = 1100,
        LostCityOfUr = 1200,
        CrystalHoard = 1300,
        WintersDungeon = 1400,
        SkeletonsKeep = 1500,
        InfernosPlayground = 1600,
        ShimmeringCaverns = 1700,
        TheShadowlands = 1800,
        MeltdownMetropolis = 1900,
        AstroWorld = 2000,
        ReefWorld = 2100
    }

    public AudioManager(Game game) : base(game) {
        // Registering in the constructor makes the service available before other components run
        // Initialize.
        game.Services.AddService(typeof(AudioManager), this);
    }

    public override void Initialize() {
        _content = (ContentLoader2)Game.Services.GetService(typeof(ContentLoader2));
        _musicAssets = _content.GetAssets<AdpcmStreamPlayer>();
        // AudioReady stays false unless the first music asset has a path and the loader reports it
        // available; every music call checks this flag.
        if (!string.IsNullOrEmpty(_musicAssets.ElementAt(0).FilePath))
            AudioReady = _content.IsAvailable(_musicAssets.ElementAt(0));
        _releaseRequests = new Dictionary<int, bool>();
        _sounds = new Dictionary<int, SoundEffectInstance>();
        _completionCallbacks = new Dictionary<int, Action>();
        // Runs after the dictionaries exist because SetSfxVolume iterates _sounds; the music half
        // does nothing yet since no player exists.
        ApplyVolumes();
        base.Initialize();
    }

    public override void Update(GameTime gameTime) {
        // Walks backward by index because entries are removed inside the loop. Queued ids that are
        // not in _sounds stay queued.
        for (int i = _releaseRequests.Count - 1; i >= 0; i--) {
            int key = _releaseRequests.Keys.ElementAt(i);
            if (!_sounds.ContainsKey(key))
                continue;
            // The instance goes back to the loader and any completion callback for the id is
            // dropped, so a released sound never fires its callback.
            _content.Release(_sounds[key]);
            _sounds.Remove(key);
            _releaseRequests.Remove(key);
            _completionCallbacks.Remove(key);
        }
        for (int j = _completionCallbacks.Count - 1; j >= 0; j--) {
            int key = _completionCallbacks.Keys.ElementAt(j);
            // Fires once when the instance reaches Stopped, whether it finished or was stopped by
            // StopSound or StopAllSounds, and then the callback is removed.
            if (!_releaseRequests.ContainsKey(key) && _sounds[key].State == SoundState.Stopped) {
                Action action = _completionCallbacks[key];
                action?.Invoke();
                _completionCallbacks.Remove(key);
            }
        }
    }

    protected override void Dispose(bool disposing) {
        try {
            if (disposing) {
                if (_sounds != null) {
                    foreach (SoundEffectInstance item in _sounds.Values) {
                        if (item?.IsDisposed == false) {
                            item.Dispose();
                        }
                    }
                }
                _completionCallbacks?.Clear();
                _releaseRequests?.Clear();
                _sounds?.Clear();
                // The music player is only stopped and disposed when AudioReady was set.
                if (AudioReady) {
                    StopMusic();
                    _musicPlayer?.Dispose();
                }
            }
        } finally {
            base.Dispose(disposing);
        }
    }

    public void PlaySound(int id) => PlayCue(id);

    public void PlaySoundAtVolume(int id, float volume = 1f) => PlayCue(id, false, volume);

    /// <summary>
    /// Loads the sound on first use and silently skips it if loading fails. A sound that is already
    /// playing restarts from the beginning. With volume 0.5 and a global volume of 0.8, the
    /// instance plays at 0.4.
    /// </summary>
    public void PlayCue(int id, bool onlyIfNotPlaying = false, float volume = 1f) {
        if (onlyIfNotPlaying && GetState(id) == SoundState.Playing)
            return;
        if (!IsActive(id)) {
            try {
                SoundEffect soundEffect = _content.Load<SoundEffect>(id, null);
                // For an id still queued for release, the entry already exists, so Add throws and
                // the catch returns without playing.
                _sounds.Add(id, soundEffect.CreateInstance());
            } catch (Exception) {
                return;
            }
        }
        if (_sounds[id].State == SoundState.Playing)
            _sounds[id].Stop();
        _baseVolumes[id] = volume;
        _sounds[id].Volume = volume * _sfxVolume;
        // The volume is stored even when effects are off, so a later call starts from a consistent
        // state.
        if (!SettingsManager.Settings.PlaySfx)
            return;
        _sounds[id].Play();
    }

    public bool IsPlaying(int id) => GetState(id) == SoundState.Playing;

    /// <summary>
    /// Pauses rather than stops, skipping the listed ids, persistent ids and ids queued for
    /// release. PauseAll calls it with no exceptions.
    /// </summary>
    public void StopAllExcept(params int[] exceptions) {
        foreach (KeyValuePair<int, SoundEffectInstance> item in _sounds) {
            if (GetState(item.Key) == SoundState.Playing && !exceptions.Contains(item.Key) && !IsPersistentSound(item.Key) && !_releaseRequests.ContainsKey(item.Key))
                item.Value.Pause();
        }
    }

    public void ResumeAllSounds() {
        foreach (KeyValuePair<int, SoundEffectInstance> item in _sounds) {
            if (GetState(item.Key) == SoundState.Paused && !_releaseRequests.ContainsKey(item.Key))
                item.Value.Resume();
        }
    }

    public void StopSound(int id) {
        if (IsActive(id))
            _sounds[id].Stop();
    }

    public void StopAllSounds() {
        foreach (KeyValuePair<int, SoundEffectInstance> item in _sounds) {
            if (!IsPersistentSound(item.Key) && !_releaseRequests.ContainsKey(item.Key))
                item.Value.Stop();
        }
    }

    public void SetSfxVolume(float volume) {
        // Compares the raw input before clamping, so 1.5 against a current 1 still runs the loop
        // with the same clamped value.
        if (_sfxVolume == volume)
            return;
        _sfxVolume = MathHelper.Clamp(volume, 0f, 1f);
        foreach (KeyValuePair<int, SoundEffectInstance> item in _sounds) {
            // This rescales the instance's per-call volume by the new global volume. Stopped
            // instances keep their old volume until PlayCue sets it again.
            if (item.Value.State != SoundState.Stopped && _baseVolumes.TryGetValue(item.Key, out float baseVolume))
                item.Value.Volume = baseVolume * _sfxVolume;
        }
    }

    public void RegisterCompletion(int id, Action callback) {
        // Only the first callback per id is kept, and ids that are not active are ignored.
        if (IsActive(id) && !_completionCallbacks.ContainsKey(id))
            _completionCallbacks.Add(id, callback);
    }

    public void PauseSound(int id) {
        // Queues the id for release in the next Update. A second call before then does nothing
        // because IsActive already returns false.
        if (IsActive(id))
            _releaseRequests.Add(id, true);
    }

    private bool IsActive(int id) {
        if (_sounds.ContainsKey(id))
            return !_releaseRequests.ContainsKey(id);
        return false;
    }

    /// <summary>
    /// Unknown ids and ids queued for release report Stopped.
    /// </summary>
    private SoundState GetState(int id) {
        if (!IsActive(id))
            return SoundState.Stopped;
        return _sounds[id].State;
    }

    public bool AudioReady {
        get {
            return _audioReady;
        }
        private set {
            _audioReady = value;
        }
    }

    public void PlayMusic(AudioTracks track, bool loop = false) {
        if (!SettingsManager.Settings.PlayMusic)
            return;
        if (!AudioReady)
            return;
        if (track == AudioTracks.None) {
            StopMusic();
            return;
        }
        // Requesting the current track does nothing, even if the loop flag differs.
        if (track == CurrentTrack)
            return;
        if (TryGetTrackId(track, out int assetId)) {
            _loopMusic = loop;
            if (_musicPlayer != null) {
                _musicPlayer.Stop();
                _musicPlayer.Dispose();
            }
            // A fresh player is loaded for each track change, and the handler is attached to that
            // new instance.
            _musicPlayer = _content.Load<AdpcmStreamPlayer>(assetId, null);
            _musicPlayer.BufferRequested += new EventHandler<EventArgs>(OnBufferRequested);
            _musicPlayer.Volume = SettingsManager.Settings.MusicVolume;
            _musicPlayer.Start();
            CurrentTrack = track;
        }
    }

    /// <summary>
    /// Treats a buffer request as the end of the stream. Looping restarts the player; otherwise
    /// CurrentTrack resets to None so the same track can be requested again.
    /// </summary>
    private void OnBufferRequested(object sender, EventArgs e) {
        if (_loopMusic)
            _musicPlayer.Start();
        else
            CurrentTrack = AudioTracks.None;
    }

    public bool IsMusicPlaying() {
        AdpcmStreamPlayer player = _musicPlayer;
        if (player == null)
            return false;
        return player.State == SoundState.Playing;
    }

    public bool UsesMidi() {
        return _usingMidi;
    }

    public void PauseMusic() => _musicPlayer?.Pause();

    public void ResumeMusic() {
        // Resuming is skipped while music is disabled in the settings, leaving the player paused.
        if (!SettingsManager.Settings.PlayMusic)
            return;
        _musicPlayer?.Resume();
    }

    public void StopMusic() {
        _musicPlayer?.Stop();
        CurrentTrack = AudioTracks.None;
    }

    public void SetMusicVolume(float volume) {
        // No effect until PlayMusic has created a player; PlayMusic applies the settings volume to
        // each new player itself.
        if (AudioReady && _musicPlayer != null)
            _musicPlayer.Volume = MathHelper.Clamp(volume, 0f, 1f);
    }

    private bool TryGetTrackId(AudioTracks track, out int assetId) {
        int offset = 0;
        _usingMidi = false;
        assetId = (short)track;
        if (SettingsManager.Settings.PlayMidi) {
            // If the MIDI variant is missing, the base id is used instead. The method returns
            // false when neither id exists, and PlayMusic then plays nothing.
            offset = SettingsManager.Platform != PlatformKind.OSX ? 1 : 2;
            if (HasAsset(assetId + offset)) {
                assetId = assetId + offset;
                _usingMidi = true;
            }
        }
        return HasAsset(assetId);
    }

    private bool HasAsset(int id) {
        bool result = false;
        // Linear scan over the music assets; this is always false while audio is not ready.
        if (AudioReady && _musicAssets != null) {
            foreach (AssetReference item in _musicAssets) {
                if (item.Id == id) {
                    result = true;
                    break;
                }
            }
        }
        return result;
    }

    public AudioTracks CurrentTrack {
        get {
            return _currentTrack;
        }
        private set {
            _currentTrack = value;
        }
    }

    public void ApplyVolumes() {
        SetSfxVolume(SettingsManager.Settings.SfxVolume);
        SetMusicVolume(SettingsManager.Settings.MusicVolume);
    }

    public void PauseAll()
    {
        StopAllExcept();
        PauseMusic();
    }

    public void ResumeAll()
    {
        ResumeAllSounds();
        ResumeMusic();
    }

    private bool IsPersistentSound(int id) {
        // Id 6007 and ids of 7000 and above are persistent and are skipped by StopAllSounds and
        // StopAllExcept: 6006 is not persistent, while 6007 and 7000 are.
        if (id != 6007)
            return id >= 7000;
        return true;
    }
}
