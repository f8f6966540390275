/*
 * Implements a single-line editable text field on top of UiComponent. It keeps the full text, a
 * caret index, a scroll offset and an optional selection range, and derives from them a
 * visibleText window that fits inside the padded width. Keystrokes arrive through the game
 * window's TextInput event, which Update hooks once the box is interactable, plus polled arrow,
 * Home/End and Command shortcuts, while pointer activation and dragging place the caret and extend
 * the selection. Each edit path changes text and caretIndex first, then calls UpdateVisibleText,
 * which rebuilds the window and the per-character spans that UpdateCaretOffset and the pointer hit
 * tests read.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Threading;
using Microsoft.Xna.Framework.Graphics;

using SDL2;

/// <summary>
/// Selection is tracked twice: as indices into text (selectionStart, selectionEnd) for editing and
/// clipboard work, and as pixel offsets from the padded left edge (selectionStartX, selectionEndX)
/// used only to draw the highlight.
/// </summary>
internal class TextBox : UiComponent
{
    /// <summary>
    /// In milliseconds; the caret toggles once per interval, and any key press restarts the
    /// interval so the caret stays lit while typing.
    /// </summary>
    private readonly int blinkInterval = 500;

    private double nextBlinkTime = 0;
    private bool isTyping;
    private bool caretVisible;
    private int selectionStart = 0;
    /// <summary>
    /// A value of -1 means there is no selection; HasSelection tests only this field, so
    /// selectionStart may still hold an old index.
    /// </summary>
    private int selectionEnd = -1;
    private int selectionStartX = 0;
    private int selectionEndX = 0;
    /// <summary>
    /// Accumulates milliseconds while Left or Right is held: the first repeat fires after 500 ms,
    /// later ones every 50 ms while fastRepeat is set.
    /// </summary>
    private float repeatTimer;
    private bool fastRepeat;
    /// <summary>
    /// Keeps the TextInput handler from being added twice; only Deactivate clears it.
    /// </summary>
    private bool textInputActive;

    private string text = string.Empty;
    /// <summary>
    /// Substring of text starting at scrollOffset, so caretIndex - scrollOffset is the caret's
    /// position inside this window.
    /// </summary>
    private string visibleText = string.Empty;
    private Point caretOffset;
    private int caretIndex;
    private int scrollOffset;
    /// <summary>
    /// Set when a typed character would pass MaxLength; Update plays the limit sound from it at
    /// most once per 250 ms.
    /// </summary>
    private bool limitSoundPending;
    private int textOffsetY;
    private readonly Texture2D pixelTexture;
    private TimeSpan lastLimitSound;

    /// <summary>
    /// Null turns the filter off; Deserialize fills it from a hex string in the layout data.
    /// </summary>
    public char[] AllowedChars;

    /// <summary>
    /// One entry per visibleText character: Start is its index in visibleText, Left its own width,
    /// HalfWidth half of that, and Right the width of everything before it, which is its left edge
    /// in pixels.
    /// </summary>
    private readonly List<WordSpan> charSpans = new List<WordSpan>();

    private Color textColor = Color.White;

    /// <summary>
    /// gets or sets the text on the textbox
    /// </summary>
    public string Text
    {
        /// <summary>
        /// gets the text on the textbox
        /// </summary>
        get { return text; }
        /// <summary>
        /// sets the text on the textbox
        /// this also moves the caret to the end of the text
        /// </summary>
        set
        {
            // Null and empty both become string.Empty with the caret at 0; other text puts the
            // caret after its last character, and either way scroll and selection reset. No event
            // is raised here.
            if (IsEmptyString(value))
            {
                text = string.Empty;
                caretIndex = 0;
            }
            else
            {
                text = value;
                caretIndex = GetLength(value);
            }

            scrollOffset = 0;
            selectionEnd = -1;
            UpdateVisibleText();
        }
    }

    /// <summary>
    /// gets or sets the offset of the text inside the textbox
    /// </summary>
    public Point Padding
    {
        get { return padding; }
        set { padding = value; }
    }

    /// <summary>
    /// gets or sets the event that should handle enter operations
    /// </summary>

    public event EventHandler<EventArgs> TextChanged
    {
        // Listeners added here are invoked from OnEntered each time the box is activated, not when
        // the text is edited.
        add
        {
            // The CompareExchange loop rereads and retries whenever another thread replaced the
            // delegate between the read and the write, so no concurrent add or remove is lost.
            EventHandler<EventArgs> previous;
            EventHandler<EventArgs> current = textChanged;
            do
            {
                previous = current;
                current = Interlocked.CompareExchange(ref textChanged, (EventHandler<EventArgs>)CombineDelegates(previous, value), previous);
            }
            while (current != previous);
        }
        remove
        {
            EventHandler<EventArgs> previous;
            EventHandler<EventArgs> current = textChanged;
            do
            {
                previous = current;
                current = Interlocked.CompareExchange(ref textChanged, (EventHandler<EventArgs>)RemoveDelegate(previous, value), previous);
            }
            while (current != previous);
        }
    }

    public event EventHandler<EventArgs> Submitted
    {
        // Submitted is raised after every edit that changes the text (typing, Backspace, Delete,
        // cut and paste); OnTextInput ignores '\r' entirely.
        add
        {
            EventHandler<EventArgs> previous;
            EventHandler<EventArgs> current = submitted;
            do
            {
                previous = current;
                current = Interlocked.CompareExchange(ref submitted, (EventHandler<EventArgs>)CombineDelegates(previous, value), previous);
            }
            while (current != previous);
        }
        remove
        {
            EventHandler<EventArgs> previous;
            EventHandler<EventArgs> current = submitted;
            do
            {
                previous = current;
                current = Interlocked.CompareExchange(ref submitted, (EventHandler<EventArgs>)RemoveDelegate(previous, value), previous);
            }
            while (current != previous);
        }
    }
    public int Length
    {
        // text is never null, since the Text setter stores string.Empty for null.
        get { return GetLength(Text); }
    }
    public int MaxLength
    {
        // Zero means no limit; every length check also tests MaxLength != 0.
        get { return maxLength; }
        set { maxLength = value; }
    }
    public Color TextColor
    {
        get { return textColor; }
        set { textColor = value; }
    }
    public BitmapFont Font
    {
        get { return font; }
        set { font = value; }
    }
    public new int Height
    {
        get { return base.Height; }
        // Hides base.Height so that a resize recenters the caret and text; UpdateVerticalOffsets
        // reads Font.LineSpacing, so Font must be set before this setter runs.
        set { base.Height = value; UpdateVerticalOffsets(); }
    }
    private Point padding;
    private int maxLength;
    private BitmapFont font;
    private EventHandler<EventArgs> textChanged;
    private EventHandler<EventArgs> submitted;

    /// <summary>
    /// initializes a new instance of the <see cref="TextBox" /> class
    /// </summary>
    /// <param name="game">the game.</param>
    public TextBox(Game game) : base(game)
    {
        // Activation places the caret under the press point, and pointer moves while the button is
        // held extend the selection from there.
        Activated += OnEntered;
        PointerMoved += OnSelected;
        // This texture is stretched into rectangles to draw both the caret and the selection
        // highlight.
        pixelTexture = loader.Load<Texture2D>(130, null);
    }

    /// <summary>
    /// loads the requested options of this instance from the <see cref="BinaryReader" />.
    /// </summary>
    /// <param name="reader">The binary reader to use for loading options.</param>
    protected internal override void Deserialize(BinaryReader reader)
    {
        // Reads a fixed field order: layout, font id, three color bytes, max length, padding x and
        // y, then a length-prefixed hex string. C# evaluates arguments left to right, so the three
        // bytes become red, green and blue in that order.
        ReadLayout(reader);
        Font = loader.Load<BitmapFont>(ReadInt(reader), null);
        TextColor = new Color((int)ReadByteValue(reader), (int)ReadByteValue(reader), (int)ReadByteValue(reader));
        MaxLength = ReadInt(reader);
        Padding = new Point(ReadInt(reader), ReadInt(reader));
        AllowedChars = ConvertToCharArray(GridHelpers.ReadHexString(reader, ReadInt(reader)));

        // Must follow the font load, because the text offset is computed from Font.LineSpacing.
        UpdateVerticalOffsets();
    }

    /// <summary>
    /// updates the current instance for the latest state.
    /// </summary>
    /// <param name="gameTime">The GameTime.</param>
    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);

        // The handler is hooked on the first frame the box is interactable and stays hooked until
        // Deactivate, even if the box stops being interactable.
        if (IsInteractable() && !textInputActive)
        {
            textInputActive = true;
            AddTextInputHandler(OnWindowTextInput);
            StartTextInput();
        }

        // MoveCaret ignores targets outside 0..Length, so at either end of the text the press does
        // nothing and any selection is kept.
        if (input.WasKeyPressed(Keys.Left))
        {
            MoveCaret(caretIndex - 1);
        }
        if (input.WasKeyPressed(Keys.Right))
        {
            MoveCaret(caretIndex + 1);
        }

        // Home and End come as the codes 2 and 3, which MonoGame's text input does not send.
        if (textInputActive && input.WasKeyPressed(Keys.Home))
        {
            OnTextInput((char)2);
        }
        if (textInputActive && input.WasKeyPressed(Keys.End))
        {
            OnTextInput((char)3);
        }

        var left = input.IsKeyDown(Keys.Left);
        var right = input.IsKeyDown(Keys.Right);
        if (left || right)
        {
            // Milliseconds is the 0-999 component rather than TotalMilliseconds. At 60 fps each
            // frame adds 16, so the first repeat fires on the 32nd held frame (512 > 500) and
            // later ones every 4th frame (64 > 50).
            this.repeatTimer += GetElapsedTime(gameTime).Milliseconds;

            if (this.repeatTimer > (fastRepeat ? 50 : 500))
            {
                fastRepeat = true;
                this.repeatTimer = 0;
                MoveCaret(caretIndex + (left ? -1 : 1));
            }
        }
        else
        {
            fastRepeat = false;
            this.repeatTimer = 0;
        }

        // nextBlinkTime starts at 0, so the very first Update toggles the caret to visible.
        if (!(GetTotalTime(gameTime).TotalMilliseconds < nextBlinkTime))
        {
            caretVisible = !caretVisible;
            nextBlinkTime = GetTotalTime(gameTime).TotalMilliseconds + blinkInterval;
        }

        // Draw also shows the caret while isTyping is set, so it stays visible on the frame of a
        // key press whatever the blink phase.
        isTyping = input.AnyKeyPressed();
        if (isTyping)
        {
            nextBlinkTime = GetTotalTime(gameTime).TotalMilliseconds + blinkInterval;
        }

        // Coalesces repeated over-limit keystrokes into one sound per 250 ms window.
        if (limitSoundPending && (GetTotalTime(gameTime) - lastLimitSound).TotalMilliseconds > 250)
        {
            lastLimitSound = GetTotalTime(gameTime);
            audio.PlaySound(6007, 0.2f);
            this.limitSoundPending = false;
        }

        HandleShortcuts();
        HandleDoubleClick();
    }

    /// <summary>
    /// draws the current instance.
    /// </summary>
    /// <param name="context">The draw context.</param>
    public override void Draw(TextSpriteBatch context)
    {
        if (IsActive)
        {
            // textOffsetY centers the font's line spacing vertically inside Height.
            context.DrawString(Font, visibleText, new Vector2(X + Padding.X, Y + Padding.Y + textOffsetY), TextColor);

            if (textInputActive && (caretVisible || isTyping))
            {
                // The caret is 2 px wide and 60% of Height tall; caretOffset.Y centers it
                // vertically and caretOffset.X is measured from the padded left edge.
                DrawTexture(context, pixelTexture, new Rectangle(caretOffset.X + X + Padding.X, Y + caretOffset.Y, 2, (int)(Height * 0.6)), TextColor);
            }

            if (HasSelection())
            {
                // A drag can run either way, so the highlight starts at the smaller x and uses the
                // absolute difference as its width.
                int x = MinOf(selectionStartX, selectionEndX);

                DrawTexture(context, pixelTexture, new Rectangle(x + X + Padding.X, Y + caretOffset.Y, AbsoluteValue(selectionEndX - selectionStartX), (int)(Height * 0.6)), Color.White * 0.5f);
            }
        }
    }

    /// <summary>
    /// Unhooks text input and drops any selection; the caret then stops drawing, because Draw
    /// requires textInputActive.
    /// </summary>
    public override void Deactivate()
    {
        StopTextInput();
        RemoveTextInputHandler(OnWindowTextInput);

        textInputActive = false;
        selectionEnd = -1;
    }

    private void UpdateVisibleText()
    {
        if (IsEmptyString(text))
        {
            visibleText = string.Empty;
            this.caretOffset.X = 0;
            return;
        }

        // Example: Bounds.Width 120 and Padding.X 10 give 100 px of room for text.
        int availableWidth = Bounds.Width - Padding.X * 2;

        // The caret has moved left of the window, so the window scrolls back one character and is
        // then shortened from its right end, one character per pass, until it fits.
        if (caretIndex < scrollOffset)
        {
            scrollOffset--;

            for (int trim = 0; trim < GetLength(text); trim++)
            {
                visibleText = SubstringOf(text, scrollOffset, GetLength(text) - scrollOffset - trim);
                if (!(Font.MeasureText(visibleText).X > availableWidth))
                {
                    break;
                }
            }
        }
        else if (caretIndex > scrollOffset + GetLength(visibleText))
        {
            // The caret lies past the window's right end, so the window is made to end at the
            // caret and scrollOffset advances until it fits. Example: 10 px characters, 100 px
            // room, scrollOffset 0, caret 12: widths 120, 110 and 100 fail the strict test, 90
            // passes, leaving characters 3 to 11 visible.
            for (int step = 0; step < GetLength(text); step++)
            {
                visibleText = SubstringOf(text, scrollOffset, caretIndex - scrollOffset);
                if (Font.MeasureText(visibleText).X < availableWidth)
                {
                    break;
                }
                scrollOffset++;
            }
        }
        else
        {
            // The caret is inside the window, so the window shows as much as fits from
            // scrollOffset, shortened from the right end.
            for (int trim = 0; trim < GetLength(text); trim++)
            {
                visibleText = SubstringOf(text, scrollOffset, GetLength(text) - scrollOffset - trim);
                if (Font.MeasureText(visibleText).X <= availableWidth)
                {
                    break;
                }
            }
        }

        // Each character is measured alone and together with its prefix, so this rebuild costs
        // time quadratic in the visible length.
        charSpans.Clear();
        for (int i = 0; i < GetLength(visibleText); i++)
        {
            var width = (int)Font.MeasureText(SubstringOf(visibleText, i, 1)).X;
            charSpans.Add(new WordSpan { Start = i, Left = width, HalfWidth = width / 2, Right = (int)Font.MeasureText(SubstringOf(visibleText, 0, i)).X });
        }

        // Must run after the spans are rebuilt, since the caret position is read from them.
        UpdateCaretOffset();
    }

    /// <summary>
    /// Does nothing unless selectionEnd &gt; -1. Either direction works: with start 7 and end 3 it
    /// removes 4 characters from index 3 and leaves the caret at 3.
    /// </summary>
    private void DeleteSelection()
    {
        int count;

        if (selectionEnd > -1)
        {
            count = AbsoluteValue(selectionEnd - selectionStart);

            if (selectionStart < selectionEnd)
            {
                this.text = RemoveRange(this.text, selectionStart, count);
                this.caretIndex = this.selectionStart;
            }
            else
            {
                this.text = RemoveRange(this.text, selectionEnd, count);
                this.caretIndex = this.selectionEnd;
            }

            this.selectionEnd = -1;

            if (GetLength(text) == 0)
            {
                this.scrollOffset = 0;
            }
            // Refreshes the window here only when the whole remaining text fits; callers that edit
            // call UpdateVisibleText themselves afterwards.
            if (Font.MeasureText(this.text).X <= Bounds.Width - Padding.X * 2)
            {
                this.scrollOffset = 0;
                this.UpdateVisibleText();
            }
        }
    }

    private void HandleShortcuts()
    {
        // Every shortcut requires the Command modifier reported by IsMacCommandHeld.
        if (!input.IsMacCommandHeld())
        {
            return;
        }

        // Computed once at frame start, so cut and copy both use the selection as it was before
        // any shortcut on this frame changed it.
        int start = selectionStart < selectionEnd ? selectionStart : selectionEnd;
        int length = AbsoluteValue(selectionEnd - selectionStart);
        bool hasSelection = !(selectionStart == -1) & !(selectionEnd == -1);

        #region select all text
        // Select all anchors at text index 0 with pixel x 0, moves the caret to the end, then
        // refreshes the window so the end x can be measured from the scrolled visible text.
        if (input.WasKeyPressed(Keys.A))
        {
            selectionStart = 0;
            selectionStartX = 0;
            selectionEnd = GetLength(text);
            caretIndex = selectionEnd;
            UpdateVisibleText();
            selectionEndX = (int)Font.MeasureText(SubstringOf(visibleText, 0, caretIndex - scrollOffset)).X;
        }
        #endregion

        #region cut to clipboard
        if (input.WasKeyPressed(Keys.X) && hasSelection)
        {
            SetClipboard(SubstringOf(text, start, length));
            DeleteSelection();
            UpdateVisibleText();

            // A cut counts as an edit and raises Submitted like typing does.
            submitted?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region copy to clipboard
        if (input.WasKeyPressed(Keys.C) && hasSelection)
        {
            SetClipboard(SubstringOf(text, start, length));
            // Copy leaves text and caret unchanged and only clears the selection.
            selectionEnd = -1;
        }
        #endregion

        #region paste from clipboard
        // The paste steps below run only when V was pressed; returning here ends the shortcut
        // handling for the frame.
        if (!input.WasKeyPressed(Keys.V))
        {
            return;
        }

        // Only the first line of the clipboard text is pasted.
        var pasted = GridHelpers.ReadClipboardFirstLine();

        if (AllowedChars != null)
        {
            // Every character listed in AllowedChars is stripped from the pasted text, the same
            // rule typed input follows.
            foreach (var c in AllowedChars)
            {
                pasted = ReplaceText(pasted, c.ToString(GetInvariantCulture()), "");
            }
        }

        // If filtering removed everything, or the clipboard was empty, the paste stops before
        // touching the selection.
        if (IsEmptyString(pasted))
        {
            return;
        }

        if (length > 0)
        {
            DeleteSelection();
        }

        // A full box plays the limit sound immediately rather than through the rate-limited
        // pending flag.
        if (GetLength(this.text) == MaxLength & MaxLength != 0)
        {
            audio.PlaySound(6007, 0.2f);
            return;
        }

        // Trims the paste to the remaining room: with MaxLength 10 and 7 characters present,
        // pasting "abcde" inserts "abc".
        if (GetLength(this.text) + GetLength(pasted) > MaxLength & MaxLength != 0)
        {
            pasted = SubstringOf(pasted, 0, MaxLength - GetLength(text));
        }

        // The pasted text goes in at the caret, and the caret moves to just after it.
        text = InsertText(text, caretIndex, pasted);
        caretIndex += GetLength(pasted);
        selectionEnd = -1;

        UpdateVisibleText();
        submitted?.Invoke(this, EventArgs.Empty);
        #endregion
    }

    private void HandleDoubleClick()
    {
        // Word selection works in visibleText coordinates from the current caretIndex and needs
        // the pointer inside the bounds.
        if (GetLength(visibleText) == 0)
        {
            return;
        }

        var bounds = Bounds;
        if (!bounds.Contains(input.PointerPosition))
        {
            return;
        }
        if (!input.WasDoubleClicked())
        {
            return;
        }

        #region findword
        // Scans left from the character before the caret to the nearest whitespace. With "ab cd"
        // unscrolled and the caret at 4, it stops at index 2 and the caret moves to 3; if no
        // whitespace is found, the caret goes to the window start.
        if (caretIndex > 0)
        {
            int index = caretIndex - 1 - scrollOffset;

            while (index >= 0)
            {
                if (char.IsWhiteSpace(CharAt(visibleText, index)))
                {
                    caretIndex -= caretIndex - scrollOffset - (index + 1);
                    break;
                }
                if (index == 0)
                {
                    this.caretIndex = this.scrollOffset;
                    break;
                }
                index--;
            }

            selectionStart = caretIndex;

            selectionStartX = (int)Font.MeasureText(SubstringOf(visibleText, 0, selectionStart - scrollOffset)).X;
        }

        var end = caretIndex - scrollOffset;
        while (end < GetLength(visibleText))
        {
            if (char.IsWhiteSpace(CharAt(visibleText, end)))
            {
                selectionEnd += end + scrollOffset + 1;
                break;
            }
            if (end == GetLength(visibleText) - 1)
            {
                // When no whitespace follows, the selection runs to the end of the visible window.
                this.selectionEnd = GetLength(visibleText) + this.scrollOffset;
                break;
            }
            end++;
        }
        #endregion

        // The caret ends on the selection end, and the end highlight is measured from visibleText
        // up to that index.
        caretIndex = selectionEnd;

        selectionEndX = (int)Font.MeasureText(SubstringOf(visibleText, 0, selectionEnd - scrollOffset)).X;
    }

    private void OnWindowTextInput(object sender, TextInputEventArgs e)
    {
        // MonoGame reports Escape as a control character too, but it is no text.
        if (e.Key != Keys.Escape)
        {
            OnTextInput(e.Character);
        }
    }

    /// <summary>
    /// Codes 2 and 3 mean Home and End, 8 is Backspace and 127 Delete. Codes 22, '\t' and '\r' are
    /// ignored, and the other codes up to 8 are dropped. Anything else goes to the insert branch.
    /// </summary>
    private void OnTextInput(char c)
    {
        bool changed = false;

        if (c <= 8u)
        {
            if (c == 2)
            {
                MoveCaret(0);
                return;
            }
            if (c == 3)
            {
                MoveCaret(GetLength(text));
                return;
            }
            if (c != 8)
            {
                return;
            }

            // Backspace removes the selection if there is one; otherwise it removes the character
            // before the caret.
            if (HasSelection())
            {
                DeleteSelection();
                changed = true;
            }
            else if (caretIndex - 1 >= 0)
            {
                // The character is removed before MoveCaret, so the bound check sees the shortened
                // length; MoveCaret also refreshes the window.
                text = RemoveRange(text, caretIndex - 1, 1);
                MoveCaret(caretIndex - 1);
                changed = true;
            }
        }
        else if (c == 22)
        {
            return;
        }
        else if (c == 127)
        {
            if (HasSelection())
            {
                DeleteSelection();
                changed = true;
            }
            else if (caretIndex < GetLength(text))
            {
                // Delete removes the character at the caret and leaves the caret where it is.
                text = RemoveRange(text, caretIndex, 1);
                changed = true;
            }
        }
        else if (c == '\t' || c == '\r')
        {
            return;
        }
        else
        {
            // A character that appears in AllowedChars is rejected, not accepted.
            if (AllowedChars != null && System.Linq.Enumerable.Contains(AllowedChars, c))
            {
                return;
            }

            // This length test runs before DeleteSelection, so a full box rejects the character
            // even when a selection could have made room.
            if (!(GetLength(text) < MaxLength | MaxLength == 0))
            {
                limitSoundPending = true;
            }
            else
            {
                // Typing over a selection replaces it; without one, DeleteSelection does nothing.
                DeleteSelection();
                text = InsertText(text, caretIndex, c.ToString(GetInvariantCulture()));
                this.caretIndex++;
                changed = true;
            }
        }

        // Home and End return early, so only changing keys reach this refresh and raise Submitted.
        if (changed)
        {
            UpdateVisibleText();
            submitted?.Invoke(this, EventArgs.Empty);
        }
    }

    private void MoveCaret(int index)
    {
        // An out-of-range target is ignored completely, leaving caret and selection unchanged.
        if (index < 0 | index > GetLength(text))
        {
            return;
        }

        selectionEnd = -1;
        caretIndex = index;

        if (caretIndex == 0)
        {
            // Going back to the start also resets the scroll, so the window shows the text from
            // its first character.
            scrollOffset = 0;
        }

        UpdateVisibleText();
    }

    private bool HasSelection()
    {
        return selectionEnd > -1;
    }


    private void UpdateVerticalOffsets()
    {
        // Centers the caret, which is 60% of Height tall: with Height 30 the caret is 18 px high
        // and offset 6 px from the top.
        caretOffset.Y = (int)RoundValue((Height - Height * 0.6) / 2d, 0, MidpointRounding.AwayFromZero);
        textOffsetY = (int)RoundValue((Height - Font.LineSpacing) / 2, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// The caret sits at x 0 when the window is empty or the caret is left of it, at the left edge
    /// of the character under it when inside, and after the last visible character otherwise.
    /// </summary>
    private void UpdateCaretOffset()
    {
        if (IsEmptyString(visibleText))
        {
            caretOffset.X = 0;
            return;
        }

        if (caretIndex < scrollOffset)
        {
            caretOffset.X = 0;
            return;
        }

        if (caretIndex - scrollOffset < GetLength(visibleText))
        {
            caretOffset.X = charSpans[caretIndex - scrollOffset].Right;
            return;
        }

        caretOffset.X = (int)Font.MeasureText(visibleText).X;
    }

    /// <summary>
    /// On activation this raises TextChanged, clears the selection and moves the caret to the
    /// character boundary nearest the press point, which also becomes the drag anchor.
    /// </summary>
    private void OnEntered(object sender, EventArgs e)
    {
        int index;
        int x;

        if (textChanged != null)
        {
            textChanged(this, EventArgs.Empty);
        }

        selectionEnd = -1;

        if (GetLength(visibleText) == 0)
        {
            caretIndex = scrollOffset;
            return;
        }

        index = GetLength(visibleText) - 1;

        // Pointer x relative to the padded left edge, matching the span offsets.
        x = input.PressPosition.X - X - Padding.X;

        // Keeps the last span whose threshold Right - HalfWidth is at or left of x. With 10 px
        // characters the thresholds are -5, 5, 15…, so x 12 gives index 1, the boundary before the
        // second character.
        foreach (var span in charSpans)
        {
            if (!(x < span.Right - span.HalfWidth))
            {
                index = span.Start;
            }
        }

        var last = charSpans.Last();

        // Past the last character's right edge plus half its width, the caret goes after it: with
        // three 10 px characters, last.Right + HalfWidth is 25, so x 27 gives index 3.
        if (x > last.Right + last.HalfWidth)
        {
            index++;
        }

        // Converts the window position back to an index into text.
        caretIndex = index + scrollOffset;

        selectionStart = caretIndex;

        selectionStartX = (int)Font.MeasureText(SubstringOf(visibleText, 0, selectionStart - scrollOffset)).X;

        UpdateCaretOffset();
    }


    /// <summary>
    /// Runs on pointer moves while the left button is held: dragging past either side scrolls by
    /// one character, then the pointer is hit-tested the same way as OnEntered to set selectionEnd
    /// and the caret.
    /// </summary>
    private void OnSelected(object sender, EventArgs e)
    {
        if (GetLength(visibleText) == 0)
        {
            return;
        }
        if (!input.IsLeftButtonHeld())
        {
            return;
        }

        int index,
            x;

        // Dragging left of the text scrolls back one character. If the scroll actually changed,
        // the anchor x moves right by the first visible character's width so the highlight stays
        // on the same character.
        if (input.PointerPosition.X < X + Padding.X)
        {
            int previousScroll = scrollOffset;

            MoveCaret(scrollOffset - 1);

            if (previousScroll != scrollOffset)
            {
                int charWidth = charSpans[0].Left;
                var lastSpan = charSpans.Last();

                if (selectionStartX + charWidth < lastSpan.Right + lastSpan.Left)
                {
                    selectionStartX += charWidth;
                }
                else
                {
                    selectionStartX = Width - Padding.X * 2;
                }
            }
        }
        else if (input.PointerPosition.X > X + Width + Padding.X)
        {
            // Dragging past the right side moves the caret one character forward; the anchor x is
            // then pinned to 0 if the anchor has scrolled out on the left, or read from its span
            // otherwise.
            MoveCaret(caretIndex + 1);

            if (selectionStart != caretIndex)
            {
                if (selectionStart <= scrollOffset)
                {
                    selectionStartX = 0;
                }
                else
                {
                    selectionStartX = charSpans[selectionStart - scrollOffset].Right;
                }
            }
        }

        index = GetLength(visibleText) - 1;

        x = input.PointerPosition.X - X - Padding.X;

        foreach (var span in charSpans)
        {
            if (x >= span.Right - span.HalfWidth)
            {
                index = span.Start;
            }
        }

        var last = charSpans.Last();

        if (x > last.Right + last.HalfWidth)
        {
            index++;

            selectionEnd = index + scrollOffset;

            selectionEndX = (int)Font.MeasureText(SubstringOf(visibleText, 0, selectionEnd - scrollOffset)).X;
        }
        else if (x > 0)
        {
            selectionEnd = index + scrollOffset;

            selectionEndX = (int)Font.MeasureText(SubstringOf(visibleText, 0, selectionEnd - scrollOffset)).X;
        }
        else
        {
            // At or left of the padded edge, selectionEnd becomes text index 0 with pixel x 0.
            selectionEnd = 0;
            selectionEndX = 0;
        }

        // The caret follows the drag end, so the drawn caret always sits on one end of the
        // selection.
        caretIndex = selectionEnd;

        UpdateCaretOffset();
    }

    public override bool IsVisible
    {
        get
        {
            return base.IsVisible;
        }
        set
        {
            base.IsVisible = value;

            // Hiding the box also stops text input, so a hidden box no longer receives keystrokes.
            if (!value)
            {
                Deactivate();
            }
        }
    }

    private struct WordSpan
    {
        public int Start;
        public int Left;
        public int HalfWidth;
        public int Right;
    }

    internal static Delegate CombineDelegates(Delegate first, Delegate second)
    {
        return Delegate.Combine(first, second);
    }

    internal static Delegate RemoveDelegate(Delegate source, Delegate value)
    {
        return Delegate.Remove(source, value);
    }

    internal static int ReadInt(BinaryReader reader)
    {
        // BinaryReader reads the four bytes little-endian.
        return reader.ReadInt32();
    }

    internal static byte ReadByteValue(BinaryReader reader)
    {
        return reader.ReadByte();
    }

    internal static char[] ConvertToCharArray(string value)
    {
        return value.ToCharArray();
    }

    internal void AddTextInputHandler(EventHandler<TextInputEventArgs> handler)
    {
        GameInstance.Window.TextInput += handler;
    }

    internal static void StartTextInput()
    {
        // SDL text input is a process-wide switch, so StopTextInput in Deactivate turns it off for
        // every listener.
        SDL.SDL_StartTextInput();
    }

    internal static TimeSpan GetElapsedTime(GameTime gameTime)
    {
        return gameTime.ElapsedGameTime;
    }

    internal static TimeSpan GetTotalTime(GameTime gameTime)
    {
        return gameTime.TotalGameTime;
    }

    internal static void DrawTexture(SpriteBatch batch, Texture2D texture, Rectangle destination, Color color)
    {
        batch.Draw(texture, destination, color);
    }

    internal static int MinOf(int first, int second)
    {
        return Math.Min(first, second);
    }

    internal static int AbsoluteValue(int value)
    {
        return Math.Abs(value);
    }

    internal static void StopTextInput()
    {
        SDL.SDL_StopTextInput();
    }

    internal void RemoveTextInputHandler(EventHandler<TextInputEventArgs> handler)
    {
        GameInstance.Window.TextInput -= handler;
    }

    internal static bool IsEmptyString(string value)
    {
        return string.IsNullOrEmpty(value);
    }

    internal static int GetLength(string value)
    {
        // Throws on null; text and visibleText are never null in this class.
        return value.Length;
    }

    internal static string SubstringOf(string value, int start, int length)
    {
        // Substring throws ArgumentOutOfRangeException when start or length leaves the string, so
        // callers have to keep their index arithmetic in range.
        return value.Substring(start, length);
    }

    internal static string RemoveRange(string value, int start, int count)
    {
        return value.Remove(start, count);
    }

    internal static int SetClipboard(string value)
    {
        return SDL.SDL_SetClipboardText(value);
    }

    internal static CultureInfo GetInvariantCulture()
    {
        return CultureInfo.InvariantCulture;
    }

    internal static string ReplaceText(string value, string oldValue, string newValue)
    {
        // Passing an empty string as newValue removes every occurrence of oldValue.
        return value.Replace(oldValue, newValue);
    }

    internal static string InsertText(string value, int index, string insertion)
    {
        return value.Insert(index, insertion);
    }

    internal static char CharAt(string value, int index)
    {
        return value[index];
    }

    internal static double RoundValue(double value, int digits, MidpointRounding mode)
    {
        // AwayFromZero rounds a midpoint up in size, so 6.5 becomes 7.
        return Math.Round(value, digits, mode);
    }
}
