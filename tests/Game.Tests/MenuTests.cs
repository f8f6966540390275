using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

public class MenuTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>The program on its title screen, music and sound off: the credits skipped with Escape.</summary>
    private static (MainGame2 game, MainGame title) StartTitle()
    {
        TestEnvironment.LoadSettings();
        SettingsStore.CurrentSettings.PlaySfx = SettingsStore.CurrentSettings.PlayMusic = false;
        SettingsStore.Save();
        MainGame2 game = TestEnvironment.StartProgram();
        var input = game.Services.GetService<InputHandler>();
        typeof(InputHandler).GetField("currentKeyboard", Private).SetValue(input, new KeyboardState(Keys.Escape));
        game.RunOneFrame();
        return (game, (MainGame)game.Services.GetService<WindowManager>().TopDialog);
    }

    private static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, Private).GetValue(owner);

    private static string Name(int id) => Module.n<string>(id);

    /// <summary>Presses a button as a click on it does.</summary>
    private static void Press(CompositeComponent screen, string name) =>
        typeof(ImageWidget).GetMethod("RaiseActivated2", Private).Invoke(screen.GetControl<ImageWidget>(name), null);

    /// <summary>Picks a row of a list as a click on it does.</summary>
    private static void Pick(ListMenu list, string text)
    {
        int index = list.Items.FindIndex(item => item.Text == text);
        Assert.True(index >= 0, text);
        list.SelectIndex(index);
        Field<EventHandler<EventArgs>>(list, "SelectionChanged")(list, EventArgs.Empty);
    }

    [Fact]
    public void AnOptionChangedAndConfirmedIsSavedAndACancelledOneIsDropped()
    {
        var (game, title) = StartTitle();
        using (game)
        {
            Press(title, Name(-1793042109));
            var options = Field<OptionsScreen3>(title, "_optionsScreen");
            bool balloons = SettingsStore.CurrentSettings.EnableBalloonHelp;
            Press(options.GetControl<BackgroundSprite>("page4902"), "new_balloons_png");
            Press(options, "ok");
            game.RunOneFrame();
            SettingsStore.Load();
            Assert.Equal(!balloons, SettingsStore.CurrentSettings.EnableBalloonHelp);

            options.Activate();
            Press(options, "tab4905");
            bool keys = SettingsStore.CurrentSettings.RemoveFKey;
            Press(options.GetControl<BackgroundSprite>("page4905"), "1128");
            Assert.Equal(!keys, SettingsStore.CurrentSettings.RemoveFKey);
            Press(options, "cancel");
            Assert.Equal(keys, SettingsStore.CurrentSettings.RemoveFKey);
            Assert.Same(title, game.Services.GetService<WindowManager>().TopDialog);
        }
    }

    [Fact]
    public void TheGameSetupHandsOnTheChosenSetLevelAndOptions()
    {
        var (game, title) = StartTitle();
        using (game)
        {
            var setup = Field<Dialog>(title, "_dialog");
            Press(title, Name(894845933));
            Press(setup, Name(-740997031));
            Press(setup, Name(863984804));
            var options = Field<OptionsScreen>(setup, "optionsScreen");
            options.GetControl<SeekBarScreen>(Name(2091946166)).Value = 7;
            Press(options, Name(-1955850132));
            Press(setup, Name(1214984645));
            var played = Field<GameSession>(setup, "session");
            Assert.False(setup.IsVisible);
            Assert.Equal(AssetLoader.GetPath(9), played.Hero.FilePath);
            Assert.Equal((2, 2, 7, 7), (played.Lives, played.Round, played.Scale, played.cells.Single().Lives));
            Assert.True(played.IsFlipped);

            setup.IsVisible = true;
            Press(setup, Name(244989968));
            Press(title, Name(-406752822));
            played = Field<GameSession>(setup, "session");
            Assert.Equal((ConnectionState.MULTIPLAYER, 2), (played.CurrentLevel, played.cells.Count));
            Assert.Equal(AssetLoader.GetPath(10), played.Hero.FilePath);
        }
    }

    /// <summary>
    /// The dialog lists no files with the Module stand-in (its search pattern is a hidden string),
    /// so the folders are listed, renamed and deleted, and a file is opened by its typed name.
    /// </summary>
    [Fact]
    public void TheFileDialogRenamesAndDeletesFoldersAndOpensALevelSet()
    {
        var (game, title) = StartTitle();
        using (game)
        {
            string saves = Path.Combine(SettingsStore.DataDirectory, "saves"), file = "set" + Module.r<string>(-785320372);
            Directory.CreateDirectory(Path.Combine(saves, "mine"));
            File.Copy(AssetLoader.GetPath(9), Path.Combine(saves, "mine", file), true);
            var setup = Field<Dialog>(title, "_dialog");
            Press(title, Name(894845933));
            Press(setup, Name(-428832697));
            var files = Field<EditorContext>(setup, "editor");
            var list = files.GetControl<ListMenu>(Name(-1468418796));
            var folderActions = files.GetControl<BackgroundSprite>(Name(374084115));
            Func<string, string> row = folder => Name(2037271865) + folder + Name(-1033105829);
            Pick(list, row("mine"));
            Press(folderActions, Name(-1623588819));
            var name = Field<NameEntryScreen>(files, "nameEntry");
            name.Name = "ours";
            Press(name, Name(-2075019777));
            Assert.True(File.Exists(Path.Combine(saves, "ours", file)));

            Pick(list, row("ours"));
            Press(files, Name(141373316));
            files.GetControl<TextBox>(Name(-1379608130)).Text = file;
            Press(files, Name(141373316));
            var opened = Field<GameSession>(setup, "session");
            Assert.Equal(Path.Combine(saves, "ours", file), opened.Hero.FilePath);
            Assert.False(opened.IsFlipped);

            Press(setup, Name(-428832697));
            Pick(list, Name(1067335924) + Strings.Get(7503) + Name(1560376590));
            // The Delete key deletes folder rows only: on the parent row it asks nothing.
            var input = game.Services.GetService<InputHandler>();
            typeof(InputHandler).GetField("previousKeyboard", Private).SetValue(input, new KeyboardState());
            typeof(InputHandler).GetField("currentKeyboard", Private).SetValue(input, new KeyboardState(Keys.Delete));
            files.Update(new GameTime());
            var windows = game.Services.GetService<WindowManager>();
            Assert.NotSame(windows.helpOverlay, windows.TopDialog);
            Press(files, Name(141373316));
            Pick(list, row("ours"));
            Press(folderActions, Name(1028925392));
            PromptScreen prompt = game.Services.GetService<WindowManager>().helpOverlay;
            Press(prompt.Children.OfType<BackgroundSprite>().Single(sheet => sheet.IsVisible), Name(1303529120));
            Assert.False(Directory.Exists(Path.Combine(saves, "ours")));
            Assert.DoesNotContain(row("ours"), list.Items.Select(item => item.Text));
        }
    }

    [Fact]
    public void TheTitleCyclesItsTablesWhichKeepTheBestRecordsOfEachKind()
    {
        var (game, title) = StartTitle();
        using (game)
        {
            object tables = Field<object>(title, "_tablesTexture");
            title.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(10)));
            Assert.Equal("SinglePlayer", Field<object>(title, "_screen").ToString());

            foreach (int score in new[] { 30, 90, 10, 80, 20, 70, 0, 60, 50, 40 })
                NetworkClient.SaveRecord(new NetworkClient.ScoreRow { Name = "p" + score, Score = score });
            NetworkClient.SaveRecord(new NetworkClient.ScoreRow { Score = 5, IsCustom = true });
            Assert.Equal(new[] { 90, 80, 70, 60, 50, 40, 30, 20 }, NetworkClient.EnumerateRecords(ConnectionState.SINGLEPLAYER, false, 8).Select(row => row.Score));
            Assert.Equal((false, true, true), (NetworkClient.IsScoreBeaten(ConnectionState.SINGLEPLAYER, false, 20),
                NetworkClient.IsScoreBeaten(ConnectionState.SINGLEPLAYER, false, 21), NetworkClient.IsScoreBeaten(ConnectionState.SINGLEPLAYER, true, 0)));
            title.Activate();
            game.RunOneFrame();
            Assert.NotSame(tables, Field<object>(title, "_tablesTexture"));
        }
    }
}
