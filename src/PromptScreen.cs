/*
 * Shows a modal prompt with up to three buttons (yes, no and cancel) and closes itself after
 * running the matching callback. LoadContent wires the button handlers inside each
 * BackgroundSprite child. Open then shows only the sprite group whose Index matches the chosen
 * PromptChoice, sizes and centres the window and sets the text. An optional animated panel or a
 * static texture is drawn over the base screen, and the panel advances one step every 350 ms. The
 * Closing event clears callbacks, text, row counts and panel or background flags, so each showing
 * must set them again.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal class PromptScreen : ScreenBase
{
    private TextLabel titleLabel;
    private SpriteAnimation panel;
    private bool hasPanel;
    private float elapsed;
    private Texture2D background;
    private bool hasBackground;
    private Action yesAction;
    private Action noAction;
    private Action cancelAction;
    /// <summary>
    /// Set to a new Guid on every Open so that InvokeAndClose can tell whether a callback reopened
    /// the prompt.
    /// </summary>
    private Guid openId;

    public PromptScreen(Game game)
        : base(game)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void LoadContent()
    {
        LoadLayout(755);
        // Resetting on Closing stops callbacks, text and drawing options from one showing leaking
        // into the next.
        base.Closing += new EventHandler<EventArgs>(ResetState);
        titleLabel = GetControl<TextLabel>(Module.n<string>(475552276));
        // The buttons sit inside BackgroundSprite children, and each sprite that contains a button
        // gets it wired.
        foreach (UiComponent child in Children)
        {
            BackgroundSprite sprite = child as BackgroundSprite;
            if (sprite == null)
            {
                continue;
            }
            ImageWidget yesButton;
            if (sprite.TryGetChild<ImageWidget>(Module.n<string>(1303529120), out yesButton))
            {
                yesButton.Activated2 += new EventHandler<EventArgs>(OnYes);
            }
            ImageWidget cancelButton;
            if (sprite.TryGetChild<ImageWidget>(Module.o<string>(2105571637), out cancelButton))
            {
                cancelButton.Activated2 += new EventHandler<EventArgs>(OnCancel);
            }
            ImageWidget noButton;
            if (sprite.TryGetChild<ImageWidget>(Module.r<string>(-1841575455), out noButton))
            {
                noButton.Activated2 += new EventHandler<EventArgs>(OnNo);
            }
        }
    }

    public void Open(string text, PromptChoice choice)
    {
        base.Activate();
        openId = Guid.NewGuid();
        // items[1] gives the default window size, and the None choice switches to items[0] after
        // the visibility loop.
        SourceRect = items[1].Bounds;
        foreach (UiComponent child in Children)
        {
            BackgroundSprite sprite = child as BackgroundSprite;
            if (sprite == null)
            {
                continue;
            }
            // Only sprites whose Index equals the choice's numeric value stay visible and active;
            // for example, YesCancel (3) shows only sprites with Index 3.
            bool selected = sprite.Index == (int)choice;
            sprite.IsVisible = selected;
            sprite.IsActive = selected;
        }
        if (choice == PromptChoice.None)
        {
            SourceRect = items[0].Bounds;
        }
        Width = SourceRect.Width;
        Height = SourceRect.Height;
        CenterOnScreen();
        // The title sits at a fixed offset of 25,24 inside the window.
        titleLabel.LocalX = 25;
        titleLabel.LocalY = 24;
        titleLabel.Text = text;
        if (hasPanel)
        {
            panel.Play(false);
        }
    }

    public override void Draw(TextSpriteBatch batch)
    {
        base.Draw(batch);
        // The panel takes precedence, but AttachPanel and SetBackground each clear the other flag,
        // so at most one is set.
        if (hasPanel)
        {
            panel.Draw(batch, new Vector2(X, Y), default(Rectangle));
        }
        else if (hasBackground)
        {
            DrawTexture(batch, background, new Vector2(X, Y), Color.White);
        }
    }

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);
        if (!hasPanel)
        {
            return;
        }
        // Adds only the whole-millisecond component of the frame time; a 16.67 ms frame adds 16,
        // so the panel steps on the 22nd frame, at 352.
        elapsed = elapsed + GetElapsed(gameTime).Milliseconds;
        if (elapsed >= 350f)
        {
            elapsed = 0f;
            panel.Update2();
        }
    }

    /// <summary>
    /// Applies the row counts to the buttons in every sprite group; zero defaults match what
    /// ResetState restores.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetThresholds(int yesRows = 0, int noRows = 0, int cancelRows = 0)
    {
        foreach (UiComponent child in Children)
        {
            BackgroundSprite sprite = child as BackgroundSprite;
            if (sprite == null)
            {
                continue;
            }
            ImageWidget yesButton;
            if (sprite.TryGetChild<ImageWidget>(Module.o<string>(666170749), out yesButton))
            {
                yesButton.RowCount = yesRows;
            }
            ImageWidget cancelButton;
            if (sprite.TryGetChild<ImageWidget>(Module.o<string>(2105571637), out cancelButton))
            {
                cancelButton.RowCount = cancelRows;
            }
            ImageWidget noButton;
            if (sprite.TryGetChild<ImageWidget>(Module.o<string>(275075062), out noButton))
            {
                noButton.RowCount = noRows;
            }
        }
    }

    public void AttachPanel(SpriteAnimation animation)
    {
        // Clearing both flags makes the panel and the background mutually exclusive.
        ResetFlags();
        panel = animation;
        hasPanel = true;
    }

    public void SetBackground(Texture2D texture)
    {
        ResetFlags();
        hasBackground = true;
        background = texture;
    }

    public void ResetFlags()
    {
        hasPanel = false;
        hasBackground = false;
    }

    /// <summary>
    /// Runs on Closing and returns the prompt to its blank state.
    /// </summary>
    private void ResetState(object sender, EventArgs e)
    {
        ResetFlags();
        titleLabel.Text = string.Empty;
        SetCallbacks(null, null, null);
        SetThresholds(0, 0, 0);
    }

    /// <summary>
    /// A null action still lets its button close the prompt.
    /// </summary>
    public void SetCallbacks(Action onYes = null, Action onNo = null, Action onCancel = null)
    {
        yesAction = onYes;
        noAction = onNo;
        cancelAction = onCancel;
    }

    private void OnYes(object sender, EventArgs e)
    {
        audio.PlaySound(7001);
        InvokeAndClose(yesAction);
    }

    private void OnNo(object sender, EventArgs e)
    {
        audio.PlaySound(6007, 0.3f);
        InvokeAndClose(noAction);
    }

    private void OnCancel(object sender, EventArgs e)
    {
        audio.PlaySound(7002);
        InvokeAndClose(cancelAction);
    }

    /// <summary>
    /// The id is read before the action runs; if the action calls Open, openId changes and the
    /// reopened prompt is not removed.
    /// </summary>
    private void InvokeAndClose(Action action)
    {
        Guid currentId = openId;
        if (action != null)
        {
            action();
        }
        if (currentId == openId)
        {
            manager.Remove(this);
        }
    }

    public string Title
    {
        get
        {
            return titleLabel.Text;
        }
        // Assignments made before LoadContent has set titleLabel are ignored.
        set
        {
            if (titleLabel != null)
            {
                titleLabel.Text = value;
            }
        }
    }

    internal static void DrawTexture(SpriteBatch batch, Texture2D texture, Vector2 position, Color color)
    {
        batch.Draw(texture, position, color);
    }

    internal static TimeSpan GetElapsed(GameTime gameTime)
    {
        return gameTime.ElapsedGameTime;
    }

    /// <summary>
    /// The numeric values are compared with BackgroundSprite.Index in Open, so they must match the
    /// layout's sprite indices.
    /// </summary>
    public enum PromptChoice
    {
        None = 0,
        Cancel = 1,
        Yes = 2,
        YesCancel = 3,
        YesNoCancel = 4
    }
}
