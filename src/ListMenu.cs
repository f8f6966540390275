/*
 * Works as a drop-down list: a header label shows the selected item's Key, or a default text when
 * nothing is selected. Activating the control toggles LayoutPending, which is the open state.
 * Opening grows the control to cover the header plus the item list and moves it to the end of its
 * parent's child list. Closing commits a clicked or highlighted row, shrinks the control back to
 * the header rectangle and reinserts it at its old child index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal class ListMenu : Container
{
	public event EventHandler<EventArgs> SelectionChanged;
	public List<ListMenu.ListItem> Items;
	private TextLabel label;
	private string defaultText = string.Empty;
	private int selectedIndex;
	private bool layoutPending;
	private Rectangle headerBounds;
	private Rectangle listBounds;
	private Texture2D texture;
	private Rectangle highlightSource;
	private Rectangle arrowSource;
	private int itemHeight;
	private BorderDrawer borderDrawer;
	private Point arrowOffset;
	private Point padding;
	private Point textOffset;
	private Color outlineColor = Color.Black;
	private Color fillColor = Color.Black;
	private Color textColor;
	/// <summary>
	/// Row drawn highlighted while open, or -1 for none; arrow keys move it without changing
	/// SelectedIndex.
	/// </summary>
	private int highlightIndex = -1;
	/// <summary>
	/// Index this control had in its parent's children before opening, or -1 if it has never
	/// opened; Collapse puts it back there.
	/// </summary>
	private int originalIndex = -1;
	public ListMenu(Game b) : base(b)
	{
		label = new TextLabel(b)
		{
			Alignment = TextLabel.Alignment2.Middle,
			IsCompact = true,
			IsVisible = false
		};
		AddChild(label);
		borderDrawer = new BorderDrawer();
		Items = new List<ListMenu.ListItem>();
		LayoutPending = false;
		// Update also calls OnActivated directly when A is pressed over the header, so both paths
		// toggle the list.
		Activated += OnActivated;
	}
	protected internal override void LoadState(BinaryReader b)
	{
		_Qm(b);
		b.BaseStream.Seek(FixedSize, SeekOrigin.Current);
		label.LoadState(b);
		// Captured after the label loads and shown again whenever SelectedIndex becomes -1.
		defaultText = label.Text3;
		TextColor = new Color(b.ReadByte(), b.ReadByte(), b.ReadByte());
		b.BaseStream.Seek(b.ReadInt32(), SeekOrigin.Current);
		arrowSource = _d4(b.ReadInt32());
		arrowOffset = new Point(b.ReadInt32(), b.ReadInt32());
		b.BaseStream.Seek(b.ReadInt32(), SeekOrigin.Current);
		highlightSource = _d4(b.ReadInt32());
		fillColor = new Color(b.ReadByte(), b.ReadByte(), b.ReadByte());
		outlineColor = new Color(b.ReadByte(), b.ReadByte(), b.ReadByte());
		ItemHeight = b.ReadInt32();
		Padding = new Point(b.ReadInt32(), b.ReadInt32());
		TextOffset = new Point(b.ReadInt32(), b.ReadInt32());
		texture = Content._zgA<Texture2D>(FrameCount, null);
		// Reset must run after position and size are loaded, because it snapshots them into
		// headerBounds.
		Reset();
	}
	public override void Reset()
	{
		// headerBounds keeps the closed size and position, because opening overwrites Height and
		// PositionY and Collapse restores them from here.
		headerBounds = new Rectangle(PositionX, PositionY, Width, Height);
		// The label's width leaves room for the arrow image at the right of the header.
		label.SetArea(0, 0, Width - arrowSource.Width, Height);
	}
	public override void Update(GameTime b)
	{
		base.Update(b);
		if (Input._5k(Microsoft.Xna.Framework.Input.Buttons.A) && Input._E9(headerBounds))
		{
			OnActivated(this, EventArgs.Empty);
		}
		if (!LayoutPending)
		{
			return;
		}
		if (Input._NgA(Microsoft.Xna.Framework.Input.Keys.Up) || Input._5k(Microsoft.Xna.Framework.Input.Buttons.DPadUp))
		{
			highlightIndex--;
			// Wraps around; with 3 items, Up from row 0 goes to row 2, and Down from row 2 goes to
			// row 0.
			if (highlightIndex < 0)
			{
				highlightIndex = Items.Count - 1;
			}
		}
		if (Input._NgA(Microsoft.Xna.Framework.Input.Keys.Down) || Input._5k(Microsoft.Xna.Framework.Input.Buttons.DPadDown))
		{
			highlightIndex++;
			if (highlightIndex == Items.Count)
			{
				highlightIndex = 0;
			}
		}
		// A non-zero point outside both the header and the list closes the list without changing
		// the selection.
		if (Input._iO != Point.Zero && !headerBounds.Contains(Input._iO) && !listBounds.Contains(Input._iO))
		{
			Collapse();
		}
	}
	public override void Draw(DrawContext b)
	{
		base.Draw(b);
		if (!LayoutPending)
		{
			return;
		}
		b.Draw(texture, new Vector2(headerBounds.X + arrowOffset.X, headerBounds.Y + arrowOffset.Y), arrowSource, Color.White);
		borderDrawer._l9(b, listBounds, fillColor);
		borderDrawer._AO(b, listBounds, outlineColor);
		if (highlightIndex != -1)
		{
			// Each row sits ItemHeight below the previous one, starting Padding.Y below the list's
			// top; row 2 with ItemHeight 20 and Padding.Y 5 is drawn 45 pixels down.
			b.Draw(texture, new Vector2(PositionX + Padding.X, listBounds.Y + Padding.Y + highlightIndex * ItemHeight), highlightSource, Color.White);
		}
		int num = listBounds.Y + Padding.Y;
		for (int i = 0; i < Items.Count; i++)
		{
			b._tS(label.Font, Items[i].Key, new Vector2(PositionX + Padding.X + TextOffset.X, (float)(num + TextOffset.Y + i * ItemHeight)), TextColor);
		}
	}
	private void Collapse()
	{
		LayoutPending = false;
		Height = headerBounds.Height;
		PositionY = headerBounds.Y;
		if (originalIndex != -1)
		{
			Container @s = Parent as Container;
			@s.children.Remove(this);
			@s.children.Insert(originalIndex, this);
			Input._oN();
		}
	}
	public override void Deactivate()
	{
	}
	private void OnActivated(object b, EventArgs @as)
	{
		if (Items.Count == 0)
		{
			return;
		}
		LayoutPending = !LayoutPending;
		if (!LayoutPending)
		{
			if (listBounds.Contains(Input._e5))
			{
				// Maps the click's height in the list to a row, e.g. Y 45 past the first row's top with
				// ItemHeight 20 gives row 2. The row count skips the top Padding.Y.
				int row = (int)Math.Floor((Input._e5.Y - listBounds.Y - Padding.Y) / (double)ItemHeight);
				// A negative row means a click in the top padding and selects nothing; rows past
				// the last item are rejected by the SelectedIndex setter.
				if (row >= 0)
				{
					SelectedIndex = row;
				}
			}
			else if (headerBounds.Contains(Input._e5) && highlightIndex != -1)
			{
				SelectedIndex = highlightIndex;
			}
			Collapse();
			return;
		}
		// Example: 4 items, ItemHeight 20 and Padding.Y 5 give Height 90. With the header at Y
		// 400, 490 reaches the 470 limit, so the list opens above, spanning Y 310 to 400.
		// Otherwise it starts just below the header.
		Height = Items.Count * ItemHeight;
		Height += Padding.Y * 2;
		PositionY = headerBounds.Y;
		if (PositionY + Height >= 470)
		{
			PositionY -= Height;
			listBounds = new Rectangle(PositionX, PositionY, Width, Height);
		}
		else
		{
			listBounds = new Rectangle(PositionX, PositionY + headerBounds.Height, Width, Height);
		}
		// The open control covers both the list and the header, so clicks on either reach it.
		Height += headerBounds.Height;
		highlightIndex = selectedIndex;
		Container @s = Parent as Container;
		// Moves this control to the end of the parent's child list and records the slot it came
		// from.
		for (int i = 0; i < @s.children.Count; i++)
		{
			if (@s.children[i] != this)
			{
				continue;
			}
			originalIndex = i;
			@s.children.Remove(this);
			@s.children.Add(this);
			Input._oN();
			break;
		}
	}
	public ListMenu.ListItem SelectedItem
	{
		get
		{
			// With no selection, this returns a default ListItem whose Key and Tag are null.
			return (selectedIndex == -1) ? default(ListMenu.ListItem) : Items[selectedIndex];
		}
		set
		{
			// Struct equality compares Key and Tag, so the first item with both values equal is
			// selected.
			if (Items.Contains(value))
			{
				SelectedIndex = Items.IndexOf(value);
				label.Text3 = Items[selectedIndex].Key;
			}
		}
	}
	public int SelectedIndex
	{
		get
		{
			return selectedIndex;
		}
		set
		{
			// Setting the current value raises no event. Values below -1 or at or above
			// Items.Count are ignored. The label text changes before SelectionChanged fires.
			if (value == selectedIndex)
			{
				return;
			}
			if (value > -1)
			{
				if (value < Items.Count)
				{
					selectedIndex = value;
					label.Text3 = Items[selectedIndex].Key;
					if (SelectionChanged != null)
					{
						SelectionChanged(this, EventArgs.Empty);
					}
				}
			}
			else if (value == -1)
			{
				selectedIndex = -1;
				label.Text3 = defaultText;
				if (SelectionChanged != null)
				{
					SelectionChanged(this, EventArgs.Empty);
				}
			}
		}
	}
	public bool LayoutPending
	{
		get
		{
			return layoutPending;
		}
		private set
		{
			layoutPending = value;
		}
	}
	public void AddItem(string b, object @as = null)
	{
		Items.Add(new ListMenu.ListItem
		{
			Key = b,
			Tag = @as
		});
	}
	public void ClearItems()
	{
		Items.Clear();
		// The selection drops back to -1 and the default text, raising SelectionChanged unless it
		// was already -1.
		SelectedIndex = -1;
	}
	public int ItemHeight
	{
		get
		{
			return itemHeight;
		}
		set
		{
			itemHeight = value;
		}
	}
	public Point Padding
	{
		get
		{
			return padding;
		}
		set
		{
			padding = value;
		}
	}
	public Point TextOffset
	{
		get
		{
			return textOffset;
		}
		set
		{
			textOffset = value;
		}
	}
	public Color TextColor
	{
		get
		{
			return textColor;
		}
		set
		{
			textColor = value;
		}
	}

	public struct ListItem
	{
		public string Key;
		public object Tag;
	}
}
