/*
 * Provides a text-entry dialog with OK, Cancel and an optional Paste button. Configure opens it
 * with starting text and a caption, and a plain Activate call does the same with empty strings. OK
 * stores the entered text in CurrentText, falling back to the starting text if it is empty, then
 * closes and raises ValueChanged. Cancel restores the starting text, closes and raises Saved.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

internal class TextEditScreen : ScreenBase
{
    private ImageWidget okButton;

    private ImageWidget cancelButton;

    private ImageWidget pasteButton;

    private TextBox textBox;

    private TextLabel captionLabel;

    private bool isChecked;

    private string currentText;

    /// <summary>
    /// Holds the text given to Configure, which is used when OK is pressed on an empty box and on
    /// cancel.
    /// </summary>
    private string originalText = string.Empty;

    public event EventHandler<EventArgs> ValueChanged;

    public event EventHandler<EventArgs> Saved;

    public TextEditScreen(Game game)
        : base(game)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void LoadContent()
    {
        LoadLayout(972);
        okButton = GetControl<ImageWidget>(Module.n<string>(141373316));
        okButton.Activated2 += new EventHandler<EventArgs>(OnOk);
        cancelButton = GetControl<ImageWidget>(Module.q<string>(244989968));
        cancelButton.Activated2 += new EventHandler<EventArgs>(OnCancel);
        pasteButton = GetControl<ImageWidget>(Module.q<string>(1771807454));
        pasteButton.Activated2 += new EventHandler<EventArgs>(OnPaste);
        captionLabel = GetControl<TextLabel>(Module.p<string>(-99595281));
        textBox = GetControl<TextBox>(Module.p<string>(-483340234));
        IsInitialized = true;
    }

    /// <summary>
    /// Routing through Configure makes plain activation clear both the box and the caption.
    /// </summary>
    public override void Activate()
    {
        Configure(string.Empty, string.Empty);
    }

    public void Configure(string text, string caption)
    {
        base.Activate();
        originalText = text;
        textBox.Text = text;
        captionLabel.Text = caption;
        // IsChecked is read only here, so it must be set before Configure to show or hide Paste.
        pasteButton.IsActive = IsChecked;
        pasteButton.IsVisible = IsChecked;
    }

    public void SetText(string text)
    {
        textBox.Text = text;
    }

    public void SetRange(int okRows, int cancelRows, int pasteRows)
    {
        okButton.RowCount = okRows;
        cancelButton.RowCount = cancelRows;
        pasteButton.RowCount = pasteRows;
    }

    private void OnOk(object sender, EventArgs e)
    {
        audio.PlaySound(7001);
        // Example: if the starting text is "abc" and the box is cleared, CurrentText becomes
        // "abc", yet ValueChanged still receives the empty box text.
        CurrentText = textBox.Text;
        if (IsEmpty(CurrentText))
        {
            CurrentText = originalText;
        }
        // Closed before the handler runs, as on cancel, so a handler may open the prompt again.
        manager.Remove(this);
        EventHandler<EventArgs> eventHandler = ValueChanged;
        if (eventHandler != null)
        {
            // The sender is the entered string rather than the screen.
            eventHandler(textBox.Text, EventArgs.Empty);
        }
    }

    private void OnCancel(object sender, EventArgs e)
    {
        audio.PlaySound(7002);
        manager.Remove(this);
        CurrentText = originalText;
        EventHandler<EventArgs> eventHandler = Saved;
        if (eventHandler != null)
        {
            eventHandler(this, EventArgs.Empty);
        }
    }

    private void OnPaste(object sender, EventArgs e)
    {
        // Replaces the whole box content with the clipboard text.
        SetText(GridHelpers.ReadClipboardFirstLine());
    }

    public bool IsChecked
    {
        get
        {
            return isChecked;
        }
        set
        {
            isChecked = value;
        }
    }

    public string CurrentText
    {
        get
        {
            return currentText;
        }
        private set
        {
            currentText = value;
        }
    }

    /// <summary>
    /// Reads and writes the text box's maximum length.
    /// </summary>
    public int Position
    {
        get
        {
            return textBox.MaxLength;
        }
        set
        {
            textBox.MaxLength = value;
        }
    }

    internal static bool IsEmpty(string value)
    {
        return string.IsNullOrEmpty(value);
    }
}
