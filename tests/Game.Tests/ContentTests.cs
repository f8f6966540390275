using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using LodeRunner;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

public class ContentTests
{
    private static readonly GameTime Tick = new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(60));

    /// <summary>A game with the loader, audio and input components, started as the program starts them.</summary>
    private static Game Start()
    {
        TestEnvironment.LoadSettings();
        TestEnvironment.ReleaseAudio();
        SettingsStore.CurrentSettings = new Settings();
        var game = new Game();
        new GraphicsDeviceManager(game);
        game.Components.Add(new AssetLoader(game));
        game.Components.Add(new AudioManager(game));
        game.Components.Add(new InputHandler(game));
        game.RunOneFrame();
        return game;
    }

    [Fact]
    public void ImagesFontsEffectsAndBundlesLoadAsTheirUsersAskForThem()
    {
        using Game game = Start();
        var loader = game.Services.GetService<AssetLoader>();

        // The fifteen window-frame parts are laid out in rows of a sheet the texture matches.
        Texture2D sheet = loader.Load<Texture2D>(745);
        Element[] parts = loader.Load<Element[]>(745);
        Assert.Equal(15, parts.Length);
        Assert.Equal(new Rectangle(16, 24, 8, 8), parts[14].Bounds);
        Assert.Equal((32, 32), (sheet.Width, sheet.Height));

        // Shared textures stay until their last use is released.
        Texture2D pixel = loader.Load<Texture2D>(130, null);
        Assert.Same(pixel, loader.Load<Texture2D>(130));
        var white = new Color[1];
        pixel.GetData(white);
        Assert.Equal(Color.White, white[0]);
        loader.Unload(pixel);
        Assert.False(pixel.IsDisposed);
        loader.Unload(pixel);
        Assert.True(pixel.IsDisposed);

        // A character the font lacks is measured as '?'.
        BitmapFont font = loader.Load<BitmapFont>(902);
        Assert.Equal(new Vector2(24, 20), font.MeasureText("Ab\n?é?"));

        Effect effect = loader.Load<Effect>(871);
        effect.Parameters["fRadius"].SetValue(sheet);
        effect.Parameters["fTargetRadius"].SetValue(sheet);
        effect.Parameters["vTargetCenter"].SetValue(new Vector2[4]);
        Assert.Equal("action_HUD", effect.CurrentTechnique.Name);
        using (var batch = new SpriteBatch(game.GraphicsDevice))
        {
            batch.Begin(effect: effect);
            batch.Draw(sheet, Vector2.Zero, Color.White);
            batch.End();
        }

        // The intro shows its two sprite frames in turn, one time step a tick, then finishes.
        AnimationPlayer intro = loader.Load<AnimationPlayer>(747);
        Assert.Equal(2, intro.Renderer.FrameTotal);
        var shown = new List<int>();
        while (!intro.Finished)
        {
            shown.Add(intro.Single().ImageIndex);
            intro.Update(Tick);
        }
        Assert.Equal(new[] { 0, 0, 1, 1 }, shown);
        intro.Dispose();
    }

    [Fact]
    public void RawEntriesAndFilesAreFoundByIdAndIndex()
    {
        using Game game = Start();
        var loader = game.Services.GetService<AssetLoader>();

        Assert.NotEqual(0, loader.OpenRawStream(1, "LodeRunner.Player.dat").Length);
        Assert.Contains(loader.GetEntries(13), entry => entry.Flag == 100);
        Assert.Throws<Microsoft.Xna.Framework.Content.ContentLoadException>(() => loader.Load<SoundEffect>(5999));
    }

    [Fact]
    public void AudioPlaysAndStopsSoundsAndSwitchesMusicAsTheSettingsAllow()
    {
        using Game game = Start();
        var audio = game.Services.GetService<AudioManager>();
        var settings = SettingsStore.CurrentSettings;

        audio.PlaySound(7000);
        Assert.True(audio.IsPlaying(7000));
        audio.StopSound(7000);
        Assert.False(audio.IsPlaying(7000));
        Assert.Equal(0.5, game.Services.GetService<AssetLoader>().Load<SoundEffect>(7001).Duration.TotalSeconds);
        audio.PlaySound(5999);
        Assert.False(audio.IsPlaying(5999));
        settings.PlaySfx = false;
        audio.PlaySound(7001);
        Assert.False(audio.IsPlaying(7001));

        Assert.True(audio.HasMusic);
        audio.PlayMusic(AudioManager.AudioTracks.Intro);
        game.RunOneFrame();
        Assert.True(audio.IsMusicPlaying());
        settings.PlayMidi = true;
        audio.PlayMusic(AudioManager.AudioTracks.Menu, true);
        Assert.Equal(AudioManager.AudioTracks.Menu, audio.CurrentTrack);
        Assert.False(audio.IsMidiFallbackUsed());
        Assert.True(audio.IsMusicPlaying());
        var paused = (StreamingSoundPlayer)typeof(AudioManager).GetField("_musicPlayer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(audio);
        audio.PauseMusic();
        audio.PlayMusic(AudioManager.AudioTracks.Intro);
        Assert.True(paused.IsDisposed);
        settings.PlayMusic = false;
        audio.PlayMusic(AudioManager.AudioTracks.Credits);
        Assert.Equal(AudioManager.AudioTracks.Intro, audio.CurrentTrack);
        audio.StopMusic();
        Assert.False(audio.IsMusicPlaying());
    }

    [Fact]
    public void InputMapsTheBoundKeysAndSticksToThePlayersActions()
    {
        using Game game = Start();
        var input = game.Services.GetService<InputHandler>();
        var settings = SettingsStore.CurrentSettings;

        // The keyboard device, as MonoGame's SDL platform feeds it.
        var keys = new List<Keys>();
        typeof(Keyboard).GetMethod("SetKeys", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { keys });
        input.Update(Tick);
        keys.Add(Keys.D3);
        input.Update(Tick);
        Assert.False(input.WasKeyPressed(Keys.F3));
        settings.RemoveFKey = true;
        Assert.True(input.WasKeyPressed(Keys.F3));
        input.Update(Tick);
        Assert.False(input.WasKeyPressed(Keys.D3));
        Assert.True(input.IsKeyDown(Keys.D3));

        // Player 1's "left", rebound to the left stick, counts past the dead zone on the stronger axis.
        settings.GamepadBindings[4] = Buttons.LeftThumbstickLeft;
        Func<float, float, GamePadState> stick = (x, y) => new GamePadState(new GamePadThumbSticks(new Vector2(x, y), Vector2.Zero), new GamePadTriggers(), new GamePadButtons(), new GamePadDPad());
        Assert.True(input.IsButtonActive(stick(-0.5f, 0.2f), settings.GamepadBindings[4]));
        Assert.False(input.IsButtonActive(stick(-0.2f, 0f), settings.GamepadBindings[4]));
        Assert.False(input.IsButtonActive(stick(-0.5f, 0.6f), settings.GamepadBindings[4]));
        Assert.False(input.IsButtonActive(stick(0.5f, 0f), settings.GamepadBindings[4]));
        Assert.True(input.IsButtonActive(new GamePadState(Vector2.Zero, Vector2.Zero, 0, 0, Buttons.DPadDown), settings.GamepadBindings[5]));
    }

    [Fact]
    public void TextComesFromTheLanguageTableOrIsTheNumber()
    {
        string folder = Path.Combine(AppContext.BaseDirectory, "Content", "Strings");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "XX.txt"), "7001=first\n7002=two\\nlines\n");

        Strings.SetLanguage("XX");
        Assert.Equal(new[] { "first", "two\nlines", "7003" }, new[] { Strings.Get(7001), Strings.Get(7002), Strings.Get(7003) });
        Strings.SetLanguage("YY");
        Assert.Equal("7001", Strings.Get(7001));
        File.Delete(Path.Combine(folder, "XX.txt"));
    }
}
