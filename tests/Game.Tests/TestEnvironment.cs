using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Points the program's data directory at a fresh folder before anything reads it. SDL works
/// the folder out from XDG_DATA_HOME, which it reads from the native environment.
/// </summary>
internal static class TestEnvironment
{
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    public static readonly string DataHome = Init();

    private static string Init()
    {
        string home = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        setenv("XDG_DATA_HOME", home, 1);
        // Mesa's software renderer (Xvfb) can deadlock joining its drawing threads when a disposed
        // program closes its display; with none it draws on the program's own thread.
        setenv("LP_NUM_THREADS", "0", 0);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        return home;
    }

    private static readonly Lazy<bool> TilesRegistered = new Lazy<bool>(() =>
    {
        LoadSettings();
        using var game = new Microsoft.Xna.Framework.Game();
        new Microsoft.Xna.Framework.GraphicsDeviceManager(game);
        game.Components.Add(new AssetLoader(game));
        game.Components.Add(new ThemeRenderer(game));
        game.RunOneFrame();
        return true;
    });

    /// <summary>
    /// Registers the tile table once per test run, as the program does: the theme renderer's
    /// LoadContent. The table is static, so a second theme renderer would register it twice.
    /// </summary>
    public static void RegisterTiles() => _ = TilesRegistered.Value;

    /// <summary>
    /// The program after its first frame. Its theme renderer registers the tile table again, so the
    /// table is emptied first.
    /// </summary>
    public static MainGame2 StartProgram()
    {
        ReleaseAudio();
        RegisterTiles();
        ((System.Collections.IDictionary)typeof(TileRules).GetField("Renderers", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
        var game = new MainGame2();
        game.RunOneFrame();
        return game;
    }

    /// <summary>
    /// A disposed game shuts MonoGame's audio down but leaves it marked as started, so no later
    /// game in the process could make a sound (MonoGame issue 6496). Called before a game starts.
    /// </summary>
    public static void ReleaseAudio()
    {
        var state = typeof(Microsoft.Xna.Framework.Audio.SoundEffect).GetField("_systemState", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        state.SetValue(null, Enum.Parse(state.FieldType, "NotInitialized"));
    }

    /// <summary>Loads the settings once per test run, as the program does at start.</summary>
    public static void LoadSettings()
    {
        _ = DataHome;
        if (SettingsStore.CurrentSettings == null) SettingsStore.Load();
    }
}
