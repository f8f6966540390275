/*
 * A text-entry popup that loads a layout, wires an OK and a Cancel image button plus a text box,
 * and raises Confirmed when the name changes. SetName runs the base activation and records the
 * starting text, and the OK handler compares the box against that text. Both buttons play a sound
 * and remove the screen from its manager.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

internal class NameEntryScreen : ScreenBase
{
    private ImageWidget okButton;

    private ImageWidget cancelButton;

    private TextBox nameBox;

    private string initialName;

    public event EventHandler<EventArgs> Confirmed;

    public NameEntryScreen(Game game)
        : base(game)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void LoadContent()
    {
        LoadLayout(970);
        okButton = GetControl<ImageWidget>(Module.p<string>(-2075019777));
        okButton.Activated2 += OnOkActivated;
        cancelButton = GetControl<ImageWidget>(Module.r<string>(-638110696));
        cancelButton.Activated2 += OnCancelActivated;
        nameBox = GetControl<TextBox>(Module.q<string>(-899207993));
    }

    public override void Activate()
    {
        // Routes through SetName, so the base activation runs and the box opens empty.
        SetName(string.Empty);
    }

    /// <summary>
    /// Calls base.Activate before storing the name, so anything the base activation touches is cleared
    /// first and the new name is then applied on top.
    /// </summary>
    public void SetName(string value)
    {
        base.Activate();
        initialName = value;
        nameBox.Text = value;
    }

    /// <summary>
    /// Sets each control's RowCount; cancelRow and textRow fall back to 0 when omitted.
    /// </summary>
    public void SetLimits(int okRow, int cancelRow = 0, int textRow = 0)
    {
        okButton.RowCount = okRow;
        cancelButton.RowCount = cancelRow;
        nameBox.RowCount = textRow;
    }

    private void OnOkActivated(object sender, EventArgs e)
    {
        audio.PlaySound(7001);
        // Compares against the text given to SetName: after SetName("AB") with the box still "AB",
        // the screen closes without raising Confirmed.
        if (initialName != nameBox.Text)
        {
            this.Confirmed?.Invoke(this, EventArgs.Empty);
        }

        manager.Remove(this);
    }

    private void OnCancelActivated(object sender, EventArgs e)
    {
        // Clears the stored starting text, so it stays empty until SetName runs again.
        initialName = string.Empty;
        audio.PlaySound(7002);
        manager.Remove(this);
    }

    public int MaxLength
    {
        get
        {
            return nameBox.MaxLength;
        }

        set
        {
            nameBox.MaxLength = value;
        }
    }

    public char[] Letters
    {
        get
        {
            return nameBox.AllowedChars;
        }

        set
        {
            nameBox.AllowedChars = value;
        }
    }

    public string Name
    {
        get
        {
            return nameBox.Text;
        }

        set
        {
            nameBox.Text = value;
        }
    }
}
