/*
 * Runs a modal dialog panel that shows a message and a set of choice buttons, with an optional
 * animation or cursor image drawn on top. OnInitialize wires the Ticked handlers once, and
 * ShowDialog prepares the panel each time it is shown. A click plays a sound, runs the callback
 * stored by SetCallbacks and closes the panel. OnHidden clears the message, the overlays, the
 * callbacks and the button layers, so each showing must set them again.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal class GameplayScene : DraggablePanel
{
    private TextLabel _messageLabel;
    private SpriteAnimator _animator;
    private bool _hasAnimation;
    private float _frameTimer;
    private Texture2D _cursorTexture;
    private bool _hasCursor;
    private Action _yesAction;
    private Action _noAction;
    private Action _cancelAction;
    /// <summary>
    /// Changes on every ShowDialog call; CloseWith compares it to detect whether a callback
    /// reopened the dialog.
    /// </summary>
    private Guid _dialogId;
    public GameplayScene(Game game) : base(game)
    {
    }
    protected override void OnInitialize()
    {
        Button yesButton, noButton, cancelButton;
        LoadResource(755);
        Hidden += new EventHandler<EventArgs>(OnHidden);

        _messageLabel = this.GetControl<TextLabel>(Module.p<string>(219390320));

        // Only SpriteSheet children are searched; a sheet that lacks one of the looked-up buttons
        // simply gets fewer handlers.
        foreach (var child in children)
        {
            if (child is SpriteSheet sheet)
            {
                // Each button found in a sheet is wired, so a sheet may hold several buttons.
                if (sheet.TryGetChild<Button>(Module.p<string>(-400962553), out noButton))
                {
                    noButton.Ticked += OnNoTicked;
                }
                if (sheet.TryGetChild<Button>(Module.p<string>(605045396), out cancelButton))
                {
                    cancelButton.Ticked += OnCancelTicked;
                }
                if (sheet.TryGetChild<Button>(Module.r<string>(-843778652), out yesButton))
                {
                    yesButton.Ticked += OnYesTicked;
                }
            }
        }
    }

    public void ShowDialog(string text, GameplayScene.DialogChoice choice)
    {
        base.Uninitialize();
        // A fresh id marks this showing, so a CloseWith already running for an earlier showing
        // leaves this one open.
        _dialogId = Guid.NewGuid();
        // The second frame is the default backdrop; only DialogChoice.None switches to the first
        // frame below.
        SourceRect = Frames[1].Bounds;
        foreach (var child in children)
        {
            if (child is SpriteSheet sheet)
            {
                SpriteSheet on = sheet;
                // Exactly the sheets whose Id equals the choice value are shown, e.g. YesCancel
                // (3) shows the sheet with Id 3; enabled state follows visibility.
                sheet.IsVisible = sheet.Id == (int)choice;
                on.IsEnabled = sheet.IsVisible;
            }
        }
        if (choice == DialogChoice.None)
        {
            SourceRect = Frames[0].Bounds;
        }
        // The panel takes the chosen frame's size before centring, so centring uses the new
        // dimensions.
        Width = SourceRect.Width;
        Height = SourceRect.Height;
        CenterOnScreen();
        _messageLabel.RelativeX = 25;
        _messageLabel.RelativeY = 24;
        _messageLabel.Text3 = text;
        if (_hasAnimation)
        {
            _animator.Play(false);
        }
    }
    public override void Draw(DrawContext context)
    {
        base.Draw(context);
        if (_hasAnimation)
        {
            // Both overlays are drawn at the panel's own position, with the cursor over the
            // animation.
            _animator.DrawAt(context, new Vector2(PositionX, PositionY), default(Rectangle));
        }
        if (_hasCursor)
        {
            DrawTexture(context, _cursorTexture, new Vector2(PositionX, PositionY), Color.White);
        }
    }
    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);
        if (_hasAnimation)
        {
            // Adds only the Milliseconds component of the elapsed time, so any whole seconds are
            // ignored; at 16 ms a frame, 22 updates reach 352, advance one frame and drop the 2 ms
            // remainder.
            _frameTimer = _frameTimer + GetElapsedTime(gameTime).Milliseconds;
            if (_frameTimer >= 350f)
            {
                _frameTimer = 0f;
                _animator.Update2();
            }
        }
    }
    /// <summary>
    /// Each default of 0 is applied when the method is called without arguments, as OnHidden does.
    /// </summary>
    public void ApplyButtonValues(int firstLayer = 0, int secondLayer = 0, int thirdLayer = 0)
    {
        foreach (var child in children)
        {
            if (child is SpriteSheet sheet)
            {
                if (sheet.TryGetChild<Button>(Module.t<string>(1615051297), out var first))
                {
                    first.Layer = firstLayer;
                }
                if (sheet.TryGetChild<Button>(Module.r<string>(-724463588), out var third))
                {
                    third.Layer = thirdLayer;
                }
                if (sheet.TryGetChild<Button>(Module.q<string>(2080592986), out var second))
                {
                    second.Layer = secondLayer;
                }
            }
        }
    }
    public void AttachPanel(SpriteAnimator animator)
    {
        // ClearState runs first, so attaching an animation turns off any cursor; only the most
        // recent overlay is active.
        ClearState();
        _animator = animator;
        _hasAnimation = true;
    }
    public void SetCursor(Texture2D texture)
    {
        ClearState();
        _hasCursor = true;
        _cursorTexture = texture;
    }
    public void ClearState()
    {
        _hasAnimation = false;
        _hasCursor = false;
    }
    private void OnHidden(object sender, EventArgs e)
    {
        ClearState();
        _messageLabel.Text3 = string.Empty;
        SetCallbacks();
        ApplyButtonValues();
    }
    public void SetCallbacks(Action onYes = null, Action onNo = null, Action onCancel = null)
    {
        _yesAction = onYes;
        _noAction = onNo;
        _cancelAction = onCancel;
    }
    private void OnYesTicked(object sender, EventArgs e)
    {
        Audio.PlaySound(7001);
        CloseWith(_yesAction);
    }
    private void OnNoTicked(object sender, EventArgs e)
    {
        Audio.PlaySoundAtVolume(6007, 0.3f);
        CloseWith(_noAction);
    }
    private void OnCancelTicked(object sender, EventArgs e)
    {
        Audio.PlaySound(7002);
        CloseWith(_cancelAction);
    }
    private void CloseWith(Action action)
    {
        // Captured before the callback runs; if the callback calls ShowDialog, the id changes and
        // the reopened dialog is not removed.
        Guid dialogId = _dialogId;
        action?.Invoke();
        if (dialogId == _dialogId)
        {
            Scene.RemoveScreen(this);
        }
    }
    public string Text4
    {
        get
        {
            return _messageLabel.Text3;
        }
        set
        {
            // Writes are ignored until OnInitialize has looked up the label.
            if (_messageLabel != null)
            {
                _messageLabel.Text3 = value;
            }
        }
    }
    internal static void DrawTexture(SpriteBatch spriteBatch, Texture2D texture, Vector2 position, Color color)
    {
        spriteBatch.Draw(texture, position, color);
    }
    internal static TimeSpan GetElapsedTime(GameTime gameTime)
    {
        return gameTime.ElapsedGameTime;
    }
    public enum DialogChoice
    {
        None = 0,
        Cancel = 1,
        Yes = 2,
        YesCancel = 3,
        YesNoCancel = 4
    }
}
