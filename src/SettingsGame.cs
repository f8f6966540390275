/*
 * A draggable panel that lets the user edit a LevelState through its child controls. OnInitialize
 * finds those controls and wires their events, so it must run before LoadSettings. LoadSettings
 * copies the state's flags and level index into the toggle buttons and level scroll, and keeps a
 * reference to the state. Toggling changes only the buttons. The accept handler writes the buttons
 * and scroll position back into that state, while cancel writes nothing; both then close the panel
 * through Scene.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal class SettingsGame : DraggablePanel
{
    private Button soundButton;

    private Button runningButton;

    private Button completeButton;

    private ScrollGame levelScroll;

    private TextLabel levelLabel;

    /// <summary>
    /// Assigned only in LoadSettings, so the accept handler depends on LoadSettings having run
    /// before it.
    /// </summary>
    private LevelState levelState;

    public SettingsGame(global::Microsoft.Xna.Framework.Game game)
        : base(game)
    {
    }

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected override void OnInitialize()
    {
        LoadResource(992);
        this.FindChild<Button>(Module.p<string>(605045396)).Ticked += OnCancelTicked;
        this.FindChild<Button>(Module.p<string>(2001982976)).Ticked += OnAcceptTicked;
        soundButton = this.FindChild<Button>(Module.q<string>(1729967938));
        soundButton.Ticked += OnToggleTicked;
        runningButton = this.FindChild<Button>(Module.s<string>(1798760000));
        runningButton.Ticked += OnToggleTicked;
        completeButton = this.FindChild<Button>(Module.t<string>(599298382));
        completeButton.Ticked += OnToggleTicked;
        levelScroll = this.FindChild<ScrollGame>(Module.r<string>(1776540065));
        // Both position changes and drags refresh the label, so the number tracks the scroll
        // during a drag as well as after it.
        levelScroll.PositionChanged += OnLevelPositionChanged;
        levelScroll.Dragged += OnLevelPositionChanged;
        levelLabel = this.FindChild<TextLabel>(Module.q<string>(-539608665));
    }

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void LoadSettings(LevelState state)
    {
        base.Uninitialize();
        completeButton.IsBusy = state.IsLevelComplete;
        soundButton.IsBusy = state.QuirksMode;
        runningButton.IsBusy = state.IsRunning;
        // With CanExit true, each of these calls hides its option button and shows its sprite only
        // if that button is already busy.
        UpdateOption(Module.s<string>(-691534771), state.CanExit);
        UpdateOption(Module.t<string>(-2063678057), state.CanExit);
        UpdateOption(Module.p<string>(-140576163), state.CanExit);
        levelState = state;
        this.FindChild<Button>(Module.p<string>(2001982976)).IsVisible = !state.IsHidden;
        // The sprite is visible and enabled exactly when the accept button above is hidden, so one
        // of the two always shows.
        this.FindChild<ImageSprite>(Module.r<string>(1583839386)).IsEnabled = (this.FindChild<ImageSprite>(Module.r<string>(1583839386)).IsVisible = state.IsHidden);
        levelScroll.Position = state.LevelIndex;
        levelScroll.IsVisible = !state.CanExit;
        levelLabel.TextColor = (state.CanExit ? new global::Microsoft.Xna.Framework.Color(123, 107, 83) : GridHelper.HighlightColor);
    }

    private void OnAcceptTicked(object sender, EventArgs e)
    {
        Audio.Play(7001);
        // Only this handler writes the edits back; cancel leaves the state as LoadSettings found
        // it.
        levelState.QuirksMode = soundButton.IsBusy;
        levelState.IsLevelComplete = completeButton.IsBusy;
        levelState.IsRunning = runningButton.IsBusy;
        levelState.LevelIndex = levelScroll.Position;
        Scene.Close(this);
    }

    private void OnCancelTicked(object sender, EventArgs e)
    {
        Audio.Play(7002);
        Scene.Close(this);
    }

    /// <summary>
    /// All three toggle buttons share this handler, and the sender tells which one flips.
    /// </summary>
    private void OnToggleTicked(object sender, EventArgs e)
    {
        (sender as Button).IsBusy = !(sender as Button).IsBusy;
    }

    private void OnLevelPositionChanged(object sender, EventArgs e)
    {
        // The number is formatted with the current culture's digit rules.
        levelLabel.Text3 = levelScroll.Position.ToString(CurrentCultureInfo());
    }

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateOption(string name, bool locked)
    {
        Button button = this.FindChild<Button>(BuildKey(Module.p<string>(20230134), name));
        ImageSprite image = this.FindChild<ImageSprite>(BuildKey(Module.t<string>(568833048), name));
        // A locked option swaps the button for a read-only sprite. For example, a busy button
        // leaves its sprite visible, while an idle one leaves both hidden.
        if (locked)
        {
            button.IsEnabled = (button.IsVisible = false);
            image.IsEnabled = (image.IsVisible = button.IsBusy);
        }
        else
        {
            image.IsEnabled = (image.IsVisible = false);
            button.IsEnabled = (button.IsVisible = true);
        }
    }

    internal static global::System.Globalization.CultureInfo CurrentCultureInfo()
    {
        return global::System.Globalization.CultureInfo.CurrentCulture;
    }

    /// <summary>
    /// Keys are plain concatenation, so prefix "x" and name "y" give "xy".
    /// </summary>
    internal static string BuildKey(string prefix, string name)
    {
        return prefix + name;
    }
}
