using System.IO;
using LodeRunner;
using Microsoft.Xna.Framework;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SettingsTests
{
    [Fact]
    public void SavedSettingsAreReadBackAtTheNextStart()
    {
        TestEnvironment.LoadSettings();
        SettingsStore.CurrentSettings.WindowSize = new Size(1280, 960);
        SettingsStore.CurrentSettings.GameSpeed = 0.75m;
        SettingsStore.Save();

        SettingsStore.CurrentSettings = null;
        SettingsStore.Load();

        Assert.Equal(new Size(1280, 960), SettingsStore.CurrentSettings.WindowSize);
        Assert.Equal(0.75m, SettingsStore.CurrentSettings.GameSpeed);
        Assert.StartsWith(TestEnvironment.DataHome, SettingsStore.SettingsFilePath);
    }

    [Fact]
    public void LoadedValuesOutsideTheirRulesAreMended()
    {
        TestEnvironment.LoadSettings();
        Settings settings = SettingsStore.CurrentSettings;
        settings.Language = "English";
        settings.GameSpeed = 0.87m;
        settings.PlayerUsingKeyboard = new[] { true, true, true, false };
        settings.WindowSize = new Size(0, 0);
        SettingsStore.Save();

        SettingsStore.Load();

        settings = SettingsStore.CurrentSettings;
        Assert.Equal("EN", settings.Language);
        Assert.Equal(0.85m, settings.GameSpeed);
        Assert.Equal(new[] { true, true, false, false }, settings.PlayerUsingKeyboard);
        Assert.Equal(DisplayManager.DefaultSize, settings.WindowSize);
    }

    [Fact]
    public void BrokenSettingsFileIsSetAsideAndDefaultsAreWritten()
    {
        TestEnvironment.LoadSettings();
        File.WriteAllText(SettingsStore.SettingsFilePath, "<Settings><FirstRun>maybe");

        SettingsStore.Load();

        string backup = Path.Combine(SettingsStore.DataDirectory, "lrtempstuff");
        Assert.Equal("<Settings><FirstRun>maybe", File.ReadAllText(backup));
        Assert.True(SettingsStore.CurrentSettings.FirstRun);
        Assert.Equal(new Size(640, 480), SettingsStore.CurrentSettings.WindowSize);
        Assert.Contains("<FirstRun>true</FirstRun>", File.ReadAllText(SettingsStore.SettingsFilePath));
    }
}

public class DisplayManagerTests
{
    [Fact]
    public void WindowSizeSetsTheViewportAndScale()
    {
        TestEnvironment.LoadSettings();
        using var game = new Game();
        var graphics = new GraphicsDeviceManager(game);
        game.RunOneFrame();
        DisplayManager.Initialize(graphics);

        DisplayManager.ApplyWindowSize(new Size(1280, 960));

        Assert.Equal(new Rectangle(0, 0, 1280, 960), DisplayManager.Viewport);
        Assert.Equal(new Vector2(2, 2), DisplayManager.Scale);
        Assert.Equal(DisplayManager.DefaultSize, DisplayManager.VirtualSize);
        Assert.True(DisplayManager.IsIntegerScale(new Size(1280, 960)));
        Assert.False(DisplayManager.IsIntegerScale(new Size(800, 600)));
        Assert.All(DisplayManager.SortedSizes, s => Assert.Equal(4.0 / 3.0, (double)s.Width / s.Height));
    }
}
