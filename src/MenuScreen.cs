/*
 * Runs a modal dialog that edits one text value and raises Finished only when OK closes it with
 * text that differs from the value last passed to SetLevel. OnInitialize loads the layout and
 * finds the OK button, cancel button and text box by name, so it must run before any other member
 * touches them. SetLevel records the baseline that OnOkTicked compares against, and cancelling
 * closes the dialog without raising Finished.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Runtime.CompilerServices;

internal class MenuScreen : DraggablePanel
{
    private Button okButton;
    private Button cancelButton;
    private TextBox textBox;
    /// <summary>
    /// Baseline text from SetLevel; OK compares the text box against it to decide whether Finished
    /// fires.
    /// </summary>
    private string originalText;
    public event EventHandler<EventArgs> Finished;

    public MenuScreen(Game game) : base(game)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnInitialize()
    {
        LoadResource(970);
        okButton = base.FindChild<Button>(Module.s<string>(1697443113));
        okButton.Ticked += new EventHandler<EventArgs>(OnOkTicked);
        cancelButton = base.FindChild<Button>(Module.s<string>(1523301261));
        cancelButton.Ticked += new EventHandler<EventArgs>(OnCancelTicked);
        textBox = base.FindChild<TextBox>(Module.t<string>(-47404894));
    }

    public override void Uninitialize()
    {
        // Empties both the text box and the baseline; SetLevel also calls base.Uninitialize, so
        // the base cleanup still runs.
        SetLevel(string.Empty);
    }

    public void SetLevel(string level)
    {
        base.Uninitialize();
        originalText = level;
        textBox.Text2 = level;
    }

    public void SetCounters(int okLayer, int cancelLayer = 0, int textLayer = 0)
    {
        okButton.Layer = okLayer;
        cancelButton.Layer = cancelLayer;
        textBox.Layer = textLayer;
    }

    private void OnOkTicked(object sender, EventArgs e)
    {
        Audio.Play(7001);
        // Unchanged text closes the dialog silently: calling SetLevel("A") and then pressing OK
        // without editing raises nothing.
        if (originalText != textBox.Text2)
        {
            var eventHandler = Finished;
            eventHandler?.Invoke(this, EventArgs.Empty);
        }
        Scene.RemoveScreen(this);
    }

    private void OnCancelTicked(object sender, EventArgs e)
    {
        // Clears the baseline and closes without raising Finished.
        originalText = string.Empty;
        Audio.Play(7002);
        Scene.RemoveScreen(this);
    }

    public int LevelNumber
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

    public char[] PasswordBuffer
    {
        get
        {
            return textBox.allowedChars;
        }
        set
        {
            textBox.allowedChars = value;
        }
    }

    public string LevelName
    {
        get
        {
            return textBox.Text2;
        }
        set
        {
            textBox.Text2 = value;
        }
    }
}
