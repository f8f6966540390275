using System;
using System.IO;
using System.Linq;
using System.Reflection;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

public class EditorTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    private static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, Private).GetValue(owner);

    /// <summary>The editor as the title screen opens it: StartGame with a set file or none.</summary>
    private static LevelEditor Open(MainGame2 game, string path = null, int page = 1)
    {
        var editor = game.Services.GetService<LevelEditor>();
        editor.StartGame(path, page);
        return editor;
    }

    /// <summary>A click on a toolbar or toolbox button.</summary>
    private static void Press(UiComponent button) => typeof(ImageWidget).GetMethod("RaiseActivated2", Private).Invoke(button, null);

    private static void Tool(LevelEditor editor, int tool) => Press(Field<GameplayBase>(editor, "activeState").FindChild(tool));

    private static void ToolbarButton(LevelEditor editor, int id) => Press(Field<PageCacheGame>(editor, "toolbar").GetControl<ImageWidget>(Module.n<string>(id)));

    /// <summary>One editor frame with the pointer on a cell and the buttons as given.</summary>
    private static void Frame(MainGame2 game, LevelEditor editor, (int X, int Y) cell, bool left, bool right = false)
    {
        var input = game.Services.GetService<InputHandler>();
        void Set(string name, object value) => typeof(InputHandler).GetField(name, Private).SetValue(input, value);
        Point at = (GridHelpers.GridCellToPosition(cell.X, cell.Y) + new Vector2(11)).ToPoint();
        if ((left || right) && !input.IsLeftButtonHeld() && !input.IsRightButtonHeld())
            Set("pressPosition", at);
        Set("pointerPosition", at);
        Set("leftHeld", left);
        Set("rightHeld", right);
        editor.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(16)));
    }

    /// <summary>A press on the first cell, the pointer over the others, the release on the last.</summary>
    private static void Drag(MainGame2 game, LevelEditor editor, bool right, params (int, int)[] cells)
    {
        foreach (var cell in cells)
            Frame(game, editor, cell, !right, right);
        Frame(game, editor, cells.Last(), false);
    }

    private static TileTypes[] Row(LevelEditor editor, int y, params int[] xs) => xs.Select(x => Field<Level>(editor, "tileMap").LastTile(x, y)).ToArray();

    [Fact]
    public void APaintStrokeFillsTheCellsItCrossesTheRightButtonErasesAndEachUndoTakesBackOneStroke()
    {
        using MainGame2 game = TestEnvironment.StartProgram();
        LevelEditor editor = Open(game);

        Drag(game, editor, false, (3, 5), (4, 5), (5, 5));
        Drag(game, editor, true, (4, 5));
        Assert.Equal(new[] { TileTypes.Blastable, TileTypes.None, TileTypes.Blastable }, Row(editor, 5, 3, 4, 5));

        Tool(editor, 8);
        Assert.Equal(new[] { TileTypes.Blastable, TileTypes.Blastable, TileTypes.Blastable }, Row(editor, 5, 3, 4, 5));
        Tool(editor, 8);
        Assert.Equal(new[] { TileTypes.None, TileTypes.None, TileTypes.None }, Row(editor, 5, 3, 4, 5));
    }

    [Fact]
    public void EachDigitKeyPaintsItsTileAndPicksItInThePalette()
    {
        using MainGame2 game = TestEnvironment.StartProgram();
        LevelEditor editor = Open(game);
        var input = game.Services.GetService<InputHandler>();
        var palette = Field<TilePaletteScreen>(Field<GameplayBase>(editor, "activeState"), "player");
        var tiles = new[] { TileTypes.Blastable, TileTypes.Solid, TileTypes.Ladder, TileTypes.HHBar, TileTypes.Trapdoor, TileTypes.LadderExit, TileTypes.GoldCoin, TileTypes.Bungler, TileTypes.JakePeril };
        for (int i = 0; i < tiles.Length; i++)
        {
            typeof(InputHandler).GetField("currentKeyboard", Private).SetValue(input, new KeyboardState(Keys.D1 + i));
            Frame(game, editor, (10 + i, 8), false);
            Assert.Equal(tiles[i], Row(editor, 8, 10 + i)[0]);
            Assert.Equal(TileRules.GetRenderer(tiles[i]).TileTypeId, Field<ImageBox>(palette, "selectedBox").Index);
        }
    }

    [Fact]
    public void ALineAndABlockCoverTheCellsBetweenThePressAndTheRelease()
    {
        using MainGame2 game = TestEnvironment.StartProgram();
        LevelEditor editor = Open(game);

        Tool(editor, 4);
        Drag(game, editor, false, (2, 10), (5, 13));
        Assert.All(Enumerable.Range(0, 4), i => Assert.Equal(TileTypes.Blastable, Row(editor, 10 + i, 2 + i)[0]));
        Assert.Equal(TileTypes.None, Row(editor, 11, 2)[0]);

        Tool(editor, 3);
        Drag(game, editor, false, (10, 3), (13, 6));
        Assert.Equal(Enumerable.Repeat(TileTypes.Blastable, 4), Row(editor, 3, 10, 11, 12, 13));
        Assert.Equal(new[] { TileTypes.Blastable, TileTypes.None, TileTypes.None, TileTypes.Blastable }, Row(editor, 5, 10, 11, 12, 13));
        Assert.Equal(Enumerable.Repeat(TileTypes.Blastable, 4), Row(editor, 6, 10, 11, 12, 13));

        // A block moved, flipped and moved again leaves the tiles it floated over alone.
        var input = game.Services.GetService<InputHandler>();
        void Key(params Keys[] keys)
        {
            typeof(InputHandler).GetField("currentKeyboard", Private).SetValue(input, new KeyboardState(keys));
            Frame(game, editor, (20, 15), false);
        }
        Tool(editor, 9);
        Drag(game, editor, false, (10, 3), (11, 3));
        Key(Keys.Down);
        Key();
        Tool(editor, 13);
        Key(Keys.Down);
        Assert.Equal(new[] { TileTypes.None, TileTypes.None, TileTypes.Blastable, TileTypes.Blastable }, Row(editor, 3, 10, 11, 12, 13));
        Assert.Equal(new[] { TileTypes.Blastable, TileTypes.None }, Row(editor, 4, 10, 11));
    }

    [Fact]
    public void APageAddedToASetAndSavedIsThereWhenTheSetIsOpenedAgain()
    {
        using MainGame2 game = TestEnvironment.StartProgram();
        string path = Path.Combine(TestEnvironment.DataHome, "set.dat");
        File.Copy(AssetLoader.GetPath(9), path, true);
        LevelEditor editor = Open(game, path);

        ToolbarButton(editor, 521804949);
        Drag(game, editor, false, (7, 7));
        ToolbarButton(editor, 1908879282);
        ToolbarButton(editor, -1906722447);
        Assert.False(editor.Enabled);

        editor = Open(game, path, 4);
        Assert.Equal(4, Field<PageSet>(editor, "currentLevel").PageCount);
        Assert.Equal(4, Field<Level>(editor, "tileMap").Revision);
        Assert.Equal(TileTypes.Blastable, Row(editor, 7, 7)[0]);
    }

    [Fact]
    public void TestPlayHandsLevel2TheCurrentPageAndTheEditorResumesOnItWhenThePlayEnds()
    {
        using MainGame2 game = TestEnvironment.StartProgram();
        var input = game.Services.GetService<InputHandler>();
        void Escape() => typeof(InputHandler).GetField("currentKeyboard", Private).SetValue(input, new KeyboardState(Keys.Escape));
        // Escape ends the credits, so the title screen listens to Level2.
        Escape();
        game.RunOneFrame();
        string path = Path.Combine(TestEnvironment.DataHome, "play.dat");
        File.Copy(AssetLoader.GetPath(9), path, true);
        LevelEditor editor = Open(game, path, 2);

        ToolbarButton(editor, -1421374807);
        var play = game.Services.GetService<Level2>();
        game.RunOneFrame();
        Assert.True(play.Visible && !editor.Visible);
        Assert.Equal(2, Field<Level>(play, "level").Revision);

        Escape();
        play.Update(new GameTime());
        game.RunOneFrame();
        Assert.False(play.Visible);
        Assert.True(editor.Enabled && editor.Visible);
        Assert.Equal(2, Field<Level>(editor, "tileMap").Revision);
    }
}
