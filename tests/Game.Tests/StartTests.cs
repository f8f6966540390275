using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

public class StartTests : System.IDisposable
{
    public void Dispose() => TestEnvironment.ReleaseAudio();

    /// <summary>Keys held this frame (none the frame before), as the input handler read them.</summary>
    private static void Hold(Game game, params Keys[] keys)
    {
        var input = game.Services.GetService<InputHandler>();
        typeof(InputHandler).GetField("previousKeyboard", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(input, new KeyboardState());
        typeof(InputHandler).GetField("currentKeyboard", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(input, new KeyboardState(keys));
    }

    private static PromptScreen Prompt(Game game, WindowManager.WindowMode mode, System.Action onNo)
    {
        var prompt = new PromptScreen(game);
        prompt.Initialize();
        prompt.Mode = mode;
        prompt.Open("?", PromptScreen.PromptChoice.YesNoCancel);
        prompt.SetCallbacks(null, onNo, null);
        return prompt;
    }

    [Fact]
    public void TheCreditsRunFromTheStartUntilAKeySkipsThem()
    {
        using MainGame2 game = TestEnvironment.StartProgram();
        FieldInfo finished = typeof(MainGame2).GetField("creditsFinished", BindingFlags.NonPublic | BindingFlags.Instance);
        var sequence = game.Services.GetService<LevelScreen>();
        // The sequence starts once sound 6000 has ended (in real time).
        for (var watch = System.Diagnostics.Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < 20 && !sequence.Active;)
            game.RunOneFrame();
        Assert.True(sequence.Active);

        Hold(game, Keys.Escape);
        game.RunOneFrame();

        Assert.True((bool)finished.GetValue(game));
        Assert.False(sequence.Active);
    }

    [Fact]
    public void WindowsComeToTheFrontAndAModalOneTakesTheInputFromThoseBelow()
    {
        using MainGame2 game = TestEnvironment.StartProgram();
        var manager = game.Services.GetService<WindowManager>();
        int below = 0, modalNo = 0;
        PromptScreen first = Prompt(game, WindowManager.WindowMode.Regular, () => below++);
        PromptScreen second = Prompt(game, WindowManager.WindowMode.Regular, () => below++);
        Assert.Same(second, manager.TopDialog);
        manager.ShowDialog(first);
        Assert.Same(first, manager.TopDialog);

        PromptScreen modal = Prompt(game, WindowManager.WindowMode.Modal, () => modalNo++);
        Assert.False(first.IsVisible || second.IsVisible);
        Hold(game, Keys.N);
        manager.Update(new GameTime());

        Assert.Equal((0, 1), (below, modalNo));
        Assert.False(modal.IsActive);
        Assert.True(first.IsVisible && second.IsVisible);
        manager.Remove(first);
        Assert.Same(second, manager.TopDialog);
        Assert.False(first.IsActive);
    }

    [Fact]
    public void ThePromptIsBuiltFromItsLayoutAndRunsTheCallbackOfThePressedButton()
    {
        using MainGame2 game = TestEnvironment.StartProgram();
        var manager = game.Services.GetService<WindowManager>();
        PromptScreen prompt = manager.helpOverlay;
        string pressed = null;
        prompt.Open("Quit?", PromptScreen.PromptChoice.YesCancel);
        prompt.SetCallbacks(() => pressed = "yes", () => pressed = "no", () => pressed = "cancel");

        TextLabel title = prompt.GetControl<TextLabel>(Module.n<string>(475552276));
        Assert.Equal("Quit?", title.Text);
        Assert.Equal(new Point(prompt.X + 25, prompt.Y + 24), title.Location);
        Assert.True(prompt.Children.Exists(c => c is BackgroundSprite sheet && sheet.Index == 3 && sheet.IsVisible
            && sheet.TryGetChild(Module.n<string>(1303529120), out ImageWidget yes) && yes.Location == new Point(prompt.X + 40, prompt.Y + 112)));
        Hold(game, Keys.Escape);
        manager.Update(new GameTime());

        Assert.Equal("cancel", pressed);
        Assert.False(prompt.IsActive);
        Assert.Equal(string.Empty, title.Text);
    }
}
