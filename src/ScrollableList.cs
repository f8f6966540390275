/*
 * A scrolling text list widget that draws a window of caption items from a first-visible index,
 * with a highlight texture behind the selected row. Keyboard and D-pad Up/Down move the selection
 * with wraparound, and a pointer activation picks the row under the cursor. An optional scroll
 * model and _firstVisibleIndex are kept in step both ways: ScrollTo pushes the index into the
 * model, and the model's events write it back. Relayout must run after Height, LineHeight or Items
 * change, because VisibleItemCount and the model's range are only recomputed there.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

internal class ScrollableList : Widget
{
    public event EventHandler<EventArgs> Scrolled2;

    public event EventHandler<EventArgs> Activated3;
    /// <summary>
    /// Text read from the stream in LoadState; the widget does not draw it itself.
    /// </summary>
    public string Title = string.Empty;

    public event EventHandler<EventArgs> Clicked3;
    private Color _textColor = Color.White;

    /// <summary>
    /// Items are drawn in list order; an item whose TextColor is Color.Transparent falls back to
    /// the list-wide TextColor.
    /// </summary>
    public List<CaptionStyle> Items = new List<CaptionStyle>();

    private bool _truncateText = true;
    private ScrollGame _scrollModel;

    /// <summary>
    /// Guards every use of _scrollModel, since no model may ever be attached.
    /// </summary>
    private bool _hasScrollModel;

    /// <summary>
    /// Index of the item drawn on the top row; all row arithmetic (drawing, hit testing,
    /// GetSelectedY) subtracts it to get a row number.
    /// </summary>
    private int _firstVisibleIndex;

    /// <summary>
    /// Width of "a" in the loaded font, subtracted as a margin when truncating text in Draw.
    /// </summary>
    private int _charWidth;

    private BitmapFont _font;

    private int _lineHeight;

    private Point _textOffset;

    private Point _itemPadding;

    private Texture2D _backgroundTexture;
    private Rectangle _sourceRect;

    /// <summary>
    /// -1 means no selection; ClearSelection resets SelectedIndex and SelectedItem together.
    /// </summary>
    private int _selectedIndex = -1;

    private CaptionStyle _selectedItem;

    private int _visibleItemCount;

    public ScrollableList(Game b)
        : base(b)
    {
        Activated += OnActivated;
        Moved += OnMoved;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected internal override void LoadState(BinaryReader b)
    {
        _Qm(b);
        BackgroundTexture = Content._zgA<Texture2D>(FrameCount, null);
        Font = Content._zgA<BitmapFont>(b.ReadInt32(), null);
        TextColor = new Color((int)b.ReadByte(), (int)b.ReadByte(), (int)b.ReadByte());
        TruncateText = b.ReadBoolean();
        LineHeight = b.ReadInt32();
        TextOffset = new Point(b.ReadInt32(), b.ReadInt32());
        ItemPadding = new Point(b.ReadInt32(), b.ReadInt32());
        // Reads a length and skips that many bytes from the current position.
        b.BaseStream.Seek(b.ReadInt32(), SeekOrigin.Current);
        SourceRect = _d4(b.ReadInt32());
        Title = GridHelper.ReadHexString(b, 18);
        // Must run after Font is assigned above, as it measures with the loaded font.
        _charWidth = (int)Font.MeasureString("a").X;
    }

    /// <summary>
    /// Ignores null, so a later call can attach a model; the handlers are added before Reset, so
    /// changes Reset raises through those events also reach OnScrollPositionChanged.
    /// </summary>
    public void SetScrollModel(ScrollGame b)
    {
        if (b == null)
        {
            return;
        }
        _scrollModel = b;
        _scrollModel.PositionChanged += OnScrollPositionChanged;
        _scrollModel.Dragged += OnScrollPositionChanged;
        Clicked += _scrollModel.StepBackward;
        Hovered += _scrollModel.StepForward;
        b.Reset();
        _hasScrollModel = true;
    }

    public override void Draw(DrawContext b)
    {
        if (IsEnabled)
        {
            // The highlight is drawn first so the item text lands on top, and only when the
            // selected row lies inside the visible window.
            if (IsVisible(SelectedIndex) && Items.Count > 0 && !SourceRect.IsEmpty)
            {
                b.Draw(BackgroundTexture, new Vector2((float)(PositionX + TextOffset.X), (float)(PositionY + TextOffset.Y + (SelectedIndex - _firstVisibleIndex) * LineHeight)), SourceRect, Color.White);
            }
            // Row counts drawn slots, advancing even for empty-text items so later items keep
            // their row positions.
            int row = 0;
            foreach (CaptionStyle item in Items.Skip(_firstVisibleIndex).Take(VisibleItemCount))
            {
                if (item.Text.Length > 0)
                {
                    // Truncation width example: Width 200, TextOffset.X 4, ItemPadding.X 2 gives
                    // GetTextWidth 200 - 8 - 4 = 188; with a 7-pixel "a" the text is cut to 181
                    // pixels.
                    string text = TruncateText
                        ? Font.TruncateToWidth(item.Text, GetTextWidth() - (TruncateText ? _charWidth : 0), true)
                        : item.Text;
                    b._tS(Font, text, new Vector2((float)(PositionX + TextOffset.X + ItemPadding.X), (float)(PositionY + TextOffset.Y + ItemPadding.Y + row * LineHeight)), (item.TextColor == Color.Transparent) ? TextColor : item.TextColor);
                }
                row++;
            }
        }
    }

    public override void Update(GameTime b)
    {
        base.Update(b);
        bool changed = false;
        // Up wraps from index 0 to the last item; with no selection (-1), SelectItem(-2) clamps to
        // item 0.
        if (Input._NgA(Keys.Up) || Input._5k(Buttons.DPadUp))
        {
            if (SelectedIndex != 0)
            {
                SelectItem(SelectedIndex - 1);
            }
            else
            {
                SelectItem(Items.Count - 1);
            }
            changed = true;
        }
        else if (Input._NgA(Keys.Down) || Input._5k(Buttons.DPadDown))
        {
            // Down wraps from the last item to 0; on an empty list Count - 1 is -1, which matches
            // the -1 selection, and SelectItem returns without change.
            if (SelectedIndex == Items.Count - 1)
            {
                SelectItem(0);
            }
            else
            {
                SelectItem(SelectedIndex + 1);
            }
            changed = true;
        }
        if (changed)
        {
            // Scrolling puts the selected item on the top row rather than moving the window by one
            // row.
            if (!IsVisible(SelectedIndex))
            {
                EnsureVisible(SelectedIndex);
            }
            Activated3?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Out-of-range indices are dropped silently, leaving the window where it was.
    /// </summary>
    private void ScrollTo(int b)
    {
        if (b < 0)
        {
            return;
        }
        if (b >= Items.Count)
        {
            return;
        }
        _firstVisibleIndex = b;
        if (_hasScrollModel)
        {
            _scrollModel.Position = b;
        }
    }

    public void Relayout()
    {
        // Example: Height 100 and LineHeight 16 give floor(6.25) = 6 visible rows; with 10 items
        // MaxPosition becomes 4, so the last window shows items 4 to 9.
        VisibleItemCount = (int)Math.Floor((double)Height / (double)LineHeight);
        if (_hasScrollModel)
        {
            _scrollModel.MinPosition = 0;
            _scrollModel.MaxPosition = ((Items.Count > VisibleItemCount) ? (Items.Count - VisibleItemCount) : 0);
            // Reassigning the current position passes it back through the setter after the new
            // range has been set.
            _scrollModel.Position = _scrollModel.Position;
        }
    }

    public void ScrollToFirst()
    {
        ScrollTo(0);
    }

    public void ScrollToLast()
    {
        ScrollTo(Items.Count - 1);
    }

    public void EnsureVisible(int b)
    {
        ScrollTo(b);
    }

    /// <summary>
    /// Out-of-range indices are clamped to the first or last item rather than rejected.
    /// </summary>
    public void SelectItem(int b)
    {
        if (Items.Count == 0)
        {
            return;
        }
        SelectedIndex = (int)MathHelper.Clamp(b, 0f, Items.Count - 1);
        SelectedItem = Items[SelectedIndex];
    }

    public int GetSelectedY()
    {
        if (!IsVisible(SelectedIndex))
        {
            return -1;
        }
        // Uses RelativeY instead of PositionY, and returns -1 when the selected row is scrolled
        // out of view or nothing is selected.
        return RelativeY + TextOffset.Y + (SelectedIndex - _firstVisibleIndex) * LineHeight;
    }

    /// <summary>
    /// The visible window is half-open: [_firstVisibleIndex, _firstVisibleIndex +
    /// VisibleItemCount).
    /// </summary>
    private bool IsVisible(int b)
    {
        if (b >= _firstVisibleIndex)
        {
            return b < _firstVisibleIndex + VisibleItemCount;
        }
        return false;
    }

    private void OnScrollPositionChanged(object b, EventArgs @as)
    {
        // Copies the model's position back so dragging or stepping the model scrolls the list.
        _firstVisibleIndex = _scrollModel.Position;
        Scrolled2?.Invoke(null, EventArgs.Empty);
    }

    private void OnActivated(object b, EventArgs @as)
    {
        int index = GetItemIndexAtCursor();
        // Activating empty space or the already selected row clears the selection; any other row
        // becomes selected. Activated3 is raised in either case.
        if (index == -1 || index == SelectedIndex)
        {
            ClearSelection();
        }
        else
        {
            SelectItem(index);
        }
        Activated3?.Invoke(this, EventArgs.Empty);
    }

    private void OnMoved(object b, EventArgs @as)
    {
        if (GetItemIndexAtCursor() != -1)
        {
            Clicked3?.Invoke(this, EventArgs.Empty);
        }
    }

    private int GetItemIndexAtCursor()
    {
        int index;
        // Math.Floor keeps a cursor just above the first row negative (-0.5 becomes -1) so it is
        // rejected; a plain int cast would round it to row 0. Example: cursor Y 150, PositionY
        // 100, TextOffset.Y 10, LineHeight 16 gives floor(2.5) = 2.
        int num = (int)Math.Floor((double)(Input._e5.Y - PositionY - TextOffset.Y) / (double)LineHeight);
        if (num < 0)
        {
            return -1;
        }
        index = num + _firstVisibleIndex;
        // Rejects rows below the last item when the window is only partly filled.
        if (index > Items.Count - 1)
        {
            return -1;
        }
        // Rejects rows below the visible window even if more items exist there.
        if (num > VisibleItemCount - 1)
        {
            return -1;
        }
        return index;
    }

    public int GetTextWidth()
    {
        return Width - TextOffset.X * 2 - ItemPadding.X * 2;
    }

    public void AddColoredItem(string b, Color @as)
    {
        Items.Add(new CaptionStyle
        {
            Text = b,
            TextColor = @as
        });
    }

    public void AddItem(string b)
    {
        Items.Add(new CaptionStyle
        {
            Text = b
        });
    }

    public void ClearSelection()
    {
        SelectedIndex = -1;
        SelectedItem = null;
    }

    public void ClearItems()
    {
        ClearSelection();
        Items.Clear();
        Relayout();
    }

    /// <summary>
    /// Lists the item indices currently on screen, stopping early when the window extends past the
    /// end of Items.
    /// </summary>
    public int[] GetVisibleIndices()
    {
        if (Items.Count > 0)
        {
            int first = _firstVisibleIndex;
            int last = _firstVisibleIndex + VisibleItemCount;
            for (int i = first; i < _firstVisibleIndex + VisibleItemCount; i++)
            {
                // First index i that equals Items.Count ends the range, so a window of 6 starting
                // at 8 over 10 items yields indices 8 and 9.
                if (i + 1 > Items.Count)
                {
                    last = i;
                    break;
                }
            }
            int[] result = new int[last - first];
            for (int j = 0; j < result.Length; j++)
            {
                result[j] = first + j;
            }
            return result;
        }
        return new int[2];
    }

    public Color TextColor
    {
        get
        {
            return _textColor;
        }
        set
        {
            _textColor = value;
        }
    }

    public BitmapFont Font
    {
        get
        {
            return _font;
        }
        set
        {
            _font = value;
        }
    }

    public int LineHeight
    {
        get
        {
            return _lineHeight;
        }
        set
        {
            _lineHeight = value;
        }
    }

    public Point TextOffset
    {
        get
        {
            return _textOffset;
        }
        set
        {
            _textOffset = value;
        }
    }

    public Point ItemPadding
    {
        get
        {
            return _itemPadding;
        }
        set
        {
            _itemPadding = value;
        }
    }

    public Texture2D BackgroundTexture
    {
        get
        {
            return _backgroundTexture;
        }
        set
        {
            _backgroundTexture = value;
        }
    }

    public Rectangle SourceRect
    {
        get
        {
            return _sourceRect;
        }
        set
        {
            _sourceRect = value;
        }
    }

    public bool TruncateText
    {
        get
        {
            return _truncateText;
        }
        set
        {
            _truncateText = value;
        }
    }

    public int SelectedIndex
    {
        get
        {
            return _selectedIndex;
        }
        private set
        {
            _selectedIndex = value;
        }
    }

    public CaptionStyle SelectedItem
    {
        get
        {
            return _selectedItem;
        }
        private set
        {
            _selectedItem = value;
        }
    }

    public int VisibleItemCount
    {
        get
        {
            return _visibleItemCount;
        }
        private set
        {
            _visibleItemCount = value;
        }
    }

    public int ItemCount => Items.Count;
}
