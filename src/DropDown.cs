/*
 * A drop-down list control with a header and a list. The header shows the selected item's text in
 * a child label. When opened, the list of items is drawn below or above the header, and a row can
 * be picked by pointer or by the Up/Down keys and D-pad. Deserialize reads its look from a binary
 * layout and ends with Configure, which captures the closed header rectangle that Toggle and Close
 * use to grow and restore Y and Height. Opening moves the control to the end of its parent's
 * Children, and Close puts it back at the recorded index. Selection goes through SelectedIndex,
 * which updates the label and raises SelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

class DropDown: CompositeComponent
{
    /// <summary>
    /// Raised when SelectedIndex actually changes, including a reset to -1.
    /// </summary>
    public event EventHandler<EventArgs> SelectionChanged;

    public List<ListItem> Items;
    readonly TextLabel label;

    int selectedIndex;
    /// <summary>
    /// Header text read from the layout, restored on the label when the selection is reset to -1.
    /// </summary>
    string defaultText = String.Empty;

    /// <summary>
    /// headerBounds is the closed rectangle captured by Configure; listBounds is the open list area
    /// computed by Toggle.
    /// </summary>
    Rectangle headerBounds;
    Rectangle listBounds;

    Texture2D texture;
    Rectangle highlightSource;
    Rectangle arrowSource;

    readonly BorderPainter borderPainter;
    Point arrowOffset;

    public DropDown(Game game)
    : base(game)
    {
        // Clicked fires Toggle, and Toggle returns at once while Items is empty.
        Clicked += Toggle;

        Items = new List<ListItem>();

        IsOpen   = false;
        label     = new TextLabel(game) { Alignment = TextLabel.TextAlignment.Middle
                                            , Centered  = true
                                            , IsVisible = false};
        AddChild(label);

        borderPainter = new BorderPainter();
    }

    protected internal override void Deserialize(BinaryReader by)
    {
        // Reads follow the exact stream layout; the Seek calls skip a fixed-size name field and
        // two length-prefixed blocks, so reordering any read shifts every later value.
        ReadLayout(by);
        by.BaseStream.Seek(maxNameLength, SeekOrigin.Current);

        label.Deserialize(by);
        defaultText = label.Text;

        ItemInset   = new Point(by.ReadInt32(), by.ReadInt32());
        texture     = loader.Load<Texture2D>(itemCount, null);

        arrowOffset = new Point(by.ReadInt32(), by.ReadInt32());
        by.BaseStream.Seek(by.ReadInt32(), SeekOrigin.Current);

        ItemHeight = by.ReadInt32();
        Padding = new Point(by.ReadInt32(), by.ReadInt32());

        by.BaseStream.Seek(by.ReadInt32(), SeekOrigin.Current);
        arrowSource = GetItemBounds(by.ReadInt32());

        // Each color is three bytes, red, green, blue, with no alpha byte, so alpha is opaque.
        ItemColor = new Color((int)by.ReadByte(), (int)by.ReadByte(), (int)by.ReadByte());
        highlightSource = GetItemBounds(by.ReadInt32());

        fillColor = new Color((int)by.ReadByte(), (int)by.ReadByte(), (int)by.ReadByte());
        borderColor = new Color((int)by.ReadByte(), (int)by.ReadByte(), (int)by.ReadByte());

        // Must run after arrowSource is read, since the label width subtracts the arrow width.
        Configure();
    }

    public override void Configure()
    {
        // Snapshot of the closed geometry that Close restores; calling Configure while open would
        // capture the expanded bounds instead.
        headerBounds = new Rectangle(X, Y, Width, Height);
        label.SetBounds(0, 0, Width - arrowSource.Width, Height);
    }

    public override void Update(GameTime gtc)
    {
        base.Update(gtc);

        // Gamepad A over the header goes through Toggle, the same as a click.
        if (input.WasButtonPressed(Microsoft.Xna.Framework.Input.Buttons.A) && input.IsPointerInside(headerBounds))
            Toggle(this, EventArgs.Empty);

        if (!IsOpen)
            return;

        if (input.WasKeyPressed(Microsoft.Xna.Framework.Input.Keys.Up) ||
            input.WasButtonPressed(Microsoft.Xna.Framework.Input.Buttons.DPadUp))
        {
            // Up wraps to the last row: with 3 items, 0 becomes -1 and then 2; from no highlight
            // it also lands on the last row.
            highlightIndex--;

            if (highlightIndex < 0)
                highlightIndex = Items.Count - 1;
        }

        if (input.WasKeyPressed(Microsoft.Xna.Framework.Input.Keys.Down) ||
            input.WasButtonPressed(Microsoft.Xna.Framework.Input.Buttons.DPadDown))
        {
            // Down wraps from the last row to 0; from -1 it moves to row 0.
            highlightIndex++;

            if (highlightIndex == Items.Count)
                highlightIndex = 0;
        }

        // Point.Zero is treated as no recorded click.
        if (input.LastClickPosition == Point.Zero)
            return;

        // A click outside header and list closes without changing the selection.
        if (headerBounds.Contains(input.LastClickPosition) || listBounds.Contains(input.LastClickPosition))
            return;

        Close();
    }

    public override void Draw(TextSpriteBatch bch)
    {
        base.Draw(bch);

        if (!IsOpen)
            return;

        bch.Draw(texture, new Vector2(headerBounds.X + arrowOffset.X, headerBounds.Y + arrowOffset.Y), arrowSource, Color.White);

        borderPainter.FillRectangle(bch, listBounds, fillColor);
        borderPainter.DrawBorder(bch, listBounds, borderColor);

        // Row i starts at listBounds.Y + Padding.Y + i * ItemHeight, the same offset used for the
        // item text.
        if (highlightIndex != -1)
            bch.Draw(texture, new Vector2(X + Padding.X, listBounds.Y + Padding.Y + (highlightIndex * ItemHeight)), highlightSource, Color.White);

        int start = listBounds.Y + Padding.Y;

        for (int i = 0; i < Items.Count; i++)
            bch.DrawString(label.Font, Items[i].Text, new Vector2(X + Padding.X + ItemInset.X, start + ItemInset.Y + i * ItemHeight), ItemColor);
    }

    public override void Deactivate()
    {
    }

    void Close()
    {
        IsOpen = false;

        Height  = headerBounds.Height;
        Y = headerBounds.Y;

        // childIndex stays -1 until Toggle first moves this control in its parent, so there is
        // nothing to put back.
        if (childIndex == -1)
            return;

        ((CompositeComponent)Parent).Children.Remove(this);
        ((CompositeComponent)Parent).Children.Insert(childIndex, this);

        input.ResetInputState();
    }

    void Toggle(object ibo, EventArgs e)
    {
        if (Items.Count == 0)
            return;

        IsOpen = !IsOpen;

        if (!IsOpen)
        {
            // Closing picks the row under the pointer inside the list, otherwise the highlighted
            // row when the pointer is on the header.
            if (listBounds.Contains(input.PointerPosition))
            {
                // Rows are drawn below the top padding, so it is left out of the row count.
                int row = (int)Math.Floor((input.PointerPosition.Y - listBounds.Y - Padding.Y) / (double)ItemHeight);
                // Top padding gives a negative row, which is skipped; bottom padding gives row ==
                // Items.Count, which the setter ignores. Example: listBounds.Y 100, Padding.Y 4,
                // ItemHeight 20, pointer Y 150 gives floor(46 / 20) = 2.
                if (row >= 0)
                    SelectedIndex = row;
            }

            else if (headerBounds.Contains(input.PointerPosition) && highlightIndex != -1)
                SelectedIndex = highlightIndex;

            Close();

            return;
        }

        // All rows plus top and bottom padding: 5 items of 20 with Padding.Y 4 give 108.
        Height = Items.Count * ItemHeight;
        Height += Padding.Y * 2;

        Y    = headerBounds.Y;

        // The list opens above the header when its bottom would reach 470: header Y 400 with list
        // height 108 gives Y 292 and a list from 292 to 400.
        if (Y + Height < 470)
            listBounds = new Rectangle(X, Y + headerBounds.Height, Width, Height);

        else
        {
            Y -= Height;
            listBounds = new Rectangle(X, Y, Width, Height);
        }

        // The control's bounds now cover list and header together in either case.
        Height += headerBounds.Height;

        // The highlight starts on the current selection; -1 draws none.
        highlightIndex = selectedIndex;

        // Parent must be a CompositeComponent here.
        CompositeComponent ovY = Parent as CompositeComponent;

        // The old position is kept in childIndex before moving to the end, so Close can reinsert
        // there.
        for (int i = 0; i < ovY.Children.Count; i++)
        {
            if (ovY.Children[i] == this)
            {
                childIndex = i;

                ovY.Children.Remove(this);

                break;
            }
        }

        ovY.Children.Add(this);

        input.ResetInputState();
    }

    public ListItem SelectedItem
    {
        get
        {
            // With no selection, a default ListItem with null Text and Tag is returned.
            if (selectedIndex == -1)
                return new ListItem();

            return Items[selectedIndex];
        }
        set
        {
            // ListItem compares by value, so an equal Text and Tag match, and IndexOf picks the
            // first of any duplicates.
            if (!Items.Contains(value))
                return;

            SelectedIndex = Items.IndexOf(value);
            label.Text = Items[selectedIndex].Text;
        }
    }

    public int SelectedIndex
    {
        get { return selectedIndex; }
        set
        {
            if (value == selectedIndex)
                return;

            // Out of range, only -1 is accepted; any other value is ignored without an event.
            if (value >= Items.Count || value <= -1)
            {
                if (value != -1)
                    return;

                selectedIndex = -1;

                label.Text = defaultText;

                // Copying the handler to a local keeps it from becoming null between the check and
                // the call.
                EventHandler<EventArgs> handler = SelectionChanged;

                if (handler == null)
                    return;

                handler(this, EventArgs.Empty);

                return;
            }

            selectedIndex = value;

            label.Text = Items[selectedIndex].Text;

            EventHandler<EventArgs> cuc = SelectionChanged;

            if (cuc == null)
                return;

            cuc(this, EventArgs.Empty);
        }
    }

    bool isOpen;
    public bool IsOpen
    {
        get { return isOpen; }
        private set
        {
            isOpen = value;
        }
    }

    public struct ListItem
    {
        public string Text;

        public object Tag;
    }

    public void AddItem(string text, object tag = null)
    {
        Items.Add(new ListItem() { Text = text, Tag = tag });
    }

    public void ClearItems()
    {
        Items.Clear();
        // If the selection was already -1, no event is raised.
        SelectedIndex = -1;
    }

    int itemHeight;
    public int ItemHeight
    {
        get { return itemHeight; }
        set { itemHeight = value; }
    }

    /// <summary>
    /// -1 means no highlighted row, and for childIndex that the control has not been moved yet.
    /// </summary>
    int highlightIndex = -1;
    int childIndex = -1;

    Point padding;
    public Point Padding
    {
        get { return padding; }
        set { padding = value; }
    }

    Point itemInset;
    public Point ItemInset
    {
        get { return itemInset; }
        set { itemInset = value; }
    }

    Color itemColor;
    public Color ItemColor
    {
        get { return itemColor; }
        set { itemColor = value; }
    }

    Color borderColor = Color.Black;
    Color fillColor = Color.Black;
}
