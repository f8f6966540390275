/*
 * Runs a prompt panel with a text box, a prompt label and OK, Cancel and Paste buttons. ResetForm
 * fills the box and prompt and shows the Paste button only when IsChecked is true, so IsChecked
 * must be set before ResetForm. OK stores the entered text, falling back to the default when it is
 * empty, raises Submitted and closes the panel. Cancel closes the panel, restores the default text
 * and raises Cancelled.
 */
using System;
using Microsoft.Xna.Framework;

internal class MenuScene : DraggablePanel
{
    private Button _okButton;
    private Button _cancelButton;
    private Button _pasteButton;
    private TextBox _textBox;
    private TextLabel _promptLabel;
    private bool _isChecked;
    private string _currentText;

    public event EventHandler<EventArgs> Submitted;
    public event EventHandler<EventArgs> Cancelled;

    private string _defaultText = string.Empty;
    public MenuScene(Game game) : base(game)
    {
    }
    protected override void OnInitialize()
    {
        LoadResource(972);

        _okButton = this.GetControl<Button>(Module.q<string>(1603636883));
        _cancelButton = this.GetControl<Button>(Module.q<string>(234464343));
        _okButton.Ticked += new EventHandler<EventArgs>(OnOkTicked);
        _cancelButton.Ticked += new EventHandler<EventArgs>(OnCancelTicked);
        _pasteButton = this.GetControl<Button>(Module.p<string>(1564250622));
        _pasteButton.Ticked += new EventHandler<EventArgs>(OnPasteTicked);
        _promptLabel = this.GetControl<TextLabel>(Module.t<string>(-32172227));
        _textBox = this.GetControl<TextBox>(Module.q<string>(-348065176));
        // IsInitialized is set only after every control lookup and handler is in place.
        IsInitialized = true;
    }
    public override void Uninitialize()
    {
        // Reuses ResetForm, which also calls the base Uninitialize, leaving an empty default and
        // prompt.
        ResetForm(string.Empty, string.Empty);
    }
    public void ResetForm(string defaultText, string prompt)
    {
        base.Uninitialize();
        _defaultText = defaultText;
        _textBox.Text2 = defaultText;
        _promptLabel.Text3 = prompt;
        Button pasteButton = _pasteButton;
        // Paste visibility and enabled state follow IsChecked at the moment of the reset, so later
        // changes to IsChecked take effect on the next reset.
        _pasteButton.IsEnabled = IsChecked;
        pasteButton.IsVisible = IsChecked;
    }
    public void SetLabelText(string text)
    {
        _textBox.Text2 = text;
    }
    public void SetButtonValues(int okLayer, int cancelLayer, int pasteLayer)
    {
        _okButton.Layer = okLayer;
        _cancelButton.Layer = cancelLayer;
        _pasteButton.Layer = pasteLayer;
    }
    private void OnOkTicked(object sender, EventArgs e)
    {
        Audio.PlaySound(7001);
        CurrentText = _textBox.Text2;
        // null and "" both trigger the fallback, e.g. an empty box with default "abc" stores
        // "abc".
        if (IsEmptyText(CurrentText))
        {
            CurrentText = _defaultText;
        }
        EventHandler<EventArgs> handler = Submitted;
        if (handler != null)
        {
            // Subscribers receive the raw text box text as the sender, not CurrentText after the
            // fallback.
            handler.Invoke(_textBox.Text2, EventArgs.Empty);
        }
        Scene.RemoveScreen(this);
    }
    private void OnCancelTicked(object sender, EventArgs e)
    {
        Audio.PlaySound(7002);
        // The screen is removed before CurrentText is reset and Cancelled is raised, so handlers
        // read the default text.
        Scene.RemoveScreen(this);
        CurrentText = _defaultText;
        EventHandler<EventArgs> handler = Cancelled;
        if (handler == null)
        {
            return;
        }
        handler.Invoke(this, EventArgs.Empty);
    }
    private void OnPasteTicked(object sender, EventArgs e)
    {
        // The clipboard line replaces the whole text box content rather than being inserted.
        SetLabelText(GridHelper.GetClipboardFirstLine());
    }
    public bool IsChecked
    {
        get
        {
            return _isChecked;
        }
        set
        {
            _isChecked = value;
        }
    }
    public string CurrentText
    {
        get
        {
            return _currentText;
        }
        private set
        {
            _currentText = value;
        }
    }
    public int LabelWidth
    {
        get
        {
            // This value is the text box's maximum length.
            return _textBox.MaxLength;
        }
        set
        {
            _textBox.MaxLength = value;
        }
    }
    internal static bool IsEmptyText(string text)
    {
        return string.IsNullOrEmpty(text);
    }
}
